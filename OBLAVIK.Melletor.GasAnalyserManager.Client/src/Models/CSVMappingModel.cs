/*
 * Wraps a stored CsvMapping record for editing. The second constructor expands its JSON Columns
 * string into CsvColumnModel items, and GetCsvMapping serializes them back with the same settings,
 * so the two form a round trip. Each instance subscribes to the messenger for string arrays sent
 * under the sample-data token and spreads each received row across its columns. Dirty state is
 * read from the columns and not stored here.
 */
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public class CSVMappingModel : ModelBase
    {
        #region Private Fields

        private string mappingName;

        #endregion Private Fields

        public int MappingId { get; set; }
        public string Delimiter { get; set; }
        public bool HasHeaders { get; set; }
        public bool IsLoaded { get; set; }

        /// <summary>
        /// Only column edits count, so changing MappingName, Delimiter or HasHeaders leaves this
        /// false; with no columns Any returns false.
        /// </summary>
        public bool IsDirty
        {
            get { return ColumnsList.Any(x => x.IsDirty); }
        }

        public string MappingName
        {
            get
            {
                return mappingName;
            }
            set
            {
                Set(() => MappingName, ref mappingName, value);
            }
        }

        public ObservableCollection<CsvColumnModel> ColumnsList { get; set; }

        /// <summary>
        /// Builds an unsaved mapping with Id 0 and no columns; SetSampleData ignores incoming rows
        /// while IsLoaded stays false.
        /// </summary>
        public CSVMappingModel(string d, bool h)
        {
            Messenger.Default.Register<string[]>(this, MessengerTokens.UpdateMappingSampleData, i => SetSampleData(i));
            this.MappingId = 0;
            this.Delimiter = d;
            this.HasHeaders = h;
            this.MappingName = "CSVMapping";
            this.IsLoaded = false;
            ColumnsList = new ObservableCollection<CsvColumnModel>();
        }

        public CSVMappingModel(CsvMapping map, List<SamplePointPropertyProfileModel> list)
        {
            Messenger.Default.Register<string[]>(this, MessengerTokens.UpdateMappingSampleData, i => SetSampleData(i));
            this.MappingId = map.Id;
            this.MappingName = map.Name;
            this.ColumnsList = new ObservableCollection<CsvColumnModel>();
            string cols = map.Columns;
            // Each column model built from a CsvColumn clears its own IsDirty, so a freshly loaded
            // mapping reports clean.
            foreach (CsvColumn c in JsonConvert.DeserializeObject<List<CsvColumn>>(cols,
                    new Newtonsoft.Json.JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    }))
            {
                ColumnsList.Add(new CsvColumnModel(c, list));
            }


            this.Delimiter = map.Delimiter;
            this.HasHeaders = map.HasHeaders;
            this.IsLoaded = true;
        }

        public CsvMapping GetCsvMapping()
        {
            List<CsvColumn> cl = new List<CsvColumn>();
            foreach(CsvColumnModel c in ColumnsList)
            {
                cl.Add(c.GetColumn());
            }

            return new CsvMapping
            {
                Name = this.MappingName,
                Id = this.MappingId,
                Delimiter = this.Delimiter,
                HasHeaders = this.HasHeaders,
                Columns = JsonConvert.SerializeObject(cl, 
                    new Newtonsoft.Json.JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    })
            };
        }
        
        /// <summary>
        /// Values are matched to columns by list position, not by ColumnOrder: with a row of 5
        /// values and 3 columns, values 0 to 2 are assigned and the rest dropped, while with only 2
        /// values the third column keeps its previous sample.
        /// </summary>
        private void SetSampleData(string[] sample)
        {
            if(IsLoaded)
            {
                for (int i = 0; i < sample.Length; i++)
                {
                    if(i < ColumnsList.Count())
                    {
                        ColumnsList[i].SampleData = sample[i];
                    }
                }
            }
        }
    }
}
