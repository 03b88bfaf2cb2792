/*
 * Decodes raw instrument event-log entries into typed values and localised text. EventLogDecoder
 * is built with XmlSerializer from a file, an embedded resource or a reader. It holds one decode
 * record per event id; each record lists its data items in payload order and its phrases per
 * language. DecodeMessageArguments turns a raw byte payload into an object array. DecodeMessage
 * then inserts those values into the phrase for CurrentLanguage. EventLog pairs a decoder with the
 * decoded EventLogRecord entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace OBLAVIK.Instruments.Communications
{
    public class EventLog
    {
        public EventLogDecoder Decoder { get; set; }
        public List<EventLogRecord> Records { get; set; }

        public EventLog()
        {
            Records = new List<EventLogRecord>();
        }
    }

    /// <summary>
    /// Root of the decode XML. Each Load overload sets CurrentLanguage to "en" after deserializing,
    /// so phrases are looked up in English until a caller changes it.
    /// </summary>
    [XmlRoot(ElementName = "eventlog")]
    public class EventLogDecoder
    {
        [XmlAttribute]
        public string Description { get; set; }

        [XmlArray(ElementName = "events")]
        [XmlArrayItem(ElementName = "event")]
        public List<EventLogDecodeRecord> DecodeDictionary { get; set; }

         /// <summary>
         /// With no XmlArray attribute, the wrapper element takes the property name and holds
         /// "category" items. Severities below follows the same pattern.
         /// </summary>
         [XmlArrayItem(ElementName = "category")]
         public List<EventDecodeCategories> Categories { get; set; }

        [XmlArrayItem(ElementName = "severity")]
        public List<EventDecodeSeverities> Severities { get; set; }

        public string CurrentLanguage { get; set; }

        public static EventLogDecoder Load(string filename)
        {
            var ser = new XmlSerializer(typeof(EventLogDecoder));
            EventLogDecoder result = null;

            using (FileStream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                result = (EventLogDecoder)ser.Deserialize(fileStream);
                result.CurrentLanguage = "en";
            }
            return result;
        }

        public static EventLogDecoder Load()
        {
            var ser = new XmlSerializer(typeof(EventLogDecoder));

            // Reads the decode table for the G2000 R1 event log that is embedded in this assembly.
            using (StreamReader sr = new StreamReader(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("OBLAVIK.Instruments.Communications.G2000Protocol.G2000R1EventLog.xml") ))
            {
                EventLogDecoder result = (EventLogDecoder)ser.Deserialize(sr);
                result.CurrentLanguage = "en";
                return result;
            }

        }

        public static EventLogDecoder Load(StreamReader myFileStream)
        {
            var ser = new XmlSerializer(typeof(EventLogDecoder));
            EventLogDecoder result = (EventLogDecoder)ser.Deserialize(myFileStream);
            result.CurrentLanguage = "en";
            return result;
        }

        /// <summary>
        /// Serializes this decoder through a StreamWriter into a memory stream, rewinds the stream
        /// and reads it back as a string.
        /// </summary>
        public string ToXml()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                var ser = new XmlSerializer(typeof(EventLogDecoder));

                var sw = new StreamWriter(ms);
                ser.Serialize(sw, this);
                ms.Seek(0, SeekOrigin.Begin);
                return new StreamReader(ms).ReadToEnd();
            }
        }
        /// <summary>
        /// Returns null when no decode record has this id. Otherwise the record's data items are
        /// read from rawData in order.
        /// </summary>
        public object[] DecodeMessageArguments(ulong id, byte[] rawData)
        {
            EventLogDecodeRecord found = DecodeDictionary.Find(r => r.Id == id);
            if (found != null)
                return found.DecodeMessageArguments(rawData);
            return null;
       }
        /// <summary>
        /// Formats the record's phrase for CurrentLanguage as a composite format string. For
        /// example, "Channel {0} above {1}" with arguments {3, 12.5} gives "Channel 3 above 12.5".
        /// With null eventData the phrase text is returned with its placeholders untouched.
        /// </summary>
        public string DecodeMessage(ulong id, object[] eventData)
        {
            EventLogDecodeRecord found = DecodeDictionary.Find(r => r.Id == id);
            
            if (found != null)
            {
                StringBuilder sb = new StringBuilder();

                Phrase phrase = found.LocalisedPhrases.Find(p => p.Language == CurrentLanguage);

                if (eventData == null)
                    return phrase.Text;

                sb.AppendFormat(phrase.Text, eventData);

                return sb.ToString();
            }

            // An unknown id gives a text message rather than null, for example "Event type: 42 not
            // found".
            return String.Format("Event type: {0} not found", id);
        }

        public EventLogDecodeRecord FindEventType (ulong id)
        {
            return DecodeDictionary.Find(r => r.Id == id);
        }
    }

    /// <summary>
    /// Severity entry mapped from XML attributes: an id, a tag, a bit shift, a bit mask and a
    /// description.
    /// </summary>
    public class EventDecodeSeverities
    {
        [XmlAttribute("id")]
        public int Id { get; set; }
        [XmlAttribute("tag")]
        public string Tag { get; set; }

        [XmlAttribute("bitshift")]
        public int BitShift { get; set; }
        [XmlAttribute("bitmask")]
        public int BitMask { get; set; }

        [XmlAttribute("description")]
        public string Description { get; set; }
    }

    /// <summary>
    /// Category entry with the same attribute layout as the severity entries.
    /// </summary>
    public class EventDecodeCategories
    {
        [XmlAttribute("id")]
        public int Id { get; set; }
        [XmlAttribute("tag")]
        public string Tag { get; set; }

        [XmlAttribute("bitshift")]
        public int BitShift { get; set; }
        [XmlAttribute("bitmask")]
        public int BitMask { get; set; }

        [XmlAttribute("description")]
        public string Description { get; set; }
    }

    /// <summary>
    /// Describes one event type: its id, its severity (parsed from an attribute), the data items in
    /// payload order and the phrases per language.
    /// </summary>
    public class EventLogDecodeRecord
    {
        [XmlAttribute(AttributeName = "id")]
        public ulong Id { get; set; }

        [XmlAttribute("severity")]
        public EventSeverities Severity { get; set; }


        [XmlElement("data")]
        public List<EventLogDecodeRecordItem> DataItems { get; set; }

        [XmlArray(ElementName = "message")]
        [XmlArrayItem(ElementName = "phrase")]
        public List<Phrase> LocalisedPhrases { get; set; }

        /// <summary>
        /// Creates one result slot per data item and fills the slots in order from a single reader,
        /// so each item starts where the previous one ended. An unknown DataType leaves its slot
        /// null and reads no bytes.
        /// </summary>
        internal object[] DecodeMessageArguments(byte[] rawData)
        {
            
            var o = new object[this.DataItems.Count];
            MemoryStream memoryStream = new MemoryStream(rawData);
            // With Unicode encoding, ReadChar in the "unicodetext" case reads two-byte UTF-16
            // characters.
            BinaryReader br = new BinaryReader(memoryStream, Encoding.Unicode);

            int i = 0;
            foreach( EventLogDecodeRecordItem dataItem in DataItems)
            {
                switch (dataItem.DataType)
                {
                    case "byte": o[i] = br.ReadByte(); break;
                    case "sbyte": o[i] = br.ReadSByte(); break;
                    case "UInt16": o[i] = br.ReadUInt16(); break;
                    case "UInt16BE": o[i] = br.ReadUInt16BE(); break;
                    case "Int16": o[i] = br.ReadInt16(); break;
                    case "UInt32": o[i] = br.ReadUInt32(); break;
                    case "Int32": o[i] = br.ReadInt32(); break;
                    case "Single": o[i] = br.ReadSingle(); break;
                    case "SingleBE": o[i] = br.ReadSingleBE(); break;
                    case "Double": o[i] = br.ReadDouble(); break;
                    case "text":
                        // A Length of 0 means the text ends at a zero byte, and each byte becomes
                        // one char. A positive Length reads exactly that many bytes as ASCII.
                        if (dataItem.Length == 0)
                        {
                            StringBuilder sb = new StringBuilder();
                            byte b;
                            while ((b = br.ReadByte()) != 0)
                            {
                                sb.Append((char)b);
                            }
                            o[i] = sb.ToString();
                        }
                        else
                        {
                            byte[] dataText = br.ReadBytes(dataItem.Length);
                            ASCIIEncoding ascii = new ASCIIEncoding();
                            o[i] = ascii.GetString(dataText);
                        }
                        break;
                    case "time":
                       
                        try
                        {
                            // The bytes are hour, minute and second on a date-less DateTime. The
                            // arguments are read before construction, so bad values still use up
                            // three bytes and leave the slot null.
                            o[i] = new DateTime(1, 1, 1, br.ReadByte(), br.ReadByte(), br.ReadByte());
                        }
                        catch
                        { }
                        break;
                    case "date":
                        try
                        {
                            // The bytes are year offset from 2000, month and day.
                            o[i] = new DateTime(2000 + br.ReadByte(), br.ReadByte(), br.ReadByte());
                        }
                        catch { }
                        break;

                    case "g2kdate":
                        try
                        {
                            byte[] data = br.ReadBytes(3);
                            // The bytes are day, month and year offset from 1998. A year byte of
                            // 20 gives 2018.
                            o[i] = new DateTime(1998 + (int)data[2], (int)data[1], (int)data[0]);
                        }
                        catch { }
                        break;
                    
                    case "incatimedate":
                        try
                        {
                            byte[] data = br.ReadBytes(6);
                            // The six bytes are hour, minute, second, then year offset from 2000,
                            // month and day.
                            o[i] = new DateTime(2000 + (int)data[3], (int)data[4], (int)data[5], (int)data[0], (int)data[1], (int)data[2]);
                        }
                        catch { }
                        break;
                    case "DateTime":
                        try
                        {
                            // The fields are a little-endian two-byte year followed by month, day,
                            // hour, minute and second bytes.
                            o[i] = new DateTime(br.ReadUInt16(), br.ReadByte(), br.ReadByte(), br.ReadByte(), br.ReadByte(), br.ReadByte());
                        }
                        catch
                        { }
                        break;
                    
                    case "#Alarm":
                        // This case has no try block, so an out-of-range value or a short payload
                        // throws to the caller.
                        o[i] = new DateTime(br.ReadByte(), br.ReadByte(), br.ReadByte());
                        break;
                    case "unicodetext":
                        StringBuilder sb1 = new StringBuilder();
                        char c;
                        // Reads characters up to a zero character. Running past the end of the
                        // payload throws.
                        while ((c = br.ReadChar()) != 0)
                        {
                            sb1.Append(c);
                        }
                        o[i] = sb1.ToString();
                        break;
                }
                i++;
            }
            
            return o;
        }



    }
    /// <summary>
    /// One field of an event payload. DataType picks the decoding case, and Length is used only for
    /// "text".
    /// </summary>
    public class EventLogDecodeRecordItem
    {
        [XmlAttribute]
        public string DataType { get; set; }
        [XmlAttribute]
        public int Length { get; set; }
        [XmlAttribute]
        public string Description { get; set; }

        [XmlElement("Values")]
        public List<EventEnumItem> Enums { get; set; }

        [XmlAttribute("ChannelLookup")]
        public bool IsChannelNumber { get; set; }

        [XmlAttribute("LabelLookup")]
        public bool IsEnumeration { get; set; }

    }

    /// <summary>
    /// Localised labels for a single enumeration value.
    /// </summary>
    public class EventEnumItem
    {
        [XmlAttribute]
        public string Value { get; set; }

        [XmlElement("phrase")]
        public List<Phrase> Phrases { get; set; }
    }


    public class Phrase
    {
        [XmlAttribute(AttributeName = "lang")]
        public string Language { get; set; }
        [XmlAttribute(AttributeName = "text")]
        public string Text { get; set; }

    }

    /// <summary>
    /// A decoded log entry. Time is nullable, and Data holds the values produced by
    /// DecodeMessageArguments.
    /// </summary>
    public class EventLogRecord
    {
        public ulong Id { get; set; }
        public DateTime? Time { get; set; }
        public EventSeverities Severity { get; set; }
        public ulong EventTypeId { get; set; }
        public object[] Data { get; set; }

    }

}
