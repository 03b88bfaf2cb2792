/*
 * Builds a small export tree in a temporary folder and has GAMV1DataConverter read it as a folder
 * or as a cabinet archive. Sites.xml lists one site with its comment and question files, and the
 * site's Boreholes.xml holds two groups. LoadData reads the tree; the single site is then
 * selected, and StartSiteImport returns the sites plus the sample points keyed by site name and
 * then group name. The checks cover site questions, borehole questions and alarms mapped to
 * channel ids. The shared messenger is reset before the converter is built.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.ViewModels;
using GalaSoft.MvvmLight.Messaging;
using Xunit;

namespace Import.Tests
{
    // The converters hear the view's file choice on the shared messenger: one at a time.
    [Collection("Messenger")]
    public class GAMV1ImportTests
    {
        static string WriteFolder()
        {
            var root = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(root, "SiteA"));
            Directory.CreateDirectory(Path.Combine(root, "Comments"));
            Directory.CreateDirectory(Path.Combine(root, "Questions"));
            // Sites.xml names the comment and question files, which are looked up under Comments
            // and Questions. The site's folder is named after its name attribute.
            File.WriteAllText(Path.Combine(root, "Sites.xml"),
                "<Sites><Site name=\"SiteA\"><IDFilter/><Description>d</Description><Comments>c1.xml</Comments><Questions>q1.xml</Questions></Site></Sites>");
            // BH1 has a numeric question, a SelectedComments question on comments 1 and 3, and two
            // alarms on ch 1 and ch 2. BH2 is empty, and the South group has no boreholes.
            File.WriteAllText(Path.Combine(root, "SiteA", "Boreholes.xml"),
                "<BoreholeGroups><Group gname=\"North\"><Borehole ID=\"BH1\"><OrificeDiameter>10</OrificeDiameter><ReadPressure>True</ReadPressure><ReadPressure2>False</ReadPressure2>" +
                "<Questions><Question><QuestionType>Numeric</QuestionType><QuestionText>Depth</QuestionText><AnswerFormat>##.#</AnswerFormat><UoM>m</UoM></Question>" +
                "<Question><QuestionType>SelectedComments</QuestionType><Comments>1,3</Comments></Question></Questions>" +
                "<PumpRunTime>30</PumpRunTime><InternalFlow>True</InternalFlow><DeviceType>1</DeviceType><FlowDevice>6</FlowDevice><PipeDiameter>50</PipeDiameter>" +
                "<Latitude>51.5</Latitude><Longitude>-0.1</Longitude>" +
                "<Alarms><Alarm ch=\"1\"><rule>GreaterThan</rule><type>Alarm</type><lower>0</lower><upper>5</upper></Alarm>" +
                "<Alarm ch=\"2\"><rule>InsideOf</rule><type>Target</type><lower>1</lower><upper>4</upper></Alarm></Alarms>" +
                "</Borehole><Borehole ID=\"BH2\"><Questions/><Alarms/></Borehole></Group><Group gname=\"South\"/></BoreholeGroups>");
            File.WriteAllText(Path.Combine(root, "Comments", "c1.xml"),
                "<Comments><Comment id=\"1\">Cracked</Comment><Comment id=\"2\">Capped</Comment><Comment id=\"3\">Flooded</Comment></Comments>");
            // The site-level question file uses c1.xml. OneComment with comment 2 becomes a single
            // choice of Capped, and the Alphanumeric question with no text gets the prompt
            // "Alphanumeric-1".
            File.WriteAllText(Path.Combine(root, "Questions", "q1.xml"),
                "<QuestionFile><CommentFile>c1.xml</CommentFile><Questions><Question><QuestionType>OneComment</QuestionType><QuestionText>Cond</QuestionText><Comments>2</Comments></Question>" +
                "<Question><QuestionType>Alphanumeric</QuestionType></Question></Questions></QuestionFile>");
            return root;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ReadsSitesGroupsAndSamplePointsFromFolderOrCabinet(bool cabinet)
        {
            var path = WriteFolder();
            if (cabinet)
            {
                // A .dve is a cabinet of the same tree; gcab (Debian) makes one here.
                var dve = Path.Combine(Directory.CreateTempSubdirectory().FullName, "export.dve");
                // The working directory is the tree's root, so the archive stores the four files
                // under the same relative paths the converter reads from a folder.
                var gcab = Process.Start(new ProcessStartInfo("gcab", $"-c -z \"{dve}\" Sites.xml SiteA/Boreholes.xml Comments/c1.xml Questions/q1.xml") { WorkingDirectory = path });
                gcab.WaitForExit();
                // A non-zero exit means no usable archive was made. Process.Start throws if the
                // tool cannot be started at all.
                Assert.Equal(0, gcab.ExitCode);
                path = dve;
            }
            // GAM1ChannelId links the file's ch numbers 1 and 2 to channel ids 101 and 102, which
            // the alarm checks expect.
            var channels = new ChannelCollection { new Channel { Id = 101, Name = "CH4", GAM1ChannelId = 1 }, new Channel { Id = 102, Name = "CO2", GAM1ChannelId = 2 } };
            // Drops handlers left by earlier tests before the new converter registers its own.
            Messenger.Reset();
            var converter = new GAMV1DataConverter(channels);
            converter.LoadData(path);
            // A null ImportMessages is taken to mean the load hit no problems.
            Assert.Null(converter.ImportMessages);
            converter.Import.SiteGroup.SiteList.Single().IsSelected = true;
            Assert.True(converter.ReadyToImport);

            var (sites, points) = converter.StartSiteImport();

            var site = Assert.Single(sites);
            Assert.Equal(new[] { "North", "South" }, site.Groups.Select(g => g.Name));
            Assert.Equal("Cond", site.Questions[0].Prompt);
            Assert.Equal(new[] { "Capped" }, Assert.IsType<SingleChoiceQuestion>(site.Questions[0]).OptionList);
            Assert.Equal("Alphanumeric-1", site.Questions[1].Prompt);
            Assert.Equal(5, converter.ProgressMax);

            // A group with no boreholes is still present, with an empty list.
            Assert.Empty(points["SiteA"]["South"]);
            var north = points["SiteA"]["North"];
            Assert.Equal(new[] { "BH1", "BH2" }, north.Select(p => p.Label));
            var bh1 = north[0];
            var questions = bh1.QuestionList;
            Assert.Equal("m", Assert.IsType<NumericQuestion>(questions[0]).UoM);
            // SelectedComments "1,3" resolves through c1.xml to Cracked and Flooded.
            Assert.Equal(new[] { "Cracked", "Flooded" }, Assert.IsType<MultipleChoiceQuestion>(questions[1]).OptionList);
            var alarms = bh1.ChannelAlarmList;
            // The ch 1 alarm maps to channel 101. GreaterThan becomes Above, with Value1 taken
            // from upper (5), not lower (0).
            Assert.Equal((101, AlarmTargetTypes.Alarm, TriggerRules.Above, 5f), (alarms[0].ChannelId, alarms[0].Type, alarms[0].Rule, (float)alarms[0].Value1));
            // InsideOf becomes Between for the Target on ch 2, which maps to channel 102.
            Assert.Equal((102, AlarmTargetTypes.Target, TriggerRules.Between), (alarms[1].ChannelId, alarms[1].Type, alarms[1].Rule));
        }
    }
}
