/*
 * Defines the XML shapes that this protocol reads and writes: sample points, device settings, gas
 * and logical channel readings, clock, system, service, process, file, app, SQL, event and storage
 * reports. Element and root names come from the XmlRoot, XmlType and XmlElement attributes, and
 * the List<T> subclasses carry repeated items under a named root element. Most types are plain
 * property bags filled by deserialization. The few with logic derive values only when read:
 * DeviceSetting formats itself by DataType, LogicalChannel parses and caches its Lin and LinZ
 * strings, App decodes version strings and a compact timestamp, and EventItem converts epoch
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using OBLAVIK.Melletor.Modules.Communications;
using System.Text;
using System.IO;
using System.Linq;

namespace OBLAVIK.Instruments.Communications.G5000RNDISProtocol.Data
{ 
	/// <summary>
	/// Describes a single sample point
	/// </summary>
	[XmlRoot("id", Namespace = "")]
	[XmlType(TypeName = "id")]
	public class SamplePoint
	{
		/// <summary>
		/// Element names differ from property names here and below, so renaming an element string
		/// changes which XML is accepted while the property keeps its name.
		/// </summary>
		[XmlElement("SamplePointID")]
		public int Id { get; set; }

		[XmlElement("SiteID")]
		public int Site { get; set; }

		[XmlElement("GroupID")]
		public int Group { get; set; }

		[XmlElement("Label")]
		public string Label { get; set; }

		[XmlElement("Description")]
		public string Description { get; set; }

		[XmlElement("PumpRuntime")]
		public string PumpRuntime { get; set; }

		[XmlElement("FlowDeviceTypeID")]
		public int FlowDeviceType { get; set; }

		[XmlElement("SamplePointTypeID")]
		public int SamplePointType { get; set; }

		[XmlElement("PipeDiameter")]
		public double PipeDiameter { get; set; }

		[XmlElement("OrificeDiameter")]
		public double OrificeDiameter { get; set; }

		/// <summary>
		/// The Require* elements arrive as integers, not booleans, so callers must test them
		/// against a value rather than read them as true or false.
		/// </summary>
		[XmlElement("RequireBoreholeFlow")]
		public int ReadFlow { get; set; }

		[XmlElement("RequireSystemPressure")]
		public int ReadSystemPressure { get; set; }

		[XmlElement("RequireH2S")]
		public int RequireH2S { get; set; }

		[XmlElement("RequireRelPressure2")]
		public int ReadRelPressure2 { get; set; }
	}

	
	/// <summary>
	/// Describes the sample points "list"
	/// </summary>
	[XmlRoot("ids", Namespace = "")]
	public class SamplePoints : List<SamplePoint>
	{
	}
	

	/// <summary>
	/// Describes a device setting within the system database
	/// </summary>
	[XmlRoot("item", Namespace = "")]
    [XmlType(TypeName = "item")]
	public class DeviceSetting : System.ICloneable
	{
		/// <summary>
		/// A grouping field used to delineate multiple related values.
		/// </summary>
		[XmlElement("Category", Order = 0)]
		public string Category { get; set; }

		/// <summary>
		/// End point of the category identifier that is used to refrence
		/// the setting...
		/// </summary>
		[XmlElement("Name", Order = 1)]
		public string Name { get; set; }

		/// <summary>
		/// Gives an idea of the raw format of the data
		/// 1 - string
		/// 2 - number
		/// 3 - date/time, stored as seconds since 1970-01-01
		/// </summary>
		[XmlElement("DataType", Order = 2)]
		public byte DataType { get; set; }

		/// <summary>
		/// Contains the underlying data that is being stored; is empty
		/// if NumberValue contains the value rather than the name. 
		/// </summary>
		[XmlElement("StringValue", Order = 3)]
		public string StringValue { get; set; }

		/// <summary>
		/// Contains the underling data that is being stored; is empty if
		/// StringValue is used instead.
		/// </summary>
		[XmlElement("NumberValue", Order = 4)]
		public Nullable<double> NumberValue { get; set; }


		/// <summary>
		/// Creates a copy of this DeviceSetting instance (for cloning)
		/// </summary>
		public object Clone()
		{
			// A member-wise copy is enough: the strings are immutable and NumberValue is a
			// nullable value type, so the clone shares nothing mutable with the original.
			return new DeviceSetting()
			{
				Category = this.Category,
				Name = this.Name,
				NumberValue = this.NumberValue,
				StringValue = this.StringValue,
				DataType = this.DataType
			};
		}


		/// <summary>
		/// Returns a string describing the instance
		/// </summary>
		public override string ToString()
		{
			// Builds "Category/Name (DataType)=value"; only the part after "=" depends on
			// DataType.
			StringBuilder sb = new StringBuilder();

			// Category/Name (DataType)=
			sb.AppendFormat("{0}/{1} ({2})=", Category, Name, DataType);

			// DataType 1, 2 and 3 pick StringValue, NumberValue or NumberValue read as epoch
			// seconds; any other code leaves the text ending in "=".
			switch (DataType)
			{
				case 1:
					sb.Append(StringValue);
					break;
				case 2:
					// A null NumberValue prints as an empty string, and numbers use the current
					// culture's format.
					sb.Append(NumberValue.ToString());
					break;
				// Seconds are added to midnight at the start of 1970, so a NumberValue of 90
				// prints that day at 00:01:30.
				case 3:
					string timeStr = "";
					DateTime value = new DateTime(1970, 1, 1);
					// A null NumberValue counts as 0 and prints the epoch itself rather than
					// failing.
					value = value.AddSeconds(NumberValue ?? 0);
					timeStr = value.ToString("yyyyMMdd HH:mm:ss");
					sb.Append(timeStr);
					break;

				default:
					break;
			}

			return sb.ToString();
		}
	}

	/// <summary>
	/// Root element for a batch of settings; each entry uses the "item" type name from
	/// DeviceSetting.
	/// </summary>
	[XmlRoot("items")]
	public class DeviceSettings : List<DeviceSetting>
	{
	}

	/// <summary>
	/// Decisribes a single channel representing a gas reading data
	/// </summary>
	[XmlRoot("channel")]
    [XmlType(TypeName = "channel")]
	public class GasChannel
	{
		/// <summary>
		/// Channel identifier kept as text, not a number.
		/// </summary>
		[XmlElement("id", Order = 0)]
		public string Id { get; set; }

		/// <summary>
		/// The nested reading element holds the status code and the raw, filtered and linearised
		/// values for this channel.
		/// </summary>
		[XmlElement("reading", Order = 1)]
		public GasReading Reading { get; set; }
	}

    /// <summary>
    /// Has no XmlRoot, so it is only read as the child "reading" element of a GasChannel.
    /// </summary>
    public class GasReading
    {
        [XmlElement("status", Order = 0)]
        public int Status { get; set; }


        [XmlElement("raw", Order = 1)]
        public double Raw { get; set; }


        [XmlElement("filt", Order = 2)]
        public double Filtered { get; set; }


        [XmlElement("lin", Order = 3)]
        public double Lin { get; set; }


        [XmlElement("linz", Order = 4)]
        public double Linz { get; set; }
    }

	/// <summary>
	/// Root element for a set of gas channels, each serialized as "channel".
	/// </summary>
	[XmlRoot("channels")]
    [XmlType(TypeName = "channels")]
	public class GasChannels : List<GasChannel>
	{
	}


	/// <summary>
	/// Describes a diagnostics channel by id, short and long names, unit and ADC input number.
	/// </summary>
	public class DiagnosticsChannel
	{
		[XmlElement("ChannelID", Order = 0)]
		public string ChannelId { get; set; }

		[XmlElement("ShortName", Order = 1)]
		public string ShortName { get; set; }

		[XmlElement("LongName", Order = 2)]
		public string LongName { get; set; }

		[XmlElement("UoM", Order = 3)]
		public string UOM { get; set; }

		/// <summary>
		/// The ADC input number this diagnostic value is read from.
		/// </summary>
		[XmlElement("ADCChannel", Order = 4)]
		public int ADCChannel { get; set; }
	}

	/// <summary>
	/// Has no XmlRoot, so its element name comes from the default naming of the serializer or from
	/// the containing type.
	/// </summary>
	public class DiagnosticsChannels : List<DiagnosticsChannel>
	{
	}


	/// <summary>
	/// One channel of a logical-channel report, linking the logical number, the database channel
	/// and the A-to-D input.
	/// </summary>
	[XmlType(TypeName = "logchannel")]
	public class LogicalChannel
	{
		/// <summary>
		/// Caches for the parsed Lin and LinZ values; they stay null until the first successful
		/// read.
		/// </summary>
		private double? lin;
		private double? linz;

		[XmlElement("LogChannelNo", Order = 0)]
		public int LogicalChannelNo { get; set; }

		[XmlElement("DBChannelNo", Order = 1)]
		public int DBChannelNo { get; set; }

		[XmlElement("AtoD", Order = 2)]
		public int AtoDChannelNo { get; set; }

		[XmlElement("ShortName", Order = 3)]
		public string ShortName { get; set; }

		[XmlElement("Units", Order = 4)]
		public string Units { get; set; }

		[XmlElement("ADC", Order = 5)]
		public double ADC { get; set; }

		[XmlElement("Filtered", Order = 6)]
		public double Filtered { get; set; }

		/// <summary>
		/// Lin, LinZ and LiveLinZ come in as text; the Lin and LinZ properties below turn the first
		/// two into numbers.
		/// </summary>
		[XmlElement("Lin", Order = 7)]
		public string LinStr { get; set; }

		[XmlElement("LinZ", Order = 8)]
		public string LinZStr { get; set; }

		[XmlElement("Status", Order = 9)]
		public byte Status { get; set; }

		[XmlElement("SBStatus", Order = 10)]
		public byte SBStatus { get; set; }

		/// <summary>
		/// A byte flag, not a bool; callers compare it to a value.
		/// </summary>
		[XmlElement("Frozen", Order = 11)]
		public byte IsFrozen { get; set; }

		[XmlElement("LiveLinZ", Order = 12)]
		public string LiveLinZStr { get; set; }

		/// <summary>
		/// Not serialized itself; it is derived from LinStr on read.
		/// </summary>
		[XmlIgnore()]
		public double Lin
		{
			get
			{
				// Once cached, the stored value is returned even if LinStr has since changed.
				if (lin != null)
				{
					return lin.Value;
				}
				if (string.IsNullOrEmpty(LinStr))
				{
					return Double.NaN;
				}
				// Parsed once with the invariant culture, then cached. Later changes to LinStr are
				// not seen. A non-numeric string throws FormatException. Empty or null gives NaN
				// without caching.
				this.lin = Double.Parse(LinStr, System.Globalization.CultureInfo.InvariantCulture);
				return lin.Value;
			}
		}

		/// <summary>
		/// Same rules as Lin, but driven by LinZStr: empty or null gives NaN without caching, text
		/// that is not a number throws FormatException, and the first parsed value is kept.
		/// </summary>
		[XmlIgnore()]
		public double LinZ
		{
			get
			{
				if (linz != null)
				{
					return linz.Value;
				}
				if (string.IsNullOrEmpty(LinZStr))
				{
					return Double.NaN;
				}
				this.linz = Double.Parse(LinZStr, System.Globalization.CultureInfo.InvariantCulture);
				return linz.Value;
			}
		}
	}

	/// <summary>
	/// Root element for a logical-channel report; adds linear lookups by each of the three channel
	/// numbers.
	/// </summary>
	[XmlRoot("logchannels")]
	public class LogicalChannels : List<LogicalChannel>
	{
		/// <summary>
		/// Scans in list order and returns the first channel whose A-to-D number matches, or null
		/// if none does.
		/// </summary>
		public LogicalChannel GetByADC(int adc)
		{
			foreach (LogicalChannel chan in this)
			{
				if (chan.AtoDChannelNo == adc)
				{
					return chan;
				}
			}
			return null;
		}

		/// <summary>
		/// First channel with this logical number, or null; later duplicates are never returned.
		/// </summary>
		public LogicalChannel GetByLogicalChannel(int logicalChannel)
		{
			foreach (LogicalChannel chan in this)
			{
				if (chan.LogicalChannelNo == logicalChannel)
				{
					return chan;
				}
			}
			return null;
		}

		/// <summary>
		/// First channel mapped to this database channel, or null if none is.
		/// </summary>
		public LogicalChannel GetByDBChannel(int dbChannel)
		{
			foreach (LogicalChannel chan in this)
			{
				if (chan.DBChannelNo == dbChannel)
				{
					return chan;
				}
			}
			return null;
		}
	}
}

namespace OBLAVIK.Instruments.Communications.G5000RNDISProtocol.Data
{
	/// <summary>
	/// Holds the clock reading as unparsed text; callers must parse TimeString themselves.
	/// </summary>
	[DataContract(Name = "clock", Namespace = "")]
	public class Clock
	{
		[XmlElement("f", Order = 0)]
		public string TimeString { get; set; }
	}
}

namespace OBLAVIK.Instruments.Communications.G5000RNDISProtocol.Data
{
	/// <summary>
	/// Encapsulates system information for a Gasman
	/// </summary>
	[DataContract(Name = "system", Namespace = "")]
	public class SystemInformation
	{
		/// <summary>
		/// System report with serial number, version string and a list of component name and
		/// version pairs.
		/// </summary>
		[XmlElement("serialnumber", Order = 0)]
		public string SerialNumber { get; set; }

		[XmlElement("version", Order = 1)]
		public string Version { get; set; }

		[XmlElement("components", Order = 2)]
		public Components Components { get; set; }
	}
}

namespace OBLAVIK.Instruments.Communications.G5000RNDISProtocol.Data
{
	/// <summary>
	/// One service entry with its id, library name, handle and state, all kept as text.
	/// </summary>
	[DataContract(Name = "service", Namespace = "")]
	public class Service
	{
		[XmlElement("id", Order = 0)]
		public string ID { get; set; }

		[XmlElement("dll", Order = 1)]
		public string DllName { get; set; }

		[XmlElement("handle", Order = 1)]
		public string Handle { get; set; }

		[XmlElement("state", Order = 1)]
		public string State { get; set; }
	}

	[CollectionDataContract(Name = "services", Namespace = "")]
	public class Services : List<Service>
	{
	}

	/// <summary>
	/// One process entry; PID is text while ThreadCount is an integer.
	/// </summary>
	[DataContract(Name = "process", Namespace = "")]
	public class Process
	{
		[XmlElement("pid", Order = 0)]
		public string PID { get; set; }

		[XmlElement("file", Order = 1)]
		public string Filename { get; set; }

		[XmlElement("threads", Order = 1)]
		public int ThreadCount { get; set; }
	}

	[CollectionDataContract(Name = "processes", Namespace = "")]
	public class Processes : List<Process>
	{
	}
}

namespace OBLAVIK.Instruments.Communications.G5000RNDISProtocol.Data
{
    /// <summary>
    /// A named component with its version string, used inside the components list of
    /// SystemInformation.
    /// </summary>
    [XmlType(TypeName = "component")]
	public class Component
	{
		[XmlElement("name", Order = 0)]
		public string Name { get; set; }

		[XmlElement("version", Order = 1)]
		public string Version { get; set; }
	}

	[XmlRoot("components")]
	public class Components : List<Component>
	{
		[XmlElement("component", Order = 0)]
		public Component Component { get; set; }
	}
}

namespace OBLAVIK.Instruments.Communications.G5000RNDISProtocol.Data
{
	/// <summary>
	/// Carries the pump state as a string inside an element also named "pump".
	/// </summary>
	[DataContract(Name = "pump", Namespace = "")]
	public class Pump
	{
		[XmlElement("pump", Order = 0)]
		public string State { get; set; }
	}
}

namespace OBLAVIK.Instruments.Communications.G5000RNDISProtocol.Data
{
	/// <summary>
	/// Carries the solenoid state as a string inside an element also named "solenoid".
	/// </summary>
	[DataContract(Name = "solenoid", Namespace = "")]
	public class Solenoid
	{
		[XmlElement("solenoid", Order = 0)]
		public string State { get; set; }
	}
}

namespace OBLAVIK.Instruments.Communications.G5000RNDISProtocol.Data
{
	/// <summary>
	/// Class containing the required data for a file transfer request
	/// </summary>
	[XmlRoot]
	public class FileTransfer
	{
		/// <summary>
		/// Public fields with unnamed XmlElement attributes, so each element takes the field's own
		/// name, for example FileName.
		/// </summary>
		[XmlElement]
		public string FileName;

		[XmlElement]
		public string FilePath;

		[XmlElement]
		public string FileContent;

		[XmlElement]
		public string FileOp;

		[XmlElement]
		public string FileFrom;
	}
}

namespace OBLAVIK.Instruments.Communications.G5000RNDISProtocol.Data
{
	/// <summary>
	/// A named file with its bytes.
	/// </summary>
	[DataContract(Name = "filecontent", Namespace = "")]
	public class FileContent
	{
		[XmlElement("filename", Order = 0)]
		public string Filename { get; set; }

		/// <summary>
		/// As a byte array, XmlSerializer writes and reads this element as base64 text.
		/// </summary>
		[XmlElement("data", Order = 1)]
		public byte[] Content { get; set; }
	}
}

namespace OBLAVIK.Instruments.Communications.G5000RNDISProtocol.Data
{
	#region Sub-classes

	/// <summary>
	/// Encapsulates and presents data returned from the FileList Command/Response
	/// </summary>
	[DataContract(Name = "file", Namespace = "")]
	public class FileEntry
	{
		/// <summary>
		/// One entry of a file listing; the dates stay as unparsed strings while Size is numeric.
		/// </summary>
		[XmlElement("name", Order = 0)]
		public string Name { get; set; }


		[XmlElement("attr", Order = 1)]
		public string Attr { get; set; }


		[XmlElement("modified", Order = 1)]
		public string Modified { get; set; }

		[XmlElement("created", Order = 1)]
		public string Created { get; set; }

		[XmlElement("size", Order = 1)]
		public long Size { get; set; }

		/// <summary>
		/// Shows name, size in brackets and the raw modified string, for example "log.txt(120) - "
		/// followed by that string.
		/// </summary>
		public override string ToString()
		{
			return string.Format("{0}({1}) - {2}", Name, Size, Modified);
		}
	}

	/// <summary>
	/// A list representing multiple FileEntries
	/// </summary>
	[CollectionDataContract(Name = "files", Namespace = "")]
	public class Files : List<FileEntry>
	{
	}
	#endregion
}

namespace OBLAVIK.Instruments.Communications.G5000RNDISProtocol.Data
{
	/// <summary>
	/// Status report read from a "system" root; the model and version element names differ from the
	/// property names.
	/// </summary>
	[XmlRoot("system")]
	public class Status
	{
		[XmlElement(ElementName = "serialnumber", Order = 0)]
		public string SerialNumber { get; set; }

		[XmlElement(ElementName = "modelcode", Order = 1)]
		public string ModelCode { get; set; }

		[XmlElement(ElementName = "model", Order = 2)]
		public string ModelName { get; set; }

		[XmlElement(ElementName = "systemversion", Order = 3)]
		public string Version { get; set; }

		[XmlElement("osversion", Order = 4)]
		public string OSVersion { get; set; }
	}
}

namespace OBLAVIK.Instruments.Communications.G5000RNDISProtocol.Data
{
	/// <summary>
	/// Contains data From AppList request
	/// </summary>
	[XmlType("app", Namespace = "")]
	[XmlRoot("app", Namespace = "")]
	public class App
	{
		/// <summary>
		/// Raw fields read from each "app" element of an app list; the properties below derive
		/// typed values from them.
		/// </summary>
		[XmlElement("filename")]
		public string Filename { get; set; }
		[XmlElement("path")]
		public string Path { get; set; }
		[XmlElement("fileversion")]
		public string FileVersionString { get; set; }
		/// <summary>
		/// Not serialized; it is decoded from FileVersionString each time it is read, with no
		/// caching.
		/// </summary>
		[XmlIgnore]
		public Version FileVersion
		{
			get
			{
				try
				{
					// Three formats are accepted: dotted text such as "1.2.3" goes to
					// Version.Parse, exactly 16 characters are read as hex, and anything else must
					// be a plain integer.
					if (FileVersionString.Contains('.'))
					{
						return Version.Parse(FileVersionString);
					}
					else if (FileVersionString.Length == 16)
					{
						// Represented in hex 
						UInt64 intVersion = Convert.ToUInt64(FileVersionString, 16);
						// Splits the 64-bit value into four 16-bit fields from high to low, so
						// "0001000200030004" becomes 1.2.3.4.
						return new Version(string.Format("{0}.{1}.{2}.{3}",
							(intVersion >> 48),
							(intVersion >> 32) & 0xffff,
							(intVersion >> 16) & 0xffff,
							(intVersion) & 0xffff));
					}
					else
					{
						// A bare integer such as "12" becomes 12.0.0.
						return new Version(int.Parse(FileVersionString), 0, 0);
					}
				}
				catch
				{
				}
				// Reached after any exception, such as a null string or text that cannot be
				// parsed, so callers must handle null.
				return null;
			}
		}

		[XmlElement("productversion")]
		public string ProductVersionString { get; set; }

		[XmlIgnore]
		public string ProductVersion
		{
			get
			{
				try
				{
					UInt64 intVersion = Convert.ToUInt64(ProductVersionString, 16);
					return string.Format("V{0}.{1}.{2}.{3}",
						(intVersion >> 48),
						(intVersion >> 32) & 0xffff,
						(intVersion >> 16) & 0xffff,
						(intVersion) & 0xffff);
				}
				catch
				{
				}
				// Fallback when the hex text cannot be parsed.
				return "V?";
			}
		}

		[XmlElement("date")]
		public string RawDateModifiedString { get; set; }

		/// <summary>
		/// Cache for the parsed modification time.
		/// </summary>
		private DateTime? dateModified;

		[XmlIgnore]
		public DateTime? DateModified
		{
			get
			{
				// Checked before the cache, so an empty raw string always yields null.
				if (string.IsNullOrEmpty(RawDateModifiedString))
				{
					return null;
				}
				if (dateModified != null)
				{
					return dateModified;
				}
				try
				{
					// Expects a compact form: four-digit year, month, day, a literal T, then
					// hours, minutes and seconds, all with no separators and read with the
					// invariant culture.
					dateModified = DateTime.ParseExact(RawDateModifiedString, "yyyyMMdd\\THHmmss",
													System.Globalization.CultureInfo.InvariantCulture);
					return dateModified;
				}
				catch
				{
					// A failed parse is not cached, so each read retries and fails again.
					return null;
				}
			}
		}

		public override string ToString()
		{
			// DateModified is formatted with the current culture and prints as empty when it is
			// null.
			return string.Format("{0} {1} {2} {3} {4}",
				Path,
				FileVersionString, ProductVersionString,
				Filename, DateModified);
		}
	}

	[XmlRoot("apps")]
	public class Apps : List<App>
	{
		/// <summary>
		/// Exact, case-sensitive match on Path; returns the first app found or null.
		/// </summary>
		internal App GetPath(string path)
		{
			return this.FirstOrDefault(a => a.Path == path);
		}
	}
}

namespace OBLAVIK.Instruments.Communications.G5000RNDISProtocol.Data
{
	/// <summary>
	/// Represents a possibly empty row of data from the SQL Query
	/// </summary>
	[DataContract(Name = "row", Namespace = "")]
	public class SQLRow
	{

	}

	/// <summary>
	/// Represents the response to the SQLQuery command
	/// </summary>
	[DataContract(Name = "sql", Namespace = "")]
	public class SQLQuery
	{
		/// <summary>
		/// List of result rows; SQLRow declares no members, so a row carries no column values.
		/// </summary>
		public List<SQLRow> row;
	}
}

namespace OBLAVIK.Instruments.Communications.G5000RNDISProtocol.Data
{
	/// <summary>
	/// Encapsulates an system time-stamped event
	/// </summary>
	[DataContract(Name = "event", Namespace = "")]
	public class EventItem
	{
		[XmlElement("ID", Order = 0)]
		public uint ID { get; set; }

		/// <summary>
		/// Seconds since 1970, from which Time is worked out.
		/// </summary>
		[XmlElement("TimeStamp", Order = 1)]
		public Int64 TimeStamp { get; set; }

		[XmlElement("EventID", Order = 2)]
		public uint EventID { get; set; }

		[XmlElement("Data", Order = 3)]
		public string Data { get; set; }

		/// <summary>
		/// Recomputed from TimeStamp on every read; the result has no UTC kind set.
		/// </summary>
		public DateTime Time
		{
			get
			{
				return FromUnixTime(this.TimeStamp);
			}
		}

		private DateTime FromUnixTime(Int64 seconds1970)
		{
			// Epoch base of midnight at the start of 1970, so a TimeStamp of 3600 gives one hour
			// past it.
			DateTime value = new DateTime(1970, 1, 1);
			return value.AddSeconds(seconds1970);
		}
	}
}

namespace OBLAVIK.Instruments.Communications.G5000RNDISProtocol.Data
{
	[DataContract(Name = "ram", Namespace = "")]
	public class RAMStorage
	{
		/// <summary>
		/// Memory load and RAM, page-file and virtual sizes in bytes as reported.
		/// </summary>
		[XmlElement("load", Order = 1)]
		public int Load { get; set; }

		[XmlElement("sizebytes", Order = 2)]
		public long SizeBytes { get; set; }

		[XmlElement("availablebytes", Order = 3)]
		public long AvailableBytes { get; set; }

		[XmlElement("pagefilesizebytes", Order = 4)]
		public long PageFileSizeBytes { get; set; }

		[XmlElement("availablepagefilebytes", Order = 4)]
		public long AvailablePageFileBytes { get; set; }

		[XmlElement("virtualsizebytes", Order = 5)]
		public long VirtualSizeBytes { get; set; }

		[XmlElement("virtualavailablebytes", Order = 6)]
		public long VirtualAvailableBytes { get; set; }
	}
}

namespace OBLAVIK.Instruments.Communications.G5000RNDISProtocol.Data
{
	[DataContract(Name = "partition", Namespace = "")]
	public class Partition
	{
		[XmlElement("partitionname", Order = 1)]
		public string Name { get; set; }

		[XmlElement("filesysname", Order = 2)]
		public string FileSystemDLL { get; set; }

		[XmlElement("sectors", Order = 3)]
		public int Sectors { get; set; }

		[XmlElement("type", Order = 4)]
		public int Type { get; set; }

		[XmlElement("attributes", Order = 6)]
		public int Attributes { get; set; }
	}
}

namespace OBLAVIK.Instruments.Communications.G5000RNDISProtocol.Data
{
	/// <summary>
	/// One flash store with its sector counts and byte totals, plus the partitions it holds.
	/// </summary>
	[DataContract(Name = "store", Namespace = "")]
	public class FlashStorage
	{
		[XmlElement("devicename", Order = 1)]
		public string DeviceName { get; set; }

		[XmlElement("storename", Order = 2)]
		public string StoreName { get; set; }

		[XmlElement("sectors", Order = 3)]
		public long Sectors { get; set; }

		[XmlElement("bytespersector", Order = 4)]
		public long BytesPerSector { get; set; }

		[XmlElement("freesectors", Order = 5)]
		public long FreeSectors { get; set; }

		[XmlElement("totalbytes", Order = 6)]
		public long TotalBytes { get; set; }

		[XmlElement("totalfreebytes", Order = 7)]
		public long TotalFreeBytes { get; set; }

		/// <summary>
		/// This contains references to the defined paritions available in the current device storage.
		/// </summary>
		[XmlElement("partitions", Order = 8)]
		public List<Partition> Partitions { get; set; }
	}

	/// <summary>
	/// Has no XmlRoot; used as the Flash member of Storage.
	/// </summary>
	public class FlashStorageList : List<FlashStorage>
	{
	}
}

namespace OBLAVIK.Instruments.Communications.G5000RNDISProtocol.Data
{
	/// <summary>
	/// Top-level storage report combining the RAM figures with the list of flash stores.
	/// </summary>
	[DataContract(Name = "storage", Namespace = "")]
	public class Storage
	{
		[XmlElement("ram", Order = 1)]
		public RAMStorage RAM { get; set; }

		[XmlElement("flash", Order = 2)]
		public FlashStorageList Flash { get; set; }
	}
}
