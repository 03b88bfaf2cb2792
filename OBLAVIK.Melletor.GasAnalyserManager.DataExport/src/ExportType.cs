/*
 * Lists the export file formats a user can choose; the TypeConverter attribute lets each member be
 * shown by its Description text instead of its name.
 */
using OBLAVIK.Melletor.GasAnalyserManager.DataExport;
using System.ComponentModel;

namespace OBLAVIK.Melletor.GasAnalyserManager.DataExport
{
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum ExportType
    {
		[Description("CSV file")]
		CSV,
		[Description("JSON file")]
		JSON,
		[Description("LSGAM CSV file")]
		LSGAMCSV,
		[Description("Monitor Pro file")]
		MPR,
		[Description("RunGas file")]
		RunGas,
		[Description("SCS file")]
        SCS,
		// Formats the client offers that no exporter here writes (the export answers UnsupportedFileType)
		[Description("CEDA Trend file")]
		CEDATrend,
		[Description("Binary file")]
		BinaryFile,
		[Description("DWSIM file")]
		DWSIM,
		[Description("ChemCAD file")]
		ChemCAD,
    }
}
