/*
 * Tests DF3Importer on CSV text written to a temporary folder. Each row becomes a sample point
 * with a label, an order, a comment, a flow device, dimensions in inches stored as millimetres,
 * and up to three questions. An optional comments file supplies the choice options, counted from
 * 1. A row with an unknown question type or flow device is reported by line number and error code,
 * and the other rows still import.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader;
using OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.Helpers;
using Xunit;

namespace Import.Tests
{
    public class DF3ImportTests
    {
        static DF3Importer Importer(string rows, string comments = null)
        {
            // Each call makes a new folder, so the two tests never share files.
            var dir = Directory.CreateTempSubdirectory().FullName;
            var importer = new DF3Importer { ImportDF3File = Path.Combine(dir, "points.csv") };
            File.WriteAllText(importer.ImportDF3File, rows);
            if (comments != null)
            {
                importer.ReferenceCommentsFile = Path.Combine(dir, "comments.txt");
                File.WriteAllText(importer.ReferenceCommentsFile, comments);
            }
            return importer;
        }

        [Fact]
        public void ReadsPointsQuestionsAndFlowDevicesUnderAnyCulture()
        {
            // WELL-02 has question types 1, 2 and 3: free text, "Depth(##.#){m}" split into
            // prompt, format and unit, and options "1 3". BH3 has type 4 with options "2 4". The
            // quoted comment stays one field despite its comma. Kind "Well" maps to 1, and the
            // unrecognised "Manhole" maps to 0.
            var importer = Importer(
                "P001,1,Near gate,None,1.5,2,0,,0,,0\n" +
                "WELL-02,2,\"Comment, with comma\",Accuflo 1.5V,,,1,Free text prompt,2,Depth(##.#){m},3,1 3,,Well\n" +
                "BH3,3,x,Orifice Plate,0.5,4,4,2 4,0,,0,,,Manhole\n",
                "Cracked\nFlooded\nCapped\nDamaged\n");
            var culture = CultureInfo.CurrentCulture;
            // German culture uses a comma as the decimal mark, so this shows that values such as
            // 1.5 and 0.5 are still read correctly.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            DF3ImportResult result;
            // Blocking inside try means the culture is restored even if the import throws.
            try { result = importer.ImportFileAsync(5, 6, CancellationToken.None).Result; }
            finally { CultureInfo.CurrentCulture = culture; }

            Assert.Null(result.Exception);
            Assert.Equal(0, result.RecordsFailedToImport);
            Assert.Equal(new[] { "P001", "WELL-02", "BH3" }, result.SamplePoints.Select(p => p.Label));
            var p1 = result.SamplePoints[0];
            // The second argument, 6, becomes every point's ParentSecondLevelGroupId.
            Assert.Equal(6, p1.ParentSecondLevelGroupId);
            // 1.5 in × 25.4 gives 38.1 mm, and the 2 in pipe below gives 50.8 mm.
            Assert.Equal(38.1, (double)p1.FindPropertyByType(8).Value, 6);   // orifice 1.5 in
            Assert.Equal(50.8, (double)p1.FindPropertyByType(7).Value, 6);   // pipe 2 in
            Assert.Empty(p1.QuestionList);

            var well = result.SamplePoints[1];
            Assert.Equal("Comment, with comma", well.FindPropertyByType(3).Value);
            Assert.Equal((int)FlowDeviceTypes.Accuflo1p5V, well.FindPropertyByType(4).Value);
            Assert.Equal(1, well.FindPropertyByType(2).Value);               // Well
            var questions = well.QuestionList;
            Assert.Equal("Free text prompt", Assert.IsType<AlphanumericQuestion>(questions[0]).Prompt);
            var numeric = Assert.IsType<NumericQuestion>(questions[1]);
            Assert.Equal(("Depth", "##.#", "m"), (numeric.Prompt, numeric.Format, numeric.UoM));
            // Options "1 3" pick the first and third comment lines, Cracked and Capped. BH3's "2
            // 4" picks Flooded and Damaged.
            Assert.Equal(new[] { "Cracked", "Capped" }, Assert.IsType<SingleChoiceQuestion>(questions[2]).OptionList);

            var bh3 = result.SamplePoints[2];
            Assert.Equal(new[] { "Flooded", "Damaged" }, Assert.IsType<MultipleChoiceQuestion>(bh3.QuestionList.Single()).OptionList);
            Assert.Equal(0, bh3.FindPropertyByType(2).Value);                // unknown kind is "Other"
        }

        [Fact]
        public void BadRowIsReportedAndGoodRowsImport()
        {
            // P002 has question type 9 and P003 has the flow device Venturi, so both are rejected.
            // Pitot Tube is accepted.
            var result = Importer(
                "P001,1,a,None,,,0,,0,,0\n" +
                "P002,2,b,None,,,9,what,0,,0\n" +
                "P003,3,c,Venturi,,,0,,0,,0\n" +
                "P004,4,d,Pitot Tube,,,0,,0,,0\n").ImportFileAsync(1, 1, CancellationToken.None).Result;

            // The kept points keep their own order values, 1 and 4, instead of being renumbered.
            // The line numbers in the errors count rows from 1.
            Assert.Equal(new[] { "P001", "P004" }, result.SamplePoints.Select(p => p.Label));
            Assert.Equal(new[] { 1, 4 }, result.SamplePoints.Select(p => p.Order));
            Assert.Equal(new[] { (2, DF3RowError.RowError_UnknownQuestionType), (3, DF3RowError.RowError_UnknownFlowDeviceType) },
                result.RowErrors.Select(e => (e.LineNumber, e.RowErrorCode)));
        }
    }
}
