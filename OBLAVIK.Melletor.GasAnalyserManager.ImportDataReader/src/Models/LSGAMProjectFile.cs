/*
 * Reads project XML files into LSGAMProjectFile objects and turns each one into a TopLevelGroup
 * for import. ProjectImport fills its Projects collection either from a folder of extracted
 * "Project.*" files or from a Projects/Local folder of XML files, and reports failure as a message
 * string instead of throwing. Each LSGAMProjectFile puts all of its devices into one second-level
 * group. LSGAMDevice builds each SamplePoint's property list from its chosen instrument settings,
 * flow device, coordinates and diameters. Setting IsSelected on a project sends a
 * CheckReadyToImport message, which LSGAMDataConverter handles by re-evaluating whether an import
 * can start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System.Xml.Serialization;
using System.IO;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.Helpers;
using Newtonsoft.Json;

namespace OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.Models
{
    /// <summary>
    /// Holds the deserialised projects for one load. Both loaders clear Projects first, so the
    /// collection reflects only the most recent folder read.
    /// </summary>
    public class ProjectImport
    {
        private ChannelCollection channels;

        public ObservableCollection<LSGAMProjectFile> Projects {get; set;}

        public ProjectImport(ChannelCollection ch)
        {
            Projects = new ObservableCollection<LSGAMProjectFile>();
        }

        /// <summary>
        /// Loads every top-level file in folderPath whose name starts with "Project." and returns
        /// "" on success. Any exception, from renaming, opening or deserialising, is swallowed and
        /// replaced by the format message. Projects added before the failing file stay in the
        /// collection.
        /// </summary>
        public string LoadfromFile(string folderPath)
        {
            try
            {
                Projects.Clear();

                #region File names

                XmlSerializer xmlSerializer = new XmlSerializer(typeof(LSGAMProjectFile));

                // Only the top directory is searched. An empty folder leaves Projects empty and
                // still returns "".
                foreach (string file in Directory.EnumerateFiles(folderPath, "Project.*"))
                {
                    string xmlfile = Path.ChangeExtension(file, ".xml");
                    // The file is renamed in place to the .xml extension before it is read, for
                    // example "Project.dat" becomes "Project.xml". The overwrite flag replaces any
                    // existing file with that name.
                    File.Move(file, xmlfile, true);
                    using (FileStream stream = File.OpenRead(xmlfile))
                    {
                        Projects.Add((LSGAMProjectFile)xmlSerializer.Deserialize(stream));
                    }
                }
                return "";
            }

            catch
            {
                return "Could not convert data from file. Make sure it is in the right format";
            }
            #endregion
        }


        /// <summary>
        /// Reads every .xml file under folderPath/Projects/Local. Like LoadfromFile, it returns ""
        /// on success or the format message if any exception occurs.
        /// </summary>
        public string LoadFromDir(string folderPath)
        {
            try
            {
                Projects.Clear();
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(LSGAMProjectFile));

                string sPath = Path.Join(folderPath, "Projects", "Local");
                // A missing Projects/Local directory is not an error: Projects stays empty and the
                // method returns "".
                if (Directory.Exists(sPath))
                {
                    foreach (string file in Directory.EnumerateFiles(sPath, "*.xml"))
                    {
                        using (FileStream stream = File.OpenRead(file))
                        {
                            Projects.Add((LSGAMProjectFile)xmlSerializer.Deserialize(stream));
                        }
                    }
                }
                return "";
            }

            catch
            {
                return "Could not convert data from file. Make sure it is in the right format";
            }
        }
    }

    [XmlRoot(ElementName = "Project")]
    public class LSGAMProjectFile : ViewModelBase
    {
        [XmlAttribute(AttributeName = "name")]
        public string Name {get; set;}
        /// <summary>
        /// This is a static field, so its value is shared by every project. ConvertToData uses it
        /// as the name of the single second-level group, and StartSiteImport uses it as the
        /// dictionary key.
        /// </summary>
        [XmlIgnore]
        public static string GroupName = "All";
        [XmlAttribute(AttributeName = "type")]
        public string Type { get; set; }
        [XmlAttribute(AttributeName = "uom")]
        public LSGAMUnits Units { get; set; }
        [XmlArrayItem(ElementName = "Device")]
        public List<LSGAMDevice> Ids { get; set; }
        [XmlElement(ElementName = "Instrument")]
        public List<LSGAMInstrument> InstrumentData { get; set; }
        [XmlIgnore]
        public string Filename;
        private bool _isSelected;
        [XmlIgnore]
        public bool IsSelected
        {
            get => _isSelected;
            // Set raises the property change only when the value differs. The CheckReadyToImport
            // message, however, is sent on every assignment.
            set
            {
                Set(() => IsSelected, ref _isSelected, value);
                Messenger.Default.Send("", UCMessengerTokens.CheckReadyToImport);
            }
        }

        private LSGAMInstrument _selectedInstrumentData;
        [XmlIgnore]
        public LSGAMInstrument SelectedInstrumentData
        {
            // The choice is computed lazily on first read and then cached. It is the first
            // instrument that has questions or at least one actual comment; otherwise it is the
            // first instrument. First() throws if InstrumentData is empty.
            get
            {
                if (_selectedInstrumentData == null)
                {
                    _selectedInstrumentData = InstrumentData.FirstOrDefault(x => x.ContainsQuestions() || x.ActualComments.Count > 0);

                    if (_selectedInstrumentData == null)
                    {
                        _selectedInstrumentData = InstrumentData.First();
                    }
                }

                return _selectedInstrumentData;
            }
        }
        /// <summary>
        /// Builds a TopLevelGroup named after the project, with exactly one second-level group that
        /// holds a sample point per device in Ids. When the selected instrument has questions, its
        /// site questions become the group-level questions. Conversions that return null are
        /// skipped.
        /// </summary>
        public TopLevelGroup ConvertToData(ChannelCollection ch, bool useOBLAVIKPlates = false)
        {
            TopLevelGroup tlg = new TopLevelGroup();
            tlg.Name = Name;
            tlg.Groups = new SecondLevelGroupList();
            tlg.Questions = new List<Data.Question>();
            SecondLevelGroup sg = new SecondLevelGroup()
            {
                Name = GroupName,
                SamplePoints = new SamplePointCollection()
            };
            int order = 0;

            #region Sample Points
            foreach (LSGAMDevice sp in this.Ids)
            {
                // The parent group ids are passed as 0 and 0. Order counts up from 0 in device
                // order, so three devices get orders 0, 1 and 2. All devices share the selected
                // instrument's comments.
                sg.SamplePoints.Add(sp.ConvertToData(0, 0, order, SelectedInstrumentData.Comments, ch, useOBLAVIKPlates, Units));
                order++;
            }
            #endregion
            if (SelectedInstrumentData.ContainsQuestions())
            {
                foreach (var question in SelectedInstrumentData.SiteQuestions)
                {
                    var newquestion = question.ConvertToData(SelectedInstrumentData.Comments);
                    if (newquestion != null)
                    {
                        tlg.Questions.Add(newquestion);
                    }
                }
            }

            tlg.Groups.Add(sg);
            return tlg;
        }
    }

    [XmlRoot(ElementName = "Device")]
    public class LSGAMDevice
    {
        [XmlAttribute(AttributeName = "deviceid")]
        public int DeviceID { get; set; }
        [XmlAttribute(AttributeName = "gamreq")]
        public string GAMReq { get; set; }
        [XmlAttribute(AttributeName = "name")]
        public string SamplePointID { get; set; }
        [XmlElement(ElementName = "Coordinates")]
        public Coordinates Coordinates { get; set; }
        [XmlElement]
        public string Type { get; set; }
        [XmlElement]
        public string FlowDevice { get; set; }
        [XmlElement]
        public double PipeDiameter { get; set; }
        [XmlElement]
        public double OrificeDiameter { get; set; }
        [XmlElement]
        public int Sequence { get; set; }
        [XmlElement(ElementName = "LAT")]
        public string Latitude { get; set; }
        [XmlElement(ElementName = "LONG")]
        public string Longitude { get; set; }
        [XmlElement]
        public string DeviceCategory { get; set; }
        [XmlElement(ElementName = "Instrument")]
        public List<InstrumentID> InstrumentTypeSettings { get; set; }
        /// <summary>
        /// FlowDevice names ending in this suffix turn on the system-pressure flag in
        /// GetSystemPressureValue.
        /// </summary>
        const string SystemPressure = "_SP";

        /// <summary>
        /// Builds a SamplePoint from this device. The property list is filled in this order: alarms
        /// entries, one questions entry, pump run time, type, info, flow device id, latitude and
        /// longitude when parseable, pipe and orifice diameters, and the system-pressure flag.
        /// </summary>
        public SamplePoint ConvertToData(int top, int second, int order, List<string> Comments, ChannelCollection channels, bool useOBLAVIKPlates, LSGAMUnits units = LSGAMUnits.Imperial) 
        {
            SamplePoint sp = new SamplePoint();
            // Uppercases the name and replaces '.', '#' and '@' with '_'. For example, "w1.a#2"
            // becomes "W1_A_2".
            sp.Label = SamplePointID.ToUpper().Replace('.', '_').Replace('#', '_').Replace('@', '_');
            sp.ParentTopLevelGroupId = top;
            sp.ParentSecondLevelGroupId = second;
            sp.Order = order;

            // Prefers the first instrument setting that has a question of a type other than
            // "None", falling back to the first setting. First() throws if InstrumentTypeSettings
            // is empty.
            var currentInstrument = InstrumentTypeSettings.FirstOrDefault(x => x.ContainsQuestions()) ?? InstrumentTypeSettings.First();

            List<Data.Question> questions = new List<Data.Question>();

            foreach (var prop in currentInstrument.Questions)
            {
                // Each "Alarms" question adds its own Alarms property, with the alarms converted
                // to JSON against the channel collection. All other question types are gathered
                // into the questions list.
                if (prop.QuestionType == "Alarms")
                {
                    sp.PropertyList.Add(new SamplePointPropertyValue()
                    {
                        PropertyTypeId = (int)SamplePointPropertyType.Alarms,
                        PropertyDataTypeId = (int)SamplePointPropertyDataTypes.JSON,
                        Value = prop.Alarms.ConvertAlarms(channels)
                    });
                }
                else
                {
                    var question = prop.ConvertToData(Comments);
                    if (question != null)
                    {
                        questions.Add(question);
                    }
                }
            }

            // All non-alarm questions are serialised together into one JSON Questions property,
            // with null members omitted. If there are no such questions, no Questions property is
            // added.
            if (questions.Any())
            {
                var str = JsonConvert.SerializeObject(questions, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                });
                sp.PropertyList.Add(new SamplePointPropertyValue()
                {
                    PropertyTypeId = (int)SamplePointPropertyType.Questions,
                    PropertyDataTypeId = (int)SamplePointPropertyDataTypes.Questions,
                    Value = str,
                });
            }

            sp.PropertyList.Add(new SamplePointPropertyValue {
                PropertyTypeId = (int)SamplePointPropertyType.PumpRunTime,
                PropertyDataTypeId = (int)SamplePointPropertyDataTypes.Time,
                Value = currentInstrument.PumpRunTime
            });

            sp.PropertyList.Add(GetSamplePointType());

            sp.PropertyList.Add(new SamplePointPropertyValue
            {
                PropertyTypeId = (int)SamplePointPropertyType.Info,
                PropertyDataTypeId = (int)SamplePointPropertyDataTypes.String,
                Value = currentInstrument.Info
            });

            sp.PropertyList.Add(GetFlowDeviceId(useOBLAVIKPlates));

            // Parsing uses the current culture's number format. Blank or unparseable text adds no
            // latitude property at all.
            if (!string.IsNullOrWhiteSpace(Latitude) && double.TryParse(Latitude, out double lat))
            {
                // Out-of-range values are pinned to the nearest limit, so 95 becomes 90 and -91
                // becomes -90. Longitude below is handled the same way within -180..180, so 200
                // becomes 180.
                lat = Math.Max(-90, Math.Min(90, lat)); // clamp to value range
                sp.PropertyList.Add(new SamplePointPropertyValue
                {
                    PropertyTypeId = (int)SamplePointPropertyType.Latitude,
                    PropertyDataTypeId = (int)SamplePointPropertyDataTypes.Decimal,
                    Value = lat
                });
            }

            if (!string.IsNullOrWhiteSpace(Longitude) && double.TryParse(Longitude, out double lng))
            {
                lng = Math.Max(-180, Math.Min(180, lng)); // clamp to value range
                sp.PropertyList.Add(new SamplePointPropertyValue
                {
                    PropertyTypeId = (int)SamplePointPropertyType.Longitude,
                    PropertyDataTypeId = (int)SamplePointPropertyDataTypes.Decimal,
                    Value = lng
                });
            }

            // Imperial inches to millimetres: 2 in gives 50.8 mm; metric files hold millimetres. A
            // missing element deserialises as 0 and yields 0 mm.
            double pipeDiam = PipeDiameter * (units == LSGAMUnits.Metric ? 1 : 25.4f); // conversion to mm
            sp.PropertyList.Add(new SamplePointPropertyValue
            {
                PropertyTypeId = (int)SamplePointPropertyType.PipeDiameter,
                PropertyDataTypeId = (int)SamplePointPropertyDataTypes.Decimal,
                Value = pipeDiam
            });

            double orDiam = OrificeDiameter * (units == LSGAMUnits.Metric ? 1 : 25.4f); // conversion to mm
            sp.PropertyList.Add(new SamplePointPropertyValue
            {
                PropertyTypeId = (int)SamplePointPropertyType.OrificeDiameter,
                PropertyDataTypeId = (int)SamplePointPropertyDataTypes.Decimal,
                Value = orDiam
            });

            // This is always added, whether or not GetFlowDeviceId recognised the FlowDevice name.
            sp.PropertyList.Add(GetSystemPressureValue());
            return sp;
        }

        /// <summary>
        /// Maps the Type text with case-sensitive matching: "Well" gives 1, "Probe" gives 2 and
        /// "Sample Port" gives 3. Any other text, including null, gives 0.
        /// </summary>
        public SamplePointPropertyValue GetSamplePointType()
        {
            var spProp = new SamplePointPropertyValue { PropertyTypeId = (int)SamplePointPropertyType.Type, PropertyDataTypeId = (int)SamplePointPropertyDataTypes.Integer };
            switch (Type)
            {
                case "Well":
                    spProp.Value = 1;
                    break;
                case "Probe":
                    spProp.Value = 2;
                    break;
                case "Sample Port":
                    spProp.Value = 3;
                    break;
                default:
                    spProp.Value = 0;
                    break;
            }
            return spProp;
        }

        public SamplePointPropertyValue GetFlowDeviceId(bool UseOBLAVIKPlates)
        {
            // Variants ending in "_SP" map to the same id as their base device; with the OBLAVIK
            // plates option the orifice plate variants all map to 13. Unknown names and "NONE"
            // give -1.
            var spProp = new SamplePointPropertyValue { PropertyTypeId = (int)SamplePointPropertyType.FlowDeviceId, PropertyDataTypeId = (int)SamplePointPropertyDataTypes.Integer };
            // Matching is exact and case-sensitive. A null FlowDevice falls to the default case
            // and gives -1.
            switch (FlowDevice)
            {
                case "ACCUFLO_15_V":
                case "ACCUFLO_15_V_SP": // also uses SYSTEM_PRESSURE
                    spProp.Value = 0;
                    break;
                case "ACCUFLO_15_H":
                case "ACCUFLO_15_H_SP":
                    spProp.Value = 1;
                    break;
                case "ACCUFLO_2_V":
                case "ACCUFLO_2_V_SP":
                    spProp.Value = 2;
                    break;
                case "ACCUFLO_2_H":
                case "ACCUFLO_2_H_SP":
                    spProp.Value = 3;
                    break;
                case "ACCUFLO_3_V":
                case "ACCUFLO_3_V_SP":
                    spProp.Value = 4;
                    break;
                case "ACCUFLO_3_H":
                case "ACCUFLO_3_H_SP":
                    spProp.Value = 5;
                    break;
                case "ORIFICE_PLATE":
                    spProp.Value = UseOBLAVIKPlates? 13 : 6;
                    break;
                case "PITOT_TUBE_SP": // also uses SYSTEM_PRESSURE
                case "PITOT_TUBE":
                    spProp.Value = 7;
                    break;
                case "USER_INPUT_SP": // also uses SYSTEM_PRESSURE
                case "USER_INPUT":
                    spProp.Value = 8;
                    break;
                case "ORIFICE_PLATE_WS":
                case "ORIFICE_PLATE_WS_SP": // also uses SYSTEM_PRESSURE
                    spProp.Value = UseOBLAVIKPlates ? 13 : 9;
                    break;
                case "ORIFICE_PLATE_SS":
                case "ORIFICE_PLATE_SS_SP": // also uses SYSTEM_PRESSURE
                    spProp.Value = UseOBLAVIKPlates ? 13 : 15;
                    break;
                case "ACCUFLO_10_V":
                case "ACCUFLO_10_V_SP": // also uses SYSTEM_PRESSURE
                    spProp.Value = 11;
                    break;
                case "NONE":
                default:
                    spProp.Value = -1;
                    break;
            }
            return spProp;
        }

        private SamplePointPropertyValue GetSystemPressureValue()
        {
            var spProp = new SamplePointPropertyValue { PropertyTypeId = (int)SamplePointPropertyType.SystemPressure, PropertyDataTypeId = (int)SamplePointPropertyDataTypes.Boolean };
            // True only when FlowDevice ends with "_SP", for example "PITOT_TUBE_SP". A null
            // FlowDevice gives false.
            bool usePress = FlowDevice?.EndsWith(SystemPressure) ?? false;
            spProp.Value = usePress;
            return spProp;
        }
    }

    public class Coordinates
    {
        [XmlAttribute(AttributeName = "x")]
        public double X { get; set; }
        [XmlAttribute(AttributeName = "y")]
        public double Y { get; set; }
        [XmlAttribute(AttributeName = "z")]
        public double Z { get; set; }
    }

    [XmlRoot(ElementName = "Instrument")]
    public class InstrumentID
    {
        [XmlAttribute(AttributeName ="name")]
        public string InstrumentTypeName { get; set; }
        [XmlElement]
        public string PumpRunTime { get; set; }
        [XmlElement]
        public string Mode { get; set; }
        [XmlElement]
        public string Info { get; set; }
        [XmlArrayItem(ElementName = "Question")]
        public List<LSGAMQuestion> Questions { get; set; }

        /// <summary>
        /// Returns true when at least one question has a type other than "None". An empty question
        /// list gives false.
        /// </summary>
        public bool ContainsQuestions()
        {
            return Questions.Any(x => x.QuestionType != "None");
        }
        [XmlElement]
        public LSGAMH2S H2S { get; set; }
    }

    public class LSGAMH2S
    {
        [XmlAttribute(AttributeName = "read")]
        public string Read { get; set; }
    }
}
