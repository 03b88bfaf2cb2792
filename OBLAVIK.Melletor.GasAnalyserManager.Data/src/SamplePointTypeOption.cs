/*
 * A selectable option whose lowercase id, phrase and order bind to JSON, while phrasestring is
 * left out of JSON and is what ToString shows.
 */
using Newtonsoft.Json;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data 
{
    public class SamplePointTypeOption
    {
        public int id { get ; set ; }
        public int phrase { get ; set ; }

        [JsonIgnore]
        public string phrasestring { get ; set ; }
        public int order { get ; set ; }

        public override string ToString()
        {
            return phrasestring;
        }
    }
}
