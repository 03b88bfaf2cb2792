/*
 * Represents an instrument reply: a command-id byte, a status byte, a little-endian UInt16 payload
 * length, then a property-count byte followed by the properties. Replies are decoded from a
 * BinaryReader or read asynchronously from a stream. The async read fetches a 4-byte header and
 * then exactly the payload length, racing each read against a 30-second delay. ToBytes and
 * WriteToStream produce the same layout, and in both the length counts the count byte plus the
 * property bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Threading;
using OBLAVIK.Instruments.Communications.MelletorProtocol.Data;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol
{
    /// <summary>
    /// A reply received from a Melletor
    /// </summary>
	public class MelletorReply : MelletorPacket
	{
		public byte Status { get; set; }
		public UInt16 DataLength { get; set; }

        public MelletorReply(byte commandId, byte status)
        {
            CommandId = commandId;
            Status = status;
        }

		public MelletorReply(BinaryReader br) : base(br)
		{
			Status = br.ReadByte();
			// BinaryReader.ReadUInt16 is little-endian, which matches how CreateFromStreamAsync
			// assembles the length from header bytes 2 and 3.
			DataLength = br.ReadUInt16();

            // Data is decoded only when the length is greater than 0; an empty payload leaves
            // Properties as it was.
            if (DataLength > 0)
				DecodeData(br);
			
		}

        /// <summary>
        /// Convert the reply to a byte array containing the commandId, status and length
        /// and the properties (if any)
        /// </summary>
        /// <returns></returns>
        public override byte[] ToBytes()
        {
            // Adds one byte for the property count (when there are properties) on top of the
            // 4-byte header before the property sizes are summed.
            var packetSize = 4 + (Properties == null || Properties.Count == 0 ? 0 : 1);

            if (Properties != null)
            {
                foreach (var p in Properties)
                {
                    packetSize += p.Size;
                }
            }

            var bytes = new byte[packetSize];

            bytes[0] = CommandId;
            bytes[1] = Status;

            var ms     = new MemoryStream(bytes, writable: true);
            var writer = new BinaryWriter(ms);
            
            writer.Write(CommandId);
            writer.Write(Status);
            // Subtracting the 4-byte header leaves the count byte plus the property bytes. For
            // example, properties totalling 6 bytes give packetSize 11 and a length of 7.
            writer.Write((ushort)(packetSize - 4));

            if (Properties != null && Properties.Count > 0)
            {
                // Writes a 1-byte property count, as in MelletorCommand and WriteToStream.
                writer.Write((byte)(Properties == null ? 0 : Properties.Count));
                foreach (var p in Properties)
                {
                    p.Write(writer);
                }
            }
            writer.Close();
            ms.Close();
            return bytes;

        }

		public async static Task<MelletorReply> CreateFromStreamAsync(Stream connection, int? queryIdentifier = null)
		{
			var header = new byte[4];
            
            if (await ReadBytesFromConnection(connection, header, 4))
			{
				// Header layout is [command, status, length low, length high]. For example, bytes
				// 2 and 3 holding 0x10 and 0x01 give a DataLength of 272.
				var reply = new MelletorReply(header[0], header[1])
                {
					DataLength = (UInt16)((header[3] * 256) + header[2])
                };
                
				if (reply.DataLength > 0)
				{
					var data = new byte[reply.DataLength];
                    try
                    {
                        if (await ReadBytesFromConnection(connection, data, reply.DataLength))
                        {
                            using (var ms = new MemoryStream(data))
                            {

                                using (var br = new BinaryReader(ms))
                                {
                                    reply.DecodeData(br, queryIdentifier);
                                }
                            }
                        }
                        else
                        {
                            throw new Exception("Did not read bytes");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure while reading or decoding the payload is written to the
                        // console and then rethrown to the caller.
                        Console.WriteLine("Read error:" + ex.Message);
                        throw ex;
                    }

                }

                return reply;
			}

			// Reached when the header could not be read in full, whether from a timeout or from
			// the stream ending.
			throw new System.TimeoutException();
		}

        /// <summary>
        /// Same flow as the other overload, but the payload is decoded using the caller's property
        /// type list and record size instead of a query identifier.
        /// </summary>
        public async static Task<MelletorReply> CreateFromStreamAsync(Stream connection, IList<MelletorPropertyType> properties, ushort recordSize)
        {
            var header = new byte[4];

            if (await ReadBytesFromConnection(connection, header, 4))
            {
                var reply = new MelletorReply(header[0], header[1])
                {
                    DataLength = (UInt16)((header[3] * 256) + header[2])
                };

                if (reply.DataLength > 0)
                {
                    var data = new byte[reply.DataLength];
                    try
                    {
                        if (await ReadBytesFromConnection(connection, data, reply.DataLength))
                        {
                            using (var ms = new MemoryStream(data))
                            {

                                using (var br = new BinaryReader(ms))
                                {
                                  reply.DecodeData(br, properties, recordSize);
                                }
                            }
                        }
                        else
                        {
                            throw new Exception("Did not read bytes");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Read error:" + ex.Message);
                        throw ex;
                    }

                }

                return reply;
            }
            
            throw new System.TimeoutException();
        }

        public void WriteToStream(Stream stream)
        {
            // The writer is never closed, so the caller's stream remains open after this method
            // returns.
            var writer = new BinaryWriter(stream);
            writer.Write((byte)CommandId);
            writer.Write((byte)Status);
            ushort dataSize = 0;
            foreach(var prop in Properties)
            {
                dataSize += (ushort)prop.Size;
            }
            // Adds the count byte to the total, matching ToBytes. The ushort sum wraps rather than
            // failing if the properties exceed 65535 bytes.
            dataSize++;
            DataLength = dataSize;
            writer.Write((ushort)dataSize);
            writer.Write((byte)Properties.Count);
            foreach(var entry in Properties)
            {
                entry.Write(writer);
            }
        }

        /// <summary>
        /// Fills buffer until requiredBytes have arrived, which may take several partial reads. It
        /// returns false if any single read takes longer than 30 seconds or if the stream ends
        /// first.
        /// </summary>
        internal static async Task<bool> ReadBytesFromConnection(Stream stream, byte[] buffer, int requiredBytes)
		{
            int offset = 0;


            do
            {
                // Each read asks only for the bytes still missing, at the current offset, so it
                // never writes past the requested region.
                var read = stream.ReadAsync(buffer, offset, requiredBytes);
                var timeout = Task.Delay(30000);
                await Task.WhenAny(new Task[] { read, timeout });
                if (!read.IsCompleted)
                {
                    // Timeout
                    return false;
                }

                int bytesRead = read.Result;
                // A zero-byte read means the stream has ended, so no further data can come.
                if (bytesRead == 0)
                {
                    return false;
                }

                requiredBytes -= bytesRead;
                offset += bytesRead;
            } while (requiredBytes > 0);

            return true;
        }

    }
}
