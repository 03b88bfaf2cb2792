/*
 * Represents one column of a CSV import mapping, which either marks the row identifier or names
 * the sample-point property its values feed. GetColumn and the CsvColumn constructor convert to
 * and from the stored CsvColumn form. ImportToSPPV turns one cell of text into a
 * SamplePointPropertyValue, using the property profile whose Id equals PropertyType.
 */
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public class CsvColumnModel : ModelBase
    {
        private int _propertyType;
        private bool _isIDColumn;
        private string _columnName;

        public bool IsDirty { get; set; }
        public List<SamplePointPropertyProfileModel> PropertiesList { get; set; }

        public int ColumnOrder { get; set; }
        public string SampleData { get; set; }
        /// <summary>
        /// IsDirty is set on every assignment, even when the value is unchanged, and also by
        /// constructors that go through these setters.
        /// </summary>
        public int PropertyType
        {
            get { return _propertyType; }
            set
            {
                Set(() => PropertyType, ref _propertyType, value);
                IsDirty = true;
            }
        }
        public bool IsIDColumn
        {
            get { return _isIDColumn; }
            set
            {
                Set(() => IsIDColumn, ref _isIDColumn, value);
                IsDirty = true;
            }
        }

        public string ColumnName
        {
            get { return _columnName; }
            set
            {
                Set(() => ColumnName, ref _columnName, value);
                IsDirty = true;
            }
        }

        /// <summary>
        /// Creates an identifier column; PropertyType stays 0 and is not used for ID columns.
        /// </summary>
        public CsvColumnModel(int order, string name, List<SamplePointPropertyProfileModel> list)
        {
            ColumnOrder = order;
            ColumnName = name;
            IsIDColumn = true;
            PropertiesList = list;
        }

        public CsvColumnModel(int order, string name, int type, List<SamplePointPropertyProfileModel> list)
        {
            ColumnOrder = order;
            ColumnName = name;
            IsIDColumn = false;
            PropertyType = type;
            PropertiesList = list;
        }

        /// <summary>
        /// IsDirty is cleared last because each setter above sets it to true; clearing it earlier
        /// would make loaded columns appear edited.
        /// </summary>
        public CsvColumnModel(CsvColumn column, List<SamplePointPropertyProfileModel> list)
        {
            ColumnOrder = column.Order;
            ColumnName = column.Name;
            IsIDColumn = column.IsID;
            if (!IsIDColumn)
            {
                PropertyType = column.Type;
            }
            PropertiesList = list;
            IsDirty = false;
        }

        public CsvColumn GetColumn()
        {
            var col = new CsvColumn
            {
                Order = ColumnOrder,
                IsID = IsIDColumn,
                Name = ColumnName
            };
            // ID columns leave Type at its default, and the loading constructor ignores Type for
            // them.
            if (!IsIDColumn)
            {
                col.Type = PropertyType;
            }

            return col;
        }
        public SamplePointPropertyValue ImportToSPPV(string value, LevelConfig config)
        {
            // Identifier columns produce no property value, so callers receive null.
            if (IsIDColumn)
            {
                return null;
            }

            SamplePointPropertyValue val = new SamplePointPropertyValue();
            // First throws InvalidOperationException when no profile in PropertiesList has an Id
            // equal to PropertyType.
            SamplePointPropertyProfileModel p = PropertiesList.First(x => x.Property.Id == PropertyType);
           
            val.PropertyTypeId = p.Property.Id;
            val.PropertyDataTypeId = p.Property.TypeId;

            DataType type = (DataType)p.Property.TypeId;
            switch (type)
            {
                // Text that fails to parse becomes 0, 0f or false instead of raising an error.
                // float.TryParse follows the current culture, so "3.5" parses only where the
                // decimal separator is a period, and Boolean.TryParse turns "yes" into false.
                case DataType.Int32:
                    Int32 iparse;
                    bool isint = Int32.TryParse(value,out iparse);
                    val.Value = isint ? iparse : 0;
                    break;
                case DataType.Float:
                    float fparse;
                    bool isfloat = float.TryParse(value, out fparse);
                    val.Value = isfloat ? fparse : 0f;
                    break;
                case DataType.Flag:
                    bool bparse = false;
                    bool isbool = Boolean.TryParse(value, out bparse);
                    val.Value = isbool ? bparse : false;
                    break;
                // The cell text is compared case-sensitively with each option's phrasestring and
                // the matching option id is stored, or 0 when nothing matches; the Option case
                // works the same way.
                case DataType.PerChannelTarget:
                    var alarm = (p.Options.FirstOrDefault(x => x.phrasestring.Equals(value)));
                    val.Value = alarm != null ? alarm.id : 0;
                    break;
                case DataType.Option:
                    var spt = (p.Options.FirstOrDefault(x => x.phrasestring.Equals(value)));
                    val.Value = spt != null ? spt.id : 0;
                    break;
                // The text becomes the Prompt of a single AlphanumericQuestion, stored as a JSON
                // array with null members omitted.
                case DataType.Text:
                    List<Question> questionParameter = new List<Question>();
                    questionParameter.Add(new AlphanumericQuestion
                    {
                        Prompt = value
                    });
                    val.Value = Newtonsoft.Json.JsonConvert.SerializeObject(questionParameter,
                        new Newtonsoft.Json.JsonSerializerSettings
                        {
                            NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                        });
                    break;
                // The cell text is not used here; the value is always the JSON of an empty list,
                // "[]".
                case DataType.PerChannelAlarm:
                    List<AlarmTargetSetting> alarmTargetSetting = new List<AlarmTargetSetting>();
                    val.Value = Newtonsoft.Json.JsonConvert.SerializeObject(alarmTargetSetting,
                        new Newtonsoft.Json.JsonSerializerSettings
                        {
                            NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                        });
                    break;
                // Any other data type stores the raw cell text.
                default:
                    val.Value = value;
                    break;
            }

            return val;
        }
    }

    /// <summary>
    /// Stored shape of one column inside the CsvMapping.Columns JSON; Type has meaning only when
    /// IsID is false.
    /// </summary>
    public class CsvColumn
    {
        public int Order { get; set; }
        public int Type { get; set; }
        public bool IsID { get; set; }
        public string Name { get; set; }
    }
}
