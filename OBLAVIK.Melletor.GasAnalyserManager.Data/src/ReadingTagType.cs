/*
 * Defines a kind of tag: its data type, name, prompt, whether it is required, its unit code, and
 * the options offered for it.
 */
using System;
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class ReadingTagType
    {
        public int Id { get; set; }
        public ReadingTagDataType Type { get; set; }
        public string Name { get; set; }
        public string Prompt { get; set; }
        public bool isRequired { get; set; }
        public Int16 UoM { get; set; }
        public List<ReadingTagOption> Data { get; set; }
    }
}
