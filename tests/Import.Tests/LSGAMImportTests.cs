/*
 * Checks that LSGAMDataConverter turns project XML into sites, groups and sample points, whether
 * the projects come zipped in a .gam archive or as XML files under a folder's Projects/Local
 * subfolder. The converter is built first and then handed the path over the default messenger, as
 * the view would send it. The loaded projects must be selected before ReadyToImport holds and
 * StartSiteImport returns sites along with sample points keyed by site name and group name.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.ViewModels;
using GalaSoft.MvvmLight.Messaging;
using Xunit;

namespace Import.Tests
{
    // The converters hear the view's file choice on the shared messenger: one at a time.
    [Collection("Messenger")]
    public class LSGAMImportTests
    {
        // The view sends the chosen path under this (internal) token.
        static readonly object FileFolderSearchComplete = Enum.Parse(typeof(ImportDataConverter).Assembly
            .GetType("OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.Helpers.UCMessengerTokens"), "FileFolderSearchComplete");

        /// <summary>
        /// Builds one project with two devices. bh.1 carries a pipe diameter of 2 in the project's
        /// unit plus numeric, choice and alarm questions, while p#2 has only a question of type
        /// None. The site-level instrument lists three comments, the middle one empty, and a site
        /// question that picks indices 0 and 2.
        /// </summary>
        static string Project(string name, string uom) =>
            $"<Project name=\"{name}\" type=\"t\" uom=\"{uom}\"><Ids>" +
            "<Device deviceid=\"1\" gamreq=\"\" name=\"bh.1\"><Coordinates x=\"0\" y=\"0\" z=\"0\"/><Type>Well</Type><FlowDevice>PITOT_TUBE_SP</FlowDevice>" +
            "<PipeDiameter>2</PipeDiameter><OrificeDiameter>0.5</OrificeDiameter><Sequence>1</Sequence><LAT>51.5</LAT><LONG>-0.1</LONG><DeviceCategory/>" +
            "<Instrument name=\"G5000\"><PumpRunTime>30</PumpRunTime><Mode/><Info>i</Info><Questions>" +
            "<Question type=\"Numeric\"><Text>Depth</Text><Format>##.#</Format><Units>m</Units></Question>" +
            "<Question type=\"ExclusiveComments\"><Text>State</Text><Index>2</Index></Question>" +
            "<Question type=\"Alarms\"><Trigger><Channel>CH4</Channel><Type>High</Type><Value>5</Value><Enabled>true</Enabled></Trigger></Question>" +
            "</Questions><H2S read=\"no\"/></Instrument></Device>" +
            "<Device deviceid=\"2\" gamreq=\"\" name=\"p#2\"><Type>Probe</Type><FlowDevice>NONE</FlowDevice><Sequence>2</Sequence>" +
            "<Instrument name=\"G5000\"><PumpRunTime>20</PumpRunTime><Questions><Question type=\"None\"/></Questions></Instrument></Device></Ids>" +
            "<Instrument name=\"G5000\"><Comments><Comment>Cracked</Comment><Comment></Comment><Comment>Flooded</Comment></Comments>" +
            "<SiteQuestions><Question type=\"ExclusiveComments\"><Text>Cond</Text><Index>0</Index><Index>2</Index></Question></SiteQuestions></Instrument></Project>";

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ReadsSitesGroupsAndSamplePointsFromArchiveOrFolder(bool archive)
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            string path;
            if (archive)
            {
                // The archive holds a single entry, so in this case only project P1, which is
                // imperial, is read.
                path = Path.Combine(dir, "export.gam");
                using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                using (var w = new StreamWriter(zip.CreateEntry("Project.1").Open()))
                    w.Write(Project("P1", "imperial"));
            }
            else
            {
                // The files go under Projects/Local, but the path sent on is reset below to the
                // temporary folder above it, so the converter has to find that subfolder itself.
                Directory.CreateDirectory(path = Path.Combine(dir, "Projects", "Local"));
                File.WriteAllText(Path.Combine(path, "p1.xml"), Project("P1", "imperial"));
                File.WriteAllText(Path.Combine(path, "p2.xml"), Project("P2", "metric"));
                path = dir;
            }
            // Clears earlier registrations so that only the converter made next hears the path.
            Messenger.Reset();
            // The CH4 alarm is matched by name against this collection, which is why it comes back
            // with Id 101.
            var converter = new LSGAMDataConverter(new ChannelCollection { new Channel { Id = 101, Name = "CH4" } });
            Messenger.Default.Send(path, FileFolderSearchComplete);
            // An empty message string means the files were read without complaint.
            Assert.Equal("", converter.ImportMessages);
            foreach (var p in converter.LSImport.Projects) p.IsSelected = true;
            Assert.True(converter.ReadyToImport);

            var (sites, points) = converter.StartSiteImport();

            var site = sites[0];
            // The test expects P1 first in both cases, with a single group named All.
            Assert.Equal(("P1", "All"), (site.Name, site.Groups.Single().Name));
            // Site question indices 0 and 2 pick Cracked and Flooded from the three comments, so
            // the empty comment at index 1 is not among the options.
            Assert.Equal(new[] { "Cracked", "Flooded" }, Assert.IsType<SingleChoiceQuestion>(site.Questions.Single()).OptionList);
            var sps = points["P1"]["All"];
            // Device names come back as upper-cased labels with . and # turned into underscores:
            // bh.1 becomes BH_1 and p#2 becomes P_2.
            Assert.Equal(new[] { "BH_1", "P_2" }, sps.Select(p => p.Label));
            var bh1 = sps[0];
            Assert.Equal(new[] { "Depth", "State" }, bh1.QuestionList.Select(q => q.Prompt));
            Assert.Equal(new[] { "Flooded" }, ((SingleChoiceQuestion)bh1.QuestionList[1]).OptionList);   // same index, same text as site questions
            var alarm = bh1.ChannelAlarmList.Single();
            // The High trigger becomes the Above rule.
            Assert.Equal((101, TriggerRules.Above), (alarm.ChannelId, alarm.Rule));
            // A diameter of 2 in an imperial project is taken as inches, giving 2 × 25.4 = 50.8
            // mm.
            Assert.Equal(50.8, (double)bh1.FindPropertyByType(SamplePointProperty.PipeDiameter).Value, 4);
            Assert.Equal(true, bh1.FindPropertyByType(SamplePointProperty.ReadSystemPressure).Value);
            Assert.Equal(7, bh1.FindPropertyByType(SamplePointProperty.FlowDeviceType).Value);
            if (!archive)   // metric project: diameters are millimetres already
                Assert.Equal(2.0, (double)points["P2"]["All"][0].FindPropertyByType(SamplePointProperty.PipeDiameter).Value, 4);
        }
    }
}
