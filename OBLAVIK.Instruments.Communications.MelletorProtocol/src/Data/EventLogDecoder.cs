/*
 * Turns event-log records into readable lines using a lookup table loaded from an XML file.
 * Initialise deserializes the file into a MelletorEventLog, ignoring DTDs and using no external
 * resolver. DecodeAsString maps the record's task id to a task name and its error code to an event
 * description, and gives less detail when either lookup fails.
 */
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol.Data
{
    public class EventLogDecoder
    {
        public static MelletorEventLog Initialise(string filename)
        {
            var serializer = new XmlSerializer(typeof(MelletorEventLog));
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using (var reader = new StreamReader(filename))
            using (var xmlReader = XmlReader.Create(reader, settings))
            {
                var instance = serializer.Deserialize(xmlReader) as MelletorEventLog;
                return instance;
            }
        }
    }

    public class MelletorEventLog
    {
        [XmlArrayItem("Task")]
        public List<MelletorEventTask> Tasks { get; set; }

        public string DecodeAsString(EventLogRecord evt)
        {
            // If task ids repeat, the first match wins. An unknown task falls back to the record's
            // own ToString.
            var task = Tasks.FirstOrDefault(t => t.Id == evt.TaskId);
            if (task == null)
            {
                return evt.ToString();
            }
            // The event is matched on ErrorCode, not on EventCode.
            var _event = task.Events.FirstOrDefault(e => e.Id == evt.ErrorCode);
            if (_event == null)
            {
                return $"{evt.EventType}:{evt.RecordNumber}\t{evt.TimeStamp}\tTask:{task.Name}: Code:{evt.EventCode}, Error:{evt.ErrorCode}";
            }
            else
            {
                var subjectSb = new System.Text.StringBuilder();
                if (evt.Data != null)
                {
                    foreach (var d in evt.Data)
                    {
                        subjectSb.Append(d.ToString());
                        subjectSb.Append("/");
                    }
                }
                return $"{evt.EventType}:{evt.RecordNumber}\t{evt.TimeStamp}\tTask:{task.Name}: {_event.Description}::{subjectSb.ToString()}";
            }

        }

    }
}
