/*
 * Models a sample point: where it sits under the top and second level groups, its label, order,
 * creation method, timestamps, and a list of typed property values keyed by SamplePointProperty
 * codes. Alarm settings and questions are kept in that list as JSON text and exposed through
 * ChannelAlarmList and QuestionList, which deserialize on every get and serialize on every set. A
 * sample point can be built empty, built from a profile, or copied with Clone.
 */
using JsonSubTypes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class SamplePoint
    {
        public int Id { get; set; }
        public int Order { get; set; }
        public string Label { get; set; }

        /// <summary>
        /// Gets or sets the parent second level group id.
        /// Corresponds to SiteNetwork field of GAM Network
        /// </summary>
        /// <value>The parent second level group identifier.</value>
        public int ParentSecondLevelGroupId { get; set; }
        /// <summary>
        /// Gets or sets the parent top level group id.
        /// Corresponds to LocationCluster field of GAM Network
        /// </summary>
        /// <value>The parent top level group identifier.</value>
        public int ParentTopLevelGroupId { get; set; }
        /// <summary>
        /// Holds a CreationMethodEnum value as a byte; ManualUiCreation is 0, which is also the
        /// default for a new object.
        /// </summary>
        public byte CreationMethod { get; set; }
        /// <summary>
        /// How a sample point came to be; stored in CreationMethod as a byte.
        /// </summary>
        public enum CreationMethodEnum : byte { ManualUiCreation }
        public bool CanEdit { get; set; }
        public DateTime TimeCreatedUTC { get; set; }
        public DateTime? TimeModifiedUTC { get; set; }
        public DateTime? TimeDeletedUTC { get; set; }
        /// <summary>
        /// Returns the first entry whose PropertyTypeId equals typeId, or null when there is none;
        /// PropertyList must not be null.
        /// </summary>
        public SamplePointPropertyValue FindPropertyByType(int typeId)
        {
            if (PropertyList.Exists(p => p.PropertyTypeId == typeId))
                return PropertyList.Find(p => p.PropertyTypeId == typeId);
            else return null;
        }
        public List<SamplePointPropertyValue> PropertyList { get; set; }
        /// <summary>
        /// This view is kept out of JSON because its data already travels as text in PropertyList.
        /// Each get builds a new list, so changes made to a returned list are lost unless the list
        /// is assigned back. A missing entry, a null Value, or JSON that reads as null all give an
        /// empty list.
        /// </summary>
        [JsonIgnore]
        public List<AlarmTargetSetting> ChannelAlarmList
        {
            get {
                SamplePointPropertyValue val = PropertyList.Find (p => p.PropertyTypeId == SamplePointProperty.SupportsAlarms);
                if(val == null || val.Value == null)
                {
                    return new List<AlarmTargetSetting>();
                }
                else
                {
                    string json = val.Value as string;
                    return JsonConvert.DeserializeObject<List<AlarmTargetSetting>>(json, new Newtonsoft.Json.JsonSerializerSettings {NullValueHandling = NullValueHandling.Ignore }) ?? new List<AlarmTargetSetting>();
                }
            }
            // If the SupportsAlarms entry is missing, it is created with the Alarm data type; the
            // list is then stored as JSON with nulls left out, so an empty list is stored as [].
            set
            {
                SamplePointPropertyValue val = PropertyList.Find(p => p.PropertyTypeId == SamplePointProperty.SupportsAlarms);
                if (val == null)
                {
                    val = new SamplePointPropertyValue
                    {
                        PropertyDataTypeId = PropertyDataType.Alarm,
                        PropertyTypeId = SamplePointProperty.SupportsAlarms
                    };
                    PropertyList.Add(val);
                }
                val.Value = JsonConvert.SerializeObject(value, new Newtonsoft.Json.JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            }
        }

        /// <summary>
        /// Works like ChannelAlarmList but over the Questions entry; the JSON carries each
        /// question's QuestionType, so the matching subclass is rebuilt on each get.
        /// </summary>
        [JsonIgnore]
        public List<Question> QuestionList
        {
            get {
                SamplePointPropertyValue val = PropertyList.Find(p => p.PropertyTypeId == SamplePointProperty.Questions);
                if (val == null || val.Value == null)
                {
                    return new List<Question>();
                }
                else
                {
                    string json = val.Value as string;
                    return JsonConvert.DeserializeObject<List<Question>>(json, new JsonSerializerSettings {
                        NullValueHandling = NullValueHandling.Ignore}) ??
                        new List<Question>();
                }
            }
            set
            {
                SamplePointPropertyValue val = PropertyList.Find(p => p.PropertyTypeId == SamplePointProperty.Questions);
                if (val == null)
                {
                    val = new SamplePointPropertyValue
                    {
                        PropertyDataTypeId = PropertyDataType.Question,
                        PropertyTypeId = SamplePointProperty.Questions
                    };
                    PropertyList.Add(val);
                }
                val.Value = JsonConvert.SerializeObject(value, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            }
        }
        public override string ToString()
        {
            return string.Format("{0} ({1})", Label, Id);
        }

        /// <summary>
        /// Starts editable with an empty PropertyList, so the alarm and question views work at
        /// once.
        /// </summary>
        public SamplePoint()
        {
            CanEdit = true;
            PropertyList = new List<SamplePointPropertyValue>();
        }
        /// <summary>
        /// Adds one entry per profile property, in the profile's order. The alarm and question
        /// entries get their data type code and an empty JSON list; all other entries get only a
        /// type id, leaving Value null and PropertyDataTypeId 0. A repeated Questions or
        /// SupportsAlarms code reuses its entry, while any other repeated code adds another entry.
        /// </summary>
        public SamplePoint(int id, int top, int sec, SamplePointProfile profile, string label)
        {
            Id = id;
            ParentTopLevelGroupId = top;
            ParentSecondLevelGroupId = sec;
            Label = label;
            PropertyList = new List<SamplePointPropertyValue>();

            foreach (SamplePointProperty spp in profile.PropertyList)
            {
                if (spp.Id == SamplePointProperty.Questions)
                {
                    QuestionList = new List<Question>();
                }
                else if(spp.Id == SamplePointProperty.SupportsAlarms)
                {
                    ChannelAlarmList = new List<AlarmTargetSetting>();
                }
                else
                {
                    SamplePointPropertyValue newSPPV = new SamplePointPropertyValue
                    {
                        PropertyTypeId = spp.Id
                    };
                    PropertyList.Add(newSPPV);
                }
            }
        }

        /// <summary>
        /// Returns an editable copy with new property entries, so editing an entry in the copy
        /// leaves the original alone; the Value objects themselves are shared.
        /// </summary>
        public SamplePoint Clone()
        {
            // The order of assignments matters here. The alarm list first goes into the list made
            // by the default constructor, which the copied PropertyList then replaces, so the
            // copy's alarms come from the copied entries. QuestionList is set after the copy and
            // writes into it, adding a Questions entry holding [] if the source had none.
            return new SamplePoint
            {
                ChannelAlarmList = this.ChannelAlarmList,
                CanEdit = true,
                Id = this.Id,
                Label = this.Label,
                Order = this.Order,
                ParentSecondLevelGroupId = this.ParentSecondLevelGroupId,
                ParentTopLevelGroupId = this.ParentTopLevelGroupId,
                PropertyList = this.PropertyList.Select(p => new SamplePointPropertyValue { Id = p.Id, PropertyTypeId = p.PropertyTypeId, PropertyDataTypeId = p.PropertyDataTypeId, Value = p.Value }).ToList(),
                QuestionList = this.QuestionList,
                TimeCreatedUTC = this.TimeCreatedUTC,
                TimeDeletedUTC = this.TimeDeletedUTC,
                TimeModifiedUTC = this.TimeModifiedUTC,
                CreationMethod = this.CreationMethod
            };
        }
    }
}
