/*
 * Turns a delimited Xcalc DF3/E text file into SamplePoint objects for a given pair of sample
 * groups. ImportFileAsync first loads the optional reference comments file. It then reads the
 * import file line by line, splits each non-blank line with SplitString and passes the values to
 * CreateSamplePointFromParameters, which reads the fixed columns and calls DecodeQuestions for the
 * three question slots. A failing row adds one DF3RowError to a shared list and yields null; the
 * other rows are collected with their order. Choice questions resolve against ReferenceComments,
 * so it must be filled before any row is decoded. File-level exceptions are stored in the result
 * rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.Helpers;

namespace OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader
{
    /// <summary>
    /// The Xcalc DF3/E import functionality is made up of a few parts; Reading CSV data,
    /// creating Sample Point objects from that data and sending the samples to the core application.
    /// </summary>
    public class DF3Importer
    {
        /// <summary>
        /// Separator used by SplitString for every line of the import file; text inside double
        /// quotes is not split on it.
        /// </summary>
        public char Delimiter { get; set; } = ',';

        /// <summary>
        /// Path of the file to import; ImportFileAsync throws if it is still null.
        /// </summary>
        public string ImportDF3File { get; set; }

        /// <summary>
        /// When set, ImportFileAsync reads this file into ReferenceComments before any row is
        /// parsed, replacing whatever list was there.
        /// </summary>
        public string ReferenceCommentsFile { get; set; }

        /// <summary>
        /// One entry per line of the comments file; choice questions refer to entries by 1-based
        /// position, so entry n is line n+1 of the file.
        /// </summary>
        public IList<string> ReferenceComments { get; set; }

        /// <summary>
        /// FindFlowDeviceType scans this table top to bottom and returns the first entry whose
        /// Names holds the exact text. A name listed in two entries, such as "Orifice Plate" or
        /// "Anemometer", therefore always resolves to the earlier entry, whose system pressure flag
        /// is false. The flag becomes property 12 of the sample point.
        /// </summary>
        static readonly List<FlowDeviceNameMap> FlowDeviceLookupTable = new List<FlowDeviceNameMap>
        {
            new FlowDeviceNameMap(FlowDeviceTypes.None, new[] {"None", "None"}, false),
            new FlowDeviceNameMap(FlowDeviceTypes.Accuflo1V, new[] {"Accuflo 1V", "Accuflo-1V"}, false),
            new FlowDeviceNameMap(FlowDeviceTypes.Accuflo1p5V, new[] {"Accuflo 1.5V", "Accuflo-1.5V"}, false),
            new FlowDeviceNameMap(FlowDeviceTypes.Accuflo1p5H, new[] {"Accuflo 1.5H", "Accuflo-1.5H"}, false),
            new FlowDeviceNameMap(FlowDeviceTypes.Accuflo2V, new[] {"Accuflo 2V", "Accuflo-2V"}, false),
            new FlowDeviceNameMap(FlowDeviceTypes.Accuflo2H, new[] {"Accuflo 2H", "Accuflo-2H"}, false),
            new FlowDeviceNameMap(FlowDeviceTypes.Accuflo3V, new[] {"Accuflo 3V", "Accuflo-3V"}, false),
            new FlowDeviceNameMap(FlowDeviceTypes.Accuflo3H, new[] {"Accuflo 3H", "Accuflo-3H"}, false),
            new FlowDeviceNameMap(FlowDeviceTypes.OrificePlate, new[] {"OrificePlate", "Orifice Plate", "Orifice"}, false),
            new FlowDeviceNameMap(FlowDeviceTypes.PitotTube, new[] {"PitotTube", "Pitot Tube"}, false),
            new FlowDeviceNameMap(FlowDeviceTypes.UserInput, new[] {"UserInput", "User Input"}, false),
            new FlowDeviceNameMap(FlowDeviceTypes.OrificePlateWellSide, new[] {"OrificePlate (WellSide)"}, false),
            new FlowDeviceNameMap(FlowDeviceTypes.Anemometer, new[] {"Anemometer"}, false),
            new FlowDeviceNameMap(FlowDeviceTypes.BTFlowMeter, new[] {"BT Flowmeter"}, false),
            
            new FlowDeviceNameMap(FlowDeviceTypes.Accuflo1V, new[] {"Accuflo 1V (Include System Pressure)"}, true),
            new FlowDeviceNameMap(FlowDeviceTypes.Accuflo1p5V, new[] {"Accuflo-1.5V (Include System Pressure)"}, true),
            new FlowDeviceNameMap(FlowDeviceTypes.Accuflo1p5H, new[] {"Accuflo-1.5H (Include System Pressure)"}, true),
            new FlowDeviceNameMap(FlowDeviceTypes.Accuflo2V, new[] {"Accuflo-2V (Include System Pressure)"}, true),
            new FlowDeviceNameMap(FlowDeviceTypes.Accuflo2H, new[] {"Accuflo-2H (Include System Pressure)"}, true),
            new FlowDeviceNameMap(FlowDeviceTypes.Accuflo3V, new[] {"Accuflo-3V (Include System Pressure)"}, true),
            new FlowDeviceNameMap(FlowDeviceTypes.Accuflo3H, new[] {"Accuflo-3H (Include System Pressure)"}, true),
            new FlowDeviceNameMap(FlowDeviceTypes.OrificePlate, new[] {"OrificePlate (Include System Pressure)", "Orifice Plate", "Orifice"}, true),
            new FlowDeviceNameMap(FlowDeviceTypes.PitotTube, new[] {"Pitot Tube (Include System Pressure)"}, true),
            new FlowDeviceNameMap(FlowDeviceTypes.UserInput, new[] {"User Input (Include System Pressure)"}, true),
            new FlowDeviceNameMap(FlowDeviceTypes.OrificePlateWellSide, new[] {"OrificePlate (WellSide-Include System Pressure)"}, true),
            new FlowDeviceNameMap(FlowDeviceTypes.Anemometer, new[] {"Anemometer"}, true),
            new FlowDeviceNameMap(FlowDeviceTypes.BTFlowMeter, new[] {"BT Flowmeter (Include System Pressure)"}, true),
        };

        /// <summary>
        /// Position in this array becomes the device kind value, for example "Probe" gives 2. The
        /// trailing null ends the search loop; no match falls back to 0, "Other".
        /// </summary>
        public static string[] DeviceTypeNames = { "Other", "Well", "Probe", "Sample Port", "Horizontal Collector", "BIOGAS", "Calibration", null };

        /// <summary>
        /// Imports the sample points described by the DF3 file.
        /// </summary>
        /// <param name="topLevelGroupId">The top level sample group to import into.</param>
        /// <param name="secondLevelGroupId">The second level sample group to import into.</param>
        /// <param name="cancellationToken">A cancellation token to allow the import process to be stopped.</param>
        /// <returns>An import result that describes any errors and the number of sample points imported.</returns>
        public async Task<DF3ImportResult> ImportFileAsync(int topLevelGroupId, int secondLevelGroupId, CancellationToken cancellationToken)
        {
            // Checked outside the try block, so this exception reaches the caller instead of being
            // stored in the result.
            if (ImportDF3File == null)
            {
                throw new ArgumentException("A file to import must be specified (ImportDF3File property)");
            }

            // SamplePoints is created before anything can fail, so callers always get a non-null
            // list, even when Exception is set.
            var result = new DF3ImportResult
            {
                SamplePoints = new List<SamplePoint>(),
            };

            // Failures opening or reading either file end here. Rows parsed before the failure
            // stay in SamplePoints, but RecordsImportedSuccessfully stays 0 and RowErrors stays
            // null because the counting lines below are skipped.
            try
            {
                if (ReferenceCommentsFile != null)
                {
                    // Must run before the row loop because DecodeQuestions looks up choice options
                    // in ReferenceComments.
                    ReferenceComments = await LoadCommentsFileAsync(ReferenceCommentsFile);
                }

                var samplePoints = result.SamplePoints;
                var errors = new List<DF3RowError>();

                // 1-based counter of non-blank lines, shared by successful rows (their Order) and
                // failed rows (their error line number). Failed rows still advance it, so numbers
                // match positions among non-blank lines; blank lines do not count.
                var order = 1;
                using (var sr = new StreamReader(ImportDF3File))
                {
                    string line;
                    while ((line = await sr.ReadLineAsync()) != null)
                    {
                        // If cancellation was requested, bail
                        if (cancellationToken.IsCancellationRequested)
                        {
                            // Cancellation is polled once per line and ends the loop quietly. The
                            // counts below are still filled in for the rows read so far, and no
                            // exception is raised.
                            break;
                        }
                        
                        // Skip empty lines
                        if (string.IsNullOrWhiteSpace(line))
                        {
                            continue;
                        }

                        // Input colums are separated by commas
                        var values = SplitString(line, Delimiter);

                        // Create a sample point from the parameters
                        var sp = CreateSamplePointFromParameters(order, topLevelGroupId, secondLevelGroupId, values, ref errors);

                        // Success - yay
                        if (sp != null)
                        {
                            // CreateSamplePointFromParameters does not set Order, so it is
                            // assigned here from the same counter used for error line numbers.
                            sp.Order = order;
                            samplePoints.Add(sp);
                        }

                        // Increase the order for next time
                        order++;
                    }
                } 

                result.RecordsImportedSuccessfully = samplePoints.Count;
                // With no errors RowErrors is null rather than empty, and RecordsFailedToImport
                // then reports 0.
                result.RowErrors = errors.Count > 0 ? errors : null;

            }
            catch (Exception ioe)
            {
                result.Exception = ioe;
            }

            return result;
        }

        /// <summary>
        /// Splits one line on the delimiter and drops double quotes, keeping delimiters found
        /// between them. For example, A,"x,y",3 gives A, x,y and 3. A field is only added when a
        /// delimiter follows it or it is non-empty at the end, so "a,b," gives two values and
        /// "a,,b" gives three.
        /// </summary>
        private string[] SplitString(string data, char delimiter)
        {
            var splitData = new List<string>();
            var sb = new StringBuilder();

            for (var index = 0; index < data.Length; index++)
            {
                // Copies everything up to the next quote as-is. Afterwards index points just past
                // the closing quote, and that character falls through to the checks below.
                if (data[index] == '"')
                {
                    index++;
                    while (index < data.Length && data[index] != '"')
                    {
                        sb.Append(data[index++]);
                    }

                    index++;

                    // The line ended at or inside the quoted part; the collected text is still
                    // flushed after the loop.
                    if (index >= data.Length)
                    {
                        break;
                    }
                }

                if (data[index] == delimiter)
                {
                    splitData.Add(sb.ToString());
                    sb.Clear();
                    continue;
                }

                sb.Append(data[index]);
            }

            // An empty last field is not added, so a trailing delimiter or a trailing "" leaves
            // one value fewer.
            if (sb.Length > 0)
            {
                splitData.Add(sb.ToString());
            }

            return splitData.ToArray();
        }

        /// <summary>
        /// Every line is kept, blank ones included, so list positions stay aligned with the line
        /// numbers that choice questions refer to.
        /// </summary>
        private async Task<IList<string>> LoadCommentsFileAsync(string referenceCommentsFile)
        {
            var comments = new List<string>();

            using (var sr = new StreamReader(referenceCommentsFile))
            {
                string line;

                while ((line = await sr.ReadLineAsync()) != null)
                {
                    comments.Add(line);
                }
            }

            return comments;
        }

        /// <summary>
        /// Builds one sample point from the split values, or adds exactly one error and returns
        /// null. Columns: 0 label, 1 survey number, 2 comment, 3 flow device name, 4 and 5
        /// distances in inches, 6 to 11 three question type/text pairs, and an optional 13 device
        /// kind. Too few columns or unparsable numbers throw inside the try block and become a
        /// ParsingError carrying the label.
        /// </summary>
        private SamplePoint CreateSamplePointFromParameters(int lineNumber, int topLevelGroupId, int secondLevelGroupId, string[] values, ref List<DF3RowError> errors)
        {
            // Sanity check
            if (values == null || values.Length == 0)
            {
                // Reached when SplitString returns nothing, for example for a line holding only
                // "".
                errors.Add(new DF3RowError(lineNumber, DF3RowError.RowError_InvalidLabel));
                return null;
            }

            // Label is 16 characters max
            var label = values[0];
            // Length is checked before any other column is read; an empty label passes this check.
            if (label.Length > 16)
            {
                errors.Add(new DF3RowError(lineNumber, DF3RowError.RowError_InvalidLabel, label));
                return null;
            }

            SamplePoint sp = null;
            try
            {
                sp = new SamplePoint
                {
                    ParentTopLevelGroupId = topLevelGroupId,
                    ParentSecondLevelGroupId = secondLevelGroupId,
                    Label = label,
                };

                // Survey no
                sp.PropertyList.Add(new SamplePointPropertyValue { PropertyTypeId = 1, Value = int.Parse(values[1]) });
                // Comment
                sp.PropertyList.Add(new SamplePointPropertyValue { PropertyTypeId = 3, Value = values[2], PropertyDataTypeId = 3 });

                // -1 is stored when column 3 is blank. This differs from the text "None", which
                // maps to FlowDeviceTypes.None.
                int flowDeviceValue = -1;
                FlowDeviceNameMap flowDeviceNameMap = null;
                if (!string.IsNullOrWhiteSpace(values[3]))
                {
                    flowDeviceNameMap = FindFlowDeviceType(values[3]);

                    // Unknown flow device type!
                    if (flowDeviceNameMap == null)
                    {
                        // A non-blank device name that matches no table entry rejects the whole
                        // row.
                        errors.Add(new DF3RowError(lineNumber, DF3RowError.RowError_UnknownFlowDeviceType, label));
                        return null;
                    }

                    // Example: "Accuflo-2V (Include System Pressure)" maps to Accuflo2V with the
                    // pressure flag set, so property 12 below gets 1.
                    flowDeviceValue = (int)(flowDeviceNameMap?.FlowDeviceType ?? FlowDeviceTypes.None);   
                }

                // flow device type
                sp.PropertyList.Add(new SamplePointPropertyValue { PropertyTypeId = 4, Value = flowDeviceValue, PropertyDataTypeId = 7});
                // read system pressure
                sp.PropertyList.Add(new SamplePointPropertyValue { PropertyTypeId = 12, Value = (flowDeviceNameMap?.ReadSystemPressure ?? false) ? 1 : 0, PropertyDataTypeId = 2 });

                // top/left (inch -> mm)
                if (!string.IsNullOrWhiteSpace(values[5]))
                {
                    // Column 5 becomes property 7 in millimetres, for example "2" gives 50.8. The
                    // invariant culture makes '.' the decimal separator on any machine. A blank
                    // column leaves the property out entirely.
                    sp.PropertyList.Add(new SamplePointPropertyValue
                    {
                        PropertyTypeId = 7,
                        Value = Convert.ToDouble(values[5], CultureInfo.InvariantCulture) * 25.4,
                        PropertyDataTypeId = 1
                    });
                }

                // Column 4 becomes property 8, converted the same way.
                if (!string.IsNullOrWhiteSpace(values[4]))
                {
                    sp.PropertyList.Add(new SamplePointPropertyValue
                    {
                        PropertyTypeId = 8,
                        Value = Convert.ToDouble(values[4], CultureInfo.InvariantCulture) * 25.4,
                        PropertyDataTypeId = 1
                    });
                }

                // Decide what kind of thing we are
                var deviceType = 0; // Default is other
                // The device kind column is optional and is read only when the line has at least
                // 14 values.
                if (values.Length > 13)
				{
                    // Case-sensitive comparison, so "Probe" gives 2 but "probe" runs on to the
                    // null terminator.
                    for (; DeviceTypeNames[deviceType] != null; deviceType++)
					{
                        if (string.Compare(DeviceTypeNames[deviceType], values[13]) == 0)
                            break;
					}
                    // The loop stopped on the null terminator at position 7, meaning no name
                    // matched, so the value falls back to 0.
                    if (DeviceTypeNames[deviceType] == null) deviceType = 0;
				}

                sp.PropertyList.Add(new SamplePointPropertyValue { PropertyTypeId = 2, Value = deviceType });

                // Q&A
                var questions = DecodeQuestions(values, out var error);
                
                // Was there an error?
                if (error != null)
                {
                    // DecodeQuestions does not know the row and reports -1; the real line number
                    // is filled in here.
                    error.LineNumber = lineNumber;
                    errors.Add(error);
                    return null;
                }

                // Success!
                if (questions.Count > 0)
                {
                    // With no questions QuestionList is left as the SamplePoint created it.
                    sp.QuestionList = questions;
                }

                return sp;
            }
            catch (Exception)
            {
                errors.Add(new DF3RowError(lineNumber, DF3RowError.RowError_ParsingError, label));
                return null;
            }
        }

        /// <summary>
        /// Reads three type/text pairs at columns 6/7, 8/9 and 10/11. Type 0 skips the slot; 1 is
        /// alphanumeric; 2 is numeric written as Prompt(Format){UoM}; 3 and 4 are single and
        /// multiple choice listing 1-based comment numbers. An unknown type or comment number sets
        /// error and returns null. Otherwise error is null and the list holds only the non-skipped
        /// questions.
        /// </summary>
        private List<Question> DecodeQuestions(string[] values, out DF3RowError error)
        {
            var result = new List<Question>();
            Question q = null;

            var startIndex = 6;

            // startIndex moves two columns per slot, once after the type and once at the end, so
            // slot i reads its type at column 6 + 2i.
            for (var i = 0; i < 3; i++)
            {
                // Decode Entry
                var questionType = int.Parse(values[startIndex++]);
                
                q = null;
                
                switch (questionType)
                {
                    // Alphanumeric
                    case 1:
                        q = new AlphanumericQuestion
                        {
                            Prompt = values[startIndex],
                            
                        };
                        break;

                    // Numeric
                    case 2:
                        var q2 = new NumericQuestion();
                        try
                        {
                            // Example: "Depth(0.00){m}" gives Prompt "Depth", Format "0.00" and
                            // UoM "m". If a bracket is missing, Substring throws and the question
                            // keeps only the fields set before that point; "Depth(0.00)" keeps
                            // Prompt and Format.
                            var openBracket = values[startIndex].IndexOf('(');
                            q2.Prompt = values[startIndex].Substring(0, openBracket);
                            var closeBracket = values[startIndex].IndexOf(')');
                            q2.Format = values[startIndex].Substring(openBracket + 1, closeBracket - openBracket - 1);

                            openBracket = values[startIndex].IndexOf('{');
                            closeBracket = values[startIndex].IndexOf('}');

                            q2.UoM = values[startIndex].Substring(openBracket + 1, closeBracket - openBracket - 1);
                        }
                        catch (Exception)
                        {
                            // ignored - cant decode question
                        }
                        q = q2;
                        break;

                    // Single Select - Multiple Select - User answers from strings shown
                    case 3:
                    case 4:
                        {
                            // Both must be non-null, so a list assigned directly to
                            // ReferenceComments without ReferenceCommentsFile still fails here.
                            // The exception is turned into a ParsingError by
                            // CreateSamplePointFromParameters.
                            if (ReferenceComments == null || ReferenceCommentsFile == null)
                            {
                                throw new ArgumentException("ReferenceComments or ReferenceCommentsFile must be specified for id");
                            }

                            var q3 = questionType == 3 ? (ChoiceQuestion)new SingleChoiceQuestion() : new MultipleChoiceQuestion();

                            // Get the indexes required - these go from 1!
                            var answers = values[startIndex].Split(' ');

                            q3.OptionList = new List<string>(answers.Length);

                            foreach (var answer in answers)
                            {
                                if (!string.IsNullOrWhiteSpace(answer))
                                {
                                    // Convert answer to 0 based - xcalc uses 1 based list and lines directly after each other
                                    var answerIndex = int.Parse(answer) - 1;
                                    if (answerIndex < ReferenceComments.Count)
                                    {
                                        q3.OptionList.Add(ReferenceComments[answerIndex]);
                                    }
                                    else
                                    {
                                        // A number beyond the end of the comments file rejects the
                                        // row; the caller replaces the -1 line number.
                                        error = new DF3RowError(-1, DF3RowError.RowError_ReferenceToUnknownComment);
                                        return null;
                                    }
                                }
                            }

                            q = q3;
                        }
                        break;

                    default:
                        // Any type other than 0 to 4 rejects the whole row.
                        error = new DF3RowError(-1, DF3RowError.RowError_UnknownQuestionType);
                        return null;

                    // Skip the question
                    case 0:
                        // q stays null, so nothing is added, but the text column is still stepped
                        // over below.
                        break;
                }

                // Move on to the next entry
                startIndex++;

                if (q != null)
                {
                    result.Add(q);
                }
            }

            error = null;
            return result;
        }

        /// <summary>
        /// Returns the first table entry listing the exact, case-sensitive text, or null when none
        /// does.
        /// </summary>
        private FlowDeviceNameMap FindFlowDeviceType(string label)
        {
            foreach (var map in FlowDeviceLookupTable)
            {
                if (map.Names.Contains(label))
                {
                    return map;
                }
            }

            return null;
        }
    }
}
