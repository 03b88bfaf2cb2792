/*
 * A flat, fully nullable copy of a question's fields plus a Tlgid, with no navigations.
 */
using System;

#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class QuestionSite
    {
        public long? QuestionId { get; set; }
        public long? Type { get; set; }
        public string Prompt { get; set; }
        public string Format { get; set; }
        public string UoM { get; set; }
        public double? Min { get; set; }
        public double? Max { get; set; }
        public long? Tlgid { get; set; }
    }
}
