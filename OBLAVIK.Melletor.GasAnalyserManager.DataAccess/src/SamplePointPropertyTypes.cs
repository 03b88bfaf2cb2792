/*
 * Defines one kind of sample point property: its data type, its name, phrase ids for the
 * description and tooltip, and whether it is required. It also holds optional numeric bounds, a
 * unit id, a free-form Data string, a width and the values stored against it.
 */
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    public class SamplePointPropertyTypes
    {
        public SamplePointPropertyTypes()
        {
            SamplePointPropertyValues = new HashSet<SamplePointPropertyValues>();
        }

        public int Id { get; set; }
        /// <summary>
        /// The DataType name is taken by the int key, so the related object is exposed as
        /// DataTypeNavigation.
        /// </summary>
        public int DataType { get; set; }
        public string Name { get; set; }
        public int DescriptionPhraseId { get; set; }
        public bool IsRequired { get; set; }
        /// <summary>
        /// Minimum and Maximum are nullable, so either bound may be missing, and no check between
        /// them is made here.
        /// </summary>
        public float? Minimum { get; set; }
        public float? Maximum { get; set; }
        public int UoMid { get; set; }
        public string Data { get; set; }
        public int Width { get; set; }
        public int? TooltipPhraseId { get; set; }

        public virtual SamplePointPropertyDataTypes DataTypeNavigation { get; set; }
        public virtual ICollection<SamplePointPropertyValues> SamplePointPropertyValues { get; set; }
    }
}
