/*
 * Models an update manifest. XmlSerializer reads ManifestList from an "updates" XML file; the list
 * holds one ManifestItem per file, and callers can look an item up by name, enumerate the list or
 * count it. A ManifestItem can also be built by hand from an attribute collection or a list of
 * child nodes. It turns its version strings into Version values for comparison and maps named
 * device locations to short partition codes. The StatusQuery types at the end describe a system
 * and components report using DataContract attributes rather than XmlSerializer ones.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.IO;

namespace OBLAVIK.Instruments.Communications.G5000RNDISProtocol
{
	#region G5000 Functional Manifest data types
	[Serializable]
	[XmlRoot(ElementName = "updates")]
	public class ManifestList
	{
		[XmlAttribute(AttributeName = "version")]
		public string VersionString { get; set; }

		[XmlAttribute(AttributeName = "serialnumber")]
		public string Serialnumber { get; set; }

		[XmlAttribute(AttributeName = "forced")]
		public bool Forced { get; set; }

		[XmlAttribute(AttributeName = "changelog")]
		public string ChangeLog { get; set; }

		[XmlAttribute(AttributeName = "modelcodes")]
		public string ModelCode { get; set; }

		[XmlElement(ElementName = "description")]
		public string Description { get; set; }


		[XmlElement(ElementName = "file")]
		public List<ManifestItem> Manifest { get; set; }

		/// <summary>
		/// Parsed on every read; a null or malformed VersionString throws.
		/// </summary>
		public Version Version
		{
			get { return new Version(VersionString); }
		}

		public ManifestList()
		{
			Manifest = new List<ManifestItem>();
		}

		/// <summary>
		/// Opens the file read-only and deserializes the whole list; a missing file or malformed
		/// XML surfaces as an exception.
		/// </summary>
		public static ManifestList Load(string filename)
		{
			var x = new XmlSerializer(typeof(ManifestList));

			// Load manifest from file
			using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
			{
				ManifestList list = (ManifestList)x.Deserialize(fs);
				fs.Close();
				return list;
			}
		}

		public void Add(ManifestItem theItem)
		{
			Manifest.Add(theItem);
		}

		/// <summary>
		/// Returns the first item whose Name matches exactly and case-sensitively, or null if none
		/// does.
		/// </summary>
		public ManifestItem this[string _filename]
		{
			get
			{
				foreach (ManifestItem item in Manifest)
				{
					if (item.Name == _filename)
					{
						return item;
					}
				}
				return null;
			}
		}

		/// <summary>
		/// This public GetEnumerator is enough for foreach over a ManifestList, even though the
		/// class implements no enumerable interface.
		/// </summary>
		public List<ManifestItem>.Enumerator GetEnumerator()
		{
			return Manifest.GetEnumerator();
		}

		public long Count
		{
			get { return Manifest.Count; }
		}
	}

	[Serializable]
	public class ManifestItem
	{
		[XmlAttribute(AttributeName = "name")]
		public string Name { get; set; }

		[XmlAttribute(AttributeName = "version")]
		public string VersionString { get; set; }

		/// <summary>
		/// Not serialized. "3" becomes 3.0.0 and "1.2" parses as is; a null VersionString throws.
		/// </summary>
		[XmlIgnore]
		public Version Version
		{
			get
			{
				if (VersionString.Contains("."))
				{
					return Version.Parse(VersionString);
				}
				else
				{
					return new Version(int.Parse(VersionString), 0, 0);
				}
			}
		}

		[XmlAttribute(AttributeName = "versionbase")]
		public string VersionBaseString { get; set; }

		/// <summary>
		/// Same rules as Version, applied to VersionBaseString.
		/// </summary>
		[XmlIgnore]
		public Version VersionBase
		{
			get
			{
				if (VersionBaseString.Contains("."))
				{
					return Version.Parse(VersionBaseString);
				}
				else
				{
					return new Version(int.Parse(VersionBaseString), 0, 0);
				}
			}
		}

		[XmlAttribute(AttributeName = "stage")]
		public string Stage { get; set; }

		[XmlAttribute(AttributeName = "brand")]
		public string Brand { get; set; }

		[XmlAttribute(AttributeName = "model")]
		public string Model { get; set; }

		[XmlAttribute(AttributeName = "devloc")]
		public string DevLoc { get; set; }

		[XmlAttribute(AttributeName = "location")]
		public string Location { get; set; }

		[XmlAttribute(AttributeName = "option")]
		public string Option { get; set; }

		[XmlAttribute(AttributeName = "crc")]
		public long Crc { get; set; }

		[XmlAttribute(AttributeName = "size")]
		public long Size { get; set; }

		[XmlAttribute(AttributeName = "url")]
		public string Url { get; set; }


		public ManifestItem()
		{

		}

		/// <summary>
		/// Matches attribute names case-insensitively. Unknown names are logged and skipped, and a
		/// crc or size value that is not a decimal integer throws FormatException.
		/// </summary>
		public ManifestItem(XmlAttributeCollection xmlc)
		{
			foreach (XmlAttribute theParam in xmlc)
			{
				switch (theParam.Name.ToLower())
				{
					case "name":
						Name = theParam.Value;
						Console.WriteLine("Processing file " + theParam.Value);
						break;
					case "version":
						VersionString = theParam.Value;
						break;
					case "versionbase":
						VersionBaseString = theParam.Value;
						break;
					case "stage":
						Stage = theParam.Value;
						break;
					case "brand":
						Brand = theParam.Value;
						break;
					case "model":
						Model = theParam.Value;
						break;
					case "devloc":
						DevLoc = theParam.Value;
						break;
					case "location":
						Location = theParam.Value;
						break;
					case "crc":
						Crc = Convert.ToInt64(theParam.Value);
						break;
					case "size":
						Size = Convert.ToInt64(theParam.Value);
						break;
					case "option":
						Option = theParam.Value;
						break;
					case "url":
						Url = theParam.Value;
						break;
					default:
						Console.WriteLine("Unhandled attribute " + theParam.Name);
						break;
				}
			}
		}

		/// <summary>
		/// Builds an item from an app-list style node set: path goes to Location and fileversion to
		/// VersionString.
		/// </summary>
		public ManifestItem(XmlNodeList _theParams)
		{
			foreach (XmlNode theParam in _theParams)
			{
				switch (theParam.Name.ToLower())
				{
					case "path":
						Location = theParam.InnerText;
						break;
					case "fileversion":
						VersionString = theParam.InnerText;
						break;
					case "filename":
						Name = theParam.InnerText;
						break;
					case "date":
					case "productversion":
						Name = theParam.InnerText;
						break;
					default:
						Console.WriteLine("ManifestItem Ctor: Unrecognised parameter {0}", theParam.Name);
						break;
				}
			}
		}

		private Version ParseVersion(string input)
		{
			string[] temp = input.Split(new char[] { '.' });

			int[] output = new int[4];

			for (int i = 0; i < temp.Length; i++)
			{
				output[i] = 0;
				int.TryParse(temp[i], out output[i]);
			}

			return new Version(output[0], output[1], output[2], output[3]);

		}

		/// <summary>
		/// Compares the strings as parsed versions, so "10" sorts after "9". Throws if
		/// either VersionString is null.
		/// </summary>
		public virtual bool IsNewerThan(ManifestItem compareWith)
		{
			if (ParseVersion(this.VersionString).CompareTo(ParseVersion(compareWith.VersionString)) > 0)
				return true;
			return false;
		}

		[XmlIgnore]
		public string DeviceLocation
		{
			get
			{
				// Named locations such as "(OS)" map case-insensitively to codes P0 to P5; any
				// other value is returned unchanged, and a null DevLoc throws.
				switch (DevLoc.ToLower())
				{
					case "(xldr)":
						return "P0";
					case "(eboot)":
						return "P1";
					case "(logo)":
						return "P2";
					case "(os)":
						return "P3";
					case "(recovery)":
						return "P4";
					case "(sensorboard)":
						return "P5";
					default:
						return DevLoc;
				}
			}
		}
	}
	#endregion

	#region G5000 StatusQuery data types
	/// <summary>
	/// Encapsulates system information for a Gasman
	/// </summary>
	[DataContract(Name = "system", Namespace = "")]
	public class SystemInformation
	{
		/// <summary>
		/// These StatusQuery types use DataMember names for DataContractSerializer, unlike the
		/// XmlElement-based types of the Data namespace.
		/// </summary>
		[DataMember(Name = "serialnumber", Order = 0)]
		public string SerialNumber { get; set; }

		[DataMember(Name = "version", Order = 1)]
		public string Version { get; set; }

		[DataMember(Name = "components", Order = 2)]
		public Components Components { get; set; }
	}

	[DataContract(Name = "component", Namespace = "")]
	public class Component
	{
		[DataMember(Name = "name", Order = 0)]
		public string Name { get; set; }

		[DataMember(Name = "version", Order = 1)]
		public string Version { get; set; }
	}

	[CollectionDataContract(Name = "components", Namespace = "")]
	public class Components : List<Component>
	{
		[DataMember(Name = "component", Order = 0)]
		public Component Component { get; set; }
	}
	#endregion
}
