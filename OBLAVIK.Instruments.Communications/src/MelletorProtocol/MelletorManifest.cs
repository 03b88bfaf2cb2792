/*
 * Reads a firmware update manifest from XML and turns it into an update package for one
 * instrument. MelletorWebManifest holds the manifest version, the description and the
 * WebManifestItem entries. SetupUpdate filters those entries by mode, brand, model and the
 * versions the instrument already has, then zips the chosen files from the update folder. It then
 * writes manifest.txt with the zip's CRC, and a process.cmd script with the steps to unpack,
 * install, record versions and reboot. WebManifestItem keeps its raw XML attributes and converts
 * the version string and type codes into typed values.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Xml.Serialization;
using Semver;
using OBLAVIK.Instruments.Communications.Data;


namespace OBLAVIK.Instruments.Communications.MelletorProtocol
{
    /// <summary>
    /// Maps an updates root element: its version attribute, description element and file elements
    /// fill the properties.
    /// </summary>
    [Serializable][XmlRoot(ElementName="updates")]
	public class MelletorWebManifest
	{
        public MelletorWebManifest()
        {
            Manifest = new List<WebManifestItem>();
        }

        [XmlAttribute(AttributeName ="version")]
        public string VersionString { get; set; }

        [XmlElement(ElementName = "description")]
        public string Description { get; set; }


        [XmlElement(ElementName ="file")]
        public List<WebManifestItem> Manifest { get; set; }

        /// <summary>
        /// Parsed from VersionString on every read, so an invalid string only fails when Version is
        /// used.
        /// </summary>
        public SemVersion Version
        {
            get
            {
                return SemVersion.Parse(VersionString);
            }
        }

		/// <summary>
		/// Deserializes a whole manifest from the named file; the file is closed when the method
		/// returns.
		/// </summary>
		static public MelletorWebManifest Load(string filename)
		{
			XmlSerializer x = new XmlSerializer(typeof(MelletorWebManifest));
			using (FileStream instream = File.OpenRead(filename))
			{
            	return (MelletorWebManifest)x.Deserialize(instream);
			}
		}
		/// <summary>
		/// Returns the first entry whose Name exactly equals the given name, or null when none
		/// does.
		/// </summary>
		public WebManifestItem this[string _filename] 
		{
		    get
		    {
			    foreach (var item in Manifest)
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
		/// Lets code loop over a manifest's entries directly with foreach.
		/// </summary>
		public List<WebManifestItem>.Enumerator GetEnumerator()
		{
			return Manifest.GetEnumerator();
		}

		public long Count
		{
			get { return Manifest.Count; }
		}

        /// <summary>
        /// Returns the zip file name without the folder. fileversions lists what the instrument
        /// already has; a null list treats every entry as new, and two entries with the same name
        /// make Dictionary.Add throw.
        /// </summary>
        public string SetupUpdate(string updateFolder, string model, string brand, List<ComponentVersion> fileversions, UpdateModes mode)
        {
			Dictionary<string, SemVersion>  captured_files = new Dictionary<string, SemVersion>();
            if (fileversions != null)
            {
				foreach (var f in fileversions)
				{
					captured_files.Add(f.Name,f.Version);
				}
			}

			List<WebManifestItem> _manifest = new List<WebManifestItem>();


            foreach (  WebManifestItem item in Manifest)
            {
                // In OnlyFiles mode, entries with the SOM_DATA or SOM_UI command type are left
                // out.
                if (mode == UpdateModes.OnlyFiles && (item.CommandType == CommandType.SOM_DATA || item.CommandType == CommandType.SOM_DATA || item.CommandType == CommandType.SOM_UI))
                {
                    continue;
                }


                Console.WriteLine(item.Name??"");
                // A null or "*" brand or model matches any instrument; any other value must
                // exactly equal the argument.
                if (item.Brand != null && item.Brand != "*" && item.Brand != brand)
                {
                    continue;
                }
                if (item.Model != null && item.Model != "*" && item.Model != model)
                {
                    continue;
                }
                // An entry the instrument doesn't report counts as newer, so it is always
                // included.
                var state = VersionRelationship.IsNewer;
                if (captured_files.ContainsKey(item.Name) )
                {
					SemVersion captured =  captured_files[item.Name];
					// Compares the semver precedence of the installed version with the offered
					// one, e.g. installed 1.2.0 and offered 1.3.0 give IsNewer.
					if (captured.ComparePrecedenceTo(item.Version) < 0)
					{
						state = VersionRelationship.IsNewer;
					}
					else if (captured.ComparePrecedenceTo(item.Version) > 0)
					{
						state = VersionRelationship.IsOlder;
					}
					else 
					{
						state = VersionRelationship.IsSame;
					}
				}

				// Newer entries are always taken, older ones only in UpdateModes.All, and equal
				// ones in any mode whose value is not zero.
				switch(state)
				{
					case VersionRelationship.IsNewer:
						_manifest.Add(item);
						break;
					case VersionRelationship.IsOlder:
						if (mode != UpdateModes.All)
						{
							continue;
						}
						_manifest.Add(item);
						break;
					case VersionRelationship.IsSame:
						if (mode != 0)
						{
							_manifest.Add(item);
						}
						break;
					default:
						continue;

				}
            }

            // Only the date is in the name, so a second package on the same day replaces the
            // earlier zip, just as manifest.txt and process.cmd are rewritten.
            string dateTime = "FWUpdate_" + DateTime.Now.ToString("yyyyMMdd") +".zip";
            string zipname = updateFolder + @"\" + dateTime;
            // Removes any zip of the same name first, because ZipArchiveMode.Create fails if the
            // file already exists.
            File.Delete(zipname);
            // Each selected file is read from updateFolder and stored at the zip root under its
            // own Name.
            using (ZipArchive package = System.IO.Compression.ZipFile.Open(zipname, ZipArchiveMode.Create))
            {

                //Add files to the archive
                foreach (WebManifestItem item in _manifest)
                {
					package.CreateEntryFromFile(updateFolder + @"\" + item.Name, item.Name??"", CompressionLevel.Optimal);
                }
            }

		    MelletorCRC32 crcmaker = new MelletorCRC32();
            // The CRC covers the finished zip, so it is computed only after the archive has been
            // closed.
            uint crc = crcmaker.CalcFileCRC(zipname, 1);

            using (StreamWriter sw_manifest = new StreamWriter(updateFolder + @"\manifest.txt"))
            {
                // Writes a single line: FILE, the zip name, the CRC and the manifest version,
                // separated by commas.
                string manifest = string.Format("FILE,{0},{1},{2}", dateTime, crc, Version);
                sw_manifest.Write(manifest);
            }


            string processFileName = updateFolder + @"\process.cmd";
            List<string> linesFiles = new List<string>();
            List<string> linesDoAll = new List<string>();
            List<string> linesVersion = new List<string>();
			// UPDATE data and UPDATE ui are each written at most once, and only when a selected
			// entry has that command type.
			bool somdata = _manifest.Find( x => x.CommandType == CommandType.SOM_DATA) != null;
			bool som_ui = _manifest.Find( x => x.CommandType == CommandType.SOM_UI) != null;
            using (StreamWriter sw = new StreamWriter(processFileName))
            {
                foreach (WebManifestItem item in _manifest)
                {
                    linesFiles.Add("FILE unzip \"\\update\\" + dateTime + "\" \"" + item.Name + "\" \"\\update\\" + item.Name + "\"\n");
                    switch (item.CommandType)
                    {
                        case CommandType.File:
                            linesDoAll.Add("FILE move \"\\update\\" + item.Name + "\" \"\\" + item.Name + "\"\n");
                            break;

                        case CommandType.SQL_Script:
                            linesDoAll.Add("SQL \"\\update\\" + item.Name + "\"\n");
                            break;
                        case CommandType.SOM_DATA:
                            break;
                        case CommandType.SOM_UI:
                            break;
                    }
                    switch (item.FileType)
                    {
                        case FileTypes.FILE:
                            {
                                linesFiles.Add(String.Format("FILE verify {0} FILE {1} {2}\n", item.CRC, item.Name, item.Version));
                                // SQL scripts have their version recorded against som_master.db
                                // instead of their own name.
                                if (item.CommandType == CommandType.SQL_Script)
                                {
                                    linesVersion.Add(String.Format("FILE VERSION add 5 \"som_master.db\" {0}\n", item.Version));
                                }
                                else
                                {
                                    linesVersion.Add(String.Format("FILE VERSION add 5 \"{0}\" {1}\n", item.Name, item.Version));
                                }

                            }
                            break;
                        case FileTypes.DATA_Z1:
                            {
                                linesFiles.Add(String.Format("FILE verify {0} DATA_Z1 {1} {2}\n", item.CRC, item.Name, item.Version));
                                linesVersion.Add(String.Format("FILE VERSION add 1 \"{0}\" {1}\n", item.Name, item.Version));
                            }
                            break;
                        case FileTypes.DATA_Z2:
                            {
                                linesFiles.Add(String.Format("FILE verify {0} DATA_Z2 {1} {2}\n", item.CRC, item.Name, item.Version));
                                linesVersion.Add(String.Format("FILE VERSION add 2 \"{0}\" {1}\n", item.Name, item.Version));
                            }
                            break;
                        case FileTypes.UI:
                            {
                                linesFiles.Add(String.Format("FILE verify {0} UI {1} {2}\n", item.CRC, item.Name, item.Version));
                                linesVersion.Add(String.Format("FILE VERSION add 3 \"{0}\" {1}\n", item.Name, item.Version));
                            }
                            break;
                        default:
                            // An unknown file type skips the verify and version lines, but that
                            // entry's unzip line and any move or SQL line are already queued.
                            continue;

                    }
                }
                // The script is written as three blocks separated by blank lines (unzip and
                // verify, install, version records), followed by the closing commands.
                foreach (string line in linesFiles)
                {
                    sw.Write(line);
                }
                sw.Write(Environment.NewLine);
                foreach (string line in linesDoAll)
                {
                    sw.Write(line);
                }
                sw.Write(Environment.NewLine);
                foreach (string line in linesVersion)
                {
                    sw.Write(line);
                }
                sw.Write(Environment.NewLine);

                if( somdata )
                {
                    sw.Write("UPDATE data\n");
                }
                if( som_ui )
                {
                    sw.Write("UPDATE ui\n");
                }
                SemVersion ver = Version;
                string relString = String.Format("RELEASE {0} {1} {2} ", ver.Major, ver.Minor, ver.Patch);
                // For version 2.1.0-beta the line becomes RELEASE 2 1 0 "beta"; without a
                // prerelease it ends with a trailing space before the newline.
                relString += String.IsNullOrWhiteSpace(ver.Prerelease) ? "\n" : "\"" + ver.Prerelease + "\"\n";
                sw.Write(relString);
                // After the release line, the script deletes the package and reboots.
                sw.Write("FILE del " + dateTime + "\n");
                sw.Write("SYSTEM reboot\n");
            }
            return dateTime;
        }



	}

    /// <summary>
    /// One file element of the manifest; the XML attributes are kept raw, and the typed properties
    /// convert them on each read.
    /// </summary>
    public class WebManifestItem
    {
        [XmlAttribute(AttributeName ="name")]
        public string Name { get; set; }


        [XmlAttribute(AttributeName="version")]
        public string VersionString { get; set; }

        [XmlIgnore]
        public SemVersion Version
        {
            get
            {
                // A version without a dot is read as a major number only, e.g. "7" becomes 7.0.0;
                // VersionString must not be null.
                if (VersionString.Contains("."))
                {
                    return SemVersion.Parse(VersionString);
                }
                else
                {
                    return new SemVersion(Int32.Parse(VersionString), 0, 0);
                }
            }
        }

        [XmlAttribute(AttributeName ="brand")]
        public string Brand { get; set; }

        [XmlAttribute(AttributeName ="model")]
        public string Model { get; set; }

        [XmlAttribute(AttributeName ="crc")]
        public long CRC { get; set; }

        [XmlAttribute(AttributeName = "url")]
        public string Url { get; set; }

        [XmlAttribute(AttributeName = "type")]
        public int type { get; set; }

        [XmlAttribute(AttributeName = "commandtype")]
        public int commandtype { get; set; }

        /// <summary>
        /// Casts the raw type attribute, so a number with no matching FileTypes member passes
        /// through as is and reaches the default branch in SetupUpdate.
        /// </summary>
        [XmlIgnore]
        public FileTypes FileType
        {
            get
            {
                return (FileTypes)type;
            }
        }

        [XmlIgnore]
        public CommandType CommandType
        {
            get
            {
                return (CommandType)(commandtype);
            }
        }


        [XmlAttribute(AttributeName = "lf_cf")]
        public string LF_CF { get; set; }

    }

}
