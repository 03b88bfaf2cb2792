/*
 * Wraps a SamplePointProfile for the client and builds one SamplePointPropertyProfileModel per
 * property, keyed by property id. Option and flow-device properties have their choices read from
 * the JSON in the property's Data. Those choices are sorted by their order field, and each gets
 * the text looked up in the PhraseList under its phrase key.
 */
using GalaSoft.MvvmLight;
using Newtonsoft.Json;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Services;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public class SamplePointProfileModel
    {
        public bool HideID { get; set; }
        public SamplePointProfile Profile { get; private set; }
        public int Id => Profile.Id;
        public string Description => Profile.Description;
        public DateTime TimeCreatedUTC => Profile.TimeCreatedUTC;
        public DateTime? TimeModifiedUTC => Profile.TimeModifiedUTC;

        /// <summary>
        /// Keyed by SamplePointProperty.Id; Dictionary.Add throws if the profile lists the same id
        /// twice.
        /// </summary>
        public Dictionary<int,SamplePointPropertyProfileModel> PropertyProfiles { get; set; }
        public SamplePointProfileModel(SamplePointProfile profile, PhraseList phrases)
        {
            Profile = profile;
            PropertyProfiles = new Dictionary<int, SamplePointPropertyProfileModel>();
            foreach (SamplePointProperty spp in profile.PropertyList)
            {
                PropertyProfiles.Add(spp.Id, new SamplePointPropertyProfileModel(spp, phrases));
            }
        }
    }
    public class SamplePointPropertyProfileModel: ViewModelBase
    {
        private string tooltip;
        public List<SamplePointTypeOption> Options { get; set; }
        public SamplePointProperty Property { get; set; }
        public DataType Type { get => (DataType)Property.TypeId; }
        public string Name { get => Property.Name; }
        public string Description { get => Property.Description; }
        public string Tooltip { get => tooltip; set => Set(ref tooltip, value); }
        /// <summary>
        /// Options starts as an empty list. It stays empty for types other than Option and
        /// FlowDeviceType.
        /// </summary>
        public SamplePointPropertyProfileModel(SamplePointProperty property, PhraseList phrases)
        {
            Options = new List<SamplePointTypeOption>();
            Property = property;

            // Copied once from the property; later changes go through the setter and raise a
            // change notification.
            Tooltip = Property.Tooltip;

            if (Type == DataType.Option || Type == DataType.FlowDeviceType)
            {
                // Null members of the JSON are ignored. If Data holds JSON null, Options becomes
                // null, and the sorting and phrase lookup are skipped.
                Options = JsonConvert.DeserializeObject<List<SamplePointTypeOption>>(property.Data, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                if (Options != null)
                {
                    if (Options.Any())
                    {
                        int firstOrder = Options.First().order;

                        // The sorted copy replaces the list, so Options is always in ascending
                        // order of the order field.
                        Options = Options.OrderBy(o => o.order).ToList();
                    }
                    foreach (SamplePointTypeOption spto in Options)
                    {
                        spto.phrasestring = phrases[spto.phrase];
                    }
                }
            }
        }
        public override string ToString()
        {
            return Property.Description;
        }
    }
}
