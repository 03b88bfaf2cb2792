/*
 * One translated text entry, keyed by a phrase id and two language codes.
 */
using System;
using Newtonsoft.Json;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class Phrase
    {
        public int Id { get; set; }
        /// <summary>
        /// In JSON these three properties use the short keys lc, slc and txt.
        /// </summary>
        [JsonProperty("lc")]
        public Int16 LanguageCode { get; set; }
        [JsonProperty("slc")]
        public Int16 SubLangCode { get; set; }
        [JsonProperty("txt")]
        public string Text { get; set; }
    }
}
