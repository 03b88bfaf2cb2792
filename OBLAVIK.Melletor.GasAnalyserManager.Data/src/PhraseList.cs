/*
 * Stores phrases for all languages and looks them up by id for the language held in two private
 * codes. Setting CurrentCulture updates those codes, and the constructor sets it to the thread's
 * current culture, so the indexer works on a new list straight away.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class PhraseList : List<Phrase>
    {
        [JsonIgnore]
        private int langCode;
        
        [JsonIgnore]
        private int langSubCode;

        [JsonIgnore]
        private CultureInfo currentCulture;

        public CultureInfo CurrentCulture {
            get => currentCulture;
            set {
                currentCulture = value;
                langCode = currentCulture.LCID & 0x00FF;
                langSubCode = currentCulture.LCID >> 8;
                langCode = 9;
                langSubCode = 0;
            }
        }
        public PhraseList()
            {
                // Set up with whatever the current culture is set to.
                CurrentCulture = CultureInfo.CurrentCulture;
            }
            /// <summary>
            /// Returns the text of the first phrase whose id and both language codes match. When
            /// none matches, it returns a placeholder instead of null: id 42 gives 'Phrase 42',
            /// quotes included.
            /// </summary>
            public string this [int phraseId] {
                get {
                    Phrase p = this.Find (x=>x.Id == phraseId && x.LanguageCode == langCode && x.SubLangCode == langSubCode);
                    if (p == null) {
                        return String.Format("'Phrase {0}'", phraseId);
                    } else {
                        return p.Text;
                    }
                }
            }
        }
}
