/*
 * Reads bytes until a zero byte or maxLength bytes, mapping each byte directly to a char; the zero
 * is consumed but not kept.
 */
using System.IO;
using System.Text;

namespace OBLAVIK.Utilities.CabinetExtractor
{
	public static class Extensions
	{
		public static string ReadAnsiString(this BinaryReader br, int maxLength)
		{
			var builder = new StringBuilder();
			while (maxLength-- > 0)
			{
				char b = (char)br.ReadByte();
				if (b== 0x00)
					break;
				builder.Append(b);
			}
			return builder.ToString();
		}
	}
}
