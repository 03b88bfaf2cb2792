/*
 * Defines one kind of tag: its data type, name, prompt, required flag, unit id, a free-form Data
 * string and the tags of this kind.
 */
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    public class TagTypes
    {
        public TagTypes()
        {
            Tags = new HashSet<Tags>();
        }

        public int Id { get; set; }
        /// <summary>
        /// DataType is the int key, and DataTypeNavigation holds the TagDataTypes object it names.
        /// </summary>
        public int DataType { get; set; }
        public string Name { get; set; }
        public string Prompt { get; set; }
        public bool IsRequired { get; set; }
        public int UoMid { get; set; }
        public string Data { get; set; }

        public virtual TagDataTypes DataTypeNavigation { get; set; }
        public virtual ICollection<Tags> Tags { get; set; }
    }
}
