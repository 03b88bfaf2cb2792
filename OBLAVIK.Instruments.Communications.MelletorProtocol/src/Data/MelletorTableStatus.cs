/*
 * Plain settable properties with no logic, carrying a table transfer's query id, table, offset,
 * per-command record limit, reply status, rows transferred, source DataTable, record size and
 * column types.
 */
using System.Collections.Generic;
using System.Data;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol.Data
{
    public class MelletorTableStatus
    {
        public int QueryIdentifier { get; set; }
        public string TableName { get; set; }
        public int Offset { get; set; }   
        public int MaxRecordsPerCommand { get; set; }
        public byte CommandReplyStatus { get; set; }
        public int RowsTransferred { get; set; }
        public DataTable SourceData { get; set; }
        public ushort RecordSize { get; set; }
        public IList<MelletorPropertyType> Properties { get; set; }
    }
}
