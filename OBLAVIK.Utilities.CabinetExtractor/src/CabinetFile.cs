/*
 * Extracts a cabinet by running the Windows expand.exe tool on the stored path instead of parsing
 * it, creating the destination folder first and returning the tool's exit code.
 */
using System;
using System.Diagnostics;
using System.IO;


namespace OBLAVIK.Utilities.CabinetExtractor
{
	public class CabinetFile
	{

		public string Filename { get; internal set; }


		public static CabinetFile Open(string filename)
		{
			return new CabinetFile() { Filename = filename };
		}

		public int ExtractToFolder(string destinationFolder)
		{
			// Quotation marks are rejected because both paths are wrapped in quotes on the command
			// line.
			if ((Filename != null && Filename.Contains("\"")) || (destinationFolder != null && destinationFolder.Contains("\"")))
				throw new ArgumentException("Paths must not contain quotation marks.");
			if (!Directory.Exists(destinationFolder))
				Directory.CreateDirectory(destinationFolder);
			var p = Process.Start(new ProcessStartInfo("c:\\windows\\system32\\expand.exe", "\"" + Filename + "\" -f:* \"" + destinationFolder + "\""));
			p.WaitForExit();
			return p.ExitCode;
		}
	}

}
