/*
 * The same flat question shape as QuestionSite, but carrying a SamplePointId instead of a Tlgid,
 * all nullable and without navigations.
 */
using System;

#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class QuestionSp
    {
        public long? QuestionId { get; set; }
        public long? Type { get; set; }
        public string Prompt { get; set; }
        public string Format { get; set; }
        public string UoM { get; set; }
        public double? Min { get; set; }
        public double? Max { get; set; }
        public long? SamplePointId { get; set; }
    }
}
