/*
 * Replaces the configuration stored in a SQLite database file with the groups, sample points,
 * questions and alarms passed in as a TopLevelGroupList. The method opens a context on the file
 * and clears a fixed set of tables. It then walks each top-level group, its second-level groups
 * and each group's sample points, building rows and attaching most of them through navigation
 * collections. Questions are shared across the whole walk through a dictionary keyed by hash code,
 * so each key becomes one Question row with a sequential QuestionId. Progress is reported once per
 * sample point. All work runs in one database transaction, and any exception is reported through
 * progress and returns -1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using OBLAVIK.Instruments.Melletor.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using TopLevelGroup = OBLAVIK.Instruments.Melletor.Models.TopLevelGroup;
using SecondLevelGroup = OBLAVIK.Instruments.Melletor.Models.SecondLevelGroup;
using Question = OBLAVIK.Instruments.Melletor.Models.Question;
using ChoiceQuestion = OBLAVIK.Melletor.GasAnalyserManager.Data.ChoiceQuestion;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol
{
    public partial class MelletorProtocolInstrument : IInstrument
    {
        /// <summary>
        /// Returns the row count from the final SaveChanges, or -1 after an exception. currentStage
        /// and totalStageCount are passed unchanged into every progress report. progress is called
        /// without a null check, so callers must supply one.
        /// </summary>
        public async Task<int> TransferConfigurationToDatabaseFileAtAsync(string targetDatabasePath, TopLevelGroupList topLevelGroupList, CancellationToken token, IProgress<CommunicationProgress> progress, int currentStage, int totalStageCount)
        {
            // The connection string is "DataSource=" plus the given path. The transaction spans
            // every SaveChanges below, so the deletions and the per-sample-point saves only become
            // final at Commit. Disposing the transaction without Commit rolls them back.
            using (SoMDBContext context = new SoMDBContext(new DbContextOptionsBuilder<SoMDBContext>().UseSqlite("DataSource=" + targetDatabasePath).Options))
            using (var transaction = context.Database.BeginTransaction())
            {
                try
                {
                    // Each table is cleared the same way. Any() skips RemoveRange for an empty
                    // table, ToArray loads every row into memory, and RemoveRange only marks the
                    // rows. Nothing is deleted until the SaveChanges call that follows. Choice
                    // rows are removed ahead of their questions, and the answer detail tables
                    // ahead of Answers.
                    if (context.QuestionChoices.Any())
                    {
                        context.QuestionChoices.RemoveRange(context.QuestionChoices.ToArray());
                    }

                    if (context.Question.Any())
                    {
                        context.Question.RemoveRange(context.Question.ToArray());
                    }

                    if (context.SamplePoints.Any())
                    {
                        context.SamplePoints.RemoveRange(context.SamplePoints.ToArray());
                    }

                    if (context.SpquestionUsage.Any())
                    {
                        context.SpquestionUsage.RemoveRange(context.SpquestionUsage.ToArray());
                    }

                    if (context.SiteQuestionUsage.Any())
                    {
                        context.SiteQuestionUsage.RemoveRange(context.SiteQuestionUsage.ToArray());
                    }

                    if (context.AnswersString.Any())
                    {
                        context.AnswersString.RemoveRange(context.AnswersString.ToArray());
                    }

                    if (context.AnswersNumeric.Any())
                    {
                        context.AnswersNumeric.RemoveRange(context.AnswersNumeric.ToArray());
                    }

                    if (context.AnswersChoices.Any())
                    {
                        context.AnswersChoices.RemoveRange(context.AnswersChoices.ToArray());
                    }

                    if (context.Answers.Any())
                    {
                        context.Answers.RemoveRange(context.Answers.ToArray());
                    }

                    if (context.ReadingDetails.Any())
                    {
                        context.ReadingDetails.RemoveRange(context.ReadingDetails.ToArray());
                    }

                    if (context.ReadingModules.Any())
                    {
                        context.ReadingModules.RemoveRange(context.ReadingModules.ToArray());
                    }

                    if (context.ReadingMaster.Any())
                    {
                        context.ReadingMaster.RemoveRange(context.ReadingMaster.ToArray());
                    }

                    if (context.RouteItems.Any())
                    {
                        context.RouteItems.RemoveRange(context.RouteItems.ToArray());
                    }

                    if (context.Routes.Any())
                    {
                        context.Routes.RemoveRange(context.Routes.ToArray());
                    }

                    if (context.TopLevelGroup.Any())
                    {
                        context.TopLevelGroup.RemoveRange(context.TopLevelGroup.ToArray());
                    }

                    if (context.SecondLevelGroup.Any())
                    {
                        context.SecondLevelGroup.RemoveRange(context.SecondLevelGroup.ToArray());
                    }

                    if (context.SamplePointsUsage.Any())
                    {
                        context.SamplePointsUsage.RemoveRange(context.SamplePointsUsage.ToArray());
                    }

                    if (context.SpecificAlarm.Any())
                    {
                        context.SpecificAlarm.RemoveRange(context.SpecificAlarm.ToArray());
                    }

                    // Sends all the queued deletes inside the transaction before any new row is
                    // added. This way the new rows, whose QuestionId values restart at 1, go into
                    // emptied tables.
                    context.SaveChanges();

                    // Maps a question's hash code to that question and the Question row built for
                    // it. The top-level loop and the sample-point loop share it, so a question met
                    // in several places yields one row referenced by several usage rows.
                    var melletorQuestions = new Dictionary<int, MelletorQuestion>();
                    // QuestionId values are handed out in order of first appearance across both
                    // loops. The first new question gets 1, the next 2, and so on.
                    long nextQuestionID = 1;

                    // Sample points are counted up front so each progress report can carry a
                    // total. For example, second-level groups holding 3 and 2 sample points give
                    // 5, and the reports run from 1 of 5 to 5 of 5.
                    int totalSamplePoints = 0;

                    foreach (var topLevelGroup in topLevelGroupList)
                    {
                        foreach (var secondLevelGroup in topLevelGroup.Groups)
                        {
                            totalSamplePoints += secondLevelGroup.SamplePoints.Count;
                        }
                    }

                    int currentSamplePoint = 0;

                    foreach (var topLevelGroup in topLevelGroupList)
                    {
                        // Cancellation is checked only between top-level groups. After the break,
                        // the rows already built are still saved by the final SaveChanges and
                        // committed if that save changes anything.
                        if (token.IsCancellationRequested)
                        {
                            break;
                        }

                        // The top-level group row takes its Tlgid from the source group's Id.
                        var topLevelGroupModel = new TopLevelGroup();
                        topLevelGroupModel.Tlgid = topLevelGroup.Id;
                        topLevelGroupModel.Name = topLevelGroup.Name;

                        // A null Questions list skips question handling, but the group row is
                        // still added below.
                        if (topLevelGroup.Questions != null)
                        {
                            foreach (var question in topLevelGroup.Questions)
                            {
                                // A question with a null or empty prompt produces neither a
                                // Question row nor a usage row.
                                if (string.IsNullOrEmpty(question.Prompt))
                                {
                                    continue;
                                }

                                Question questionRow = null;

                                // Only the first question with a given hash code builds a row.
                                // Later questions with the same hash code take the stored row from
                                // the dictionary.
                                if (!melletorQuestions.ContainsKey(question.GetHashCode()))
                                {
                                    questionRow = new Question { Prompt = question.Prompt, Type = (long)question.QuestionType };
                                    switch (question)
                                    {
                                        // Numeric questions copy Format and UoM. Min and Max are
                                        // written only when they have a value, so an unset limit
                                        // leaves the row's own default.
                                        case OBLAVIK.Melletor.GasAnalyserManager.Data.NumericQuestion numericQuestion:
                                            questionRow.Format = numericQuestion.Format;
                                            questionRow.UoM = numericQuestion.UoM;

                                            if (numericQuestion.Min.HasValue)
                                            {
                                                questionRow.Min = (double)numericQuestion.Min;
                                            }

                                            if (numericQuestion.Max.HasValue)
                                            {
                                                questionRow.Max = (double)numericQuestion.Max;
                                            }
                                            break;
                                        // Choice rows are built only when the question type is
                                        // MultipleChoice or SingleChoice, and a null OptionList
                                        // gives no choices. Any other question keeps just its
                                        // prompt and type.
                                        case ChoiceQuestion _ when question.QuestionType == OBLAVIK.Melletor.GasAnalyserManager.Data.QuestionTypes.MultipleChoice || question.QuestionType == OBLAVIK.Melletor.GasAnalyserManager.Data.QuestionTypes.SingleChoice:
                                            foreach (var option in (question as OBLAVIK.Melletor.GasAnalyserManager.Data.ChoiceQuestion).OptionList ?? Enumerable.Empty<string>())
                                            {
                                                var row = new QuestionChoices();
                                                row.Question = questionRow;
                                                row.Text = option;
                                                questionRow.QuestionChoices.Add(row);
                                            }
                                            break;
                                    }

                                    // The ID is assigned after the switch and only for new rows,
                                    // so a reused question keeps the number it got first.
                                    questionRow.QuestionId = nextQuestionID++;

                                    // Group-level questions are added to the context directly.
                                    context.Question.Add(questionRow);

                                    melletorQuestions[question.GetHashCode()] = new MelletorQuestion
                                    {
                                        Question = question,
                                        QuestionRow = questionRow,
                                    };
                                }
                                else
                                {
                                    questionRow = melletorQuestions[question.GetHashCode()].QuestionRow;
                                }

                                // Each appearance adds its own SiteQuestionUsage through the
                                // group's collection, even when the Question row is reused.
                                topLevelGroupModel.SiteQuestionUsage.Add(new SiteQuestionUsage
                                {
                                    Question = questionRow,
                                });
                            }
                        }

                        context.TopLevelGroup.Add(topLevelGroupModel);

                        foreach (var secondLevelGroup in topLevelGroup.Groups)
                        {
                            var secondLevelGroupModel = new SecondLevelGroup();
                            secondLevelGroupModel.Slgid = secondLevelGroup.Id;
                            // ParentId links the second-level group to the top-level group's Id.
                            secondLevelGroupModel.ParentId = topLevelGroup.Id;
                            secondLevelGroupModel.Name = secondLevelGroup.Name;

                            context.SecondLevelGroup.Add(secondLevelGroupModel);

                            foreach (var samplePoint in secondLevelGroup.SamplePoints)
                            {
                                currentSamplePoint++;
                                // Progress is reported before the sample point row is built, so
                                // the count reflects sample points started, not finished.
                                progress.Report(new CommunicationProgress(ProgressStates.Transferring, currentStage, totalStageCount, currentSamplePoint, totalSamplePoints));

                                var samplePointRow = new Instruments.Melletor.Models.SamplePoints();
                                samplePointRow.SamplePointId = samplePoint.Id;
                                samplePointRow.ParentTlgid = topLevelGroup.Id;
                                samplePointRow.ParentSlgid = secondLevelGroup.Id;

                                // Only a non-null DateTime matches this case. A null value leaves
                                // both date columns unset.
                                switch (samplePoint.TimeModifiedUTC)
                                {
                                    case DateTime dt:
                                        // The seconds since epoch1970Time are truncated toward
                                        // zero by the cast, then split into two 32-bit halves. For
                                        // 5,000,000,000 seconds, the low half is 705,032,704 and
                                        // the high half is 1.
                                        var time = (long)(dt - epoch1970Time).TotalSeconds;
                                        samplePointRow.DateModifiedUtcLow32 = time & 0xffffffff;
                                        samplePointRow.DateModifiedUtcHigh32 = time >> 32;
                                        break;
                                }

                                samplePointRow.Label = samplePoint.Label;

                                // Properties are written by reflection. PropertyTypeIdToColumnName
                                // gives the name of a property on the SamplePoints row. An ID with
                                // no entry, or a name with no matching property, is skipped.
                                foreach (var propertyValue in samplePoint.PropertyList)
                                {
                                    Type modelType = samplePointRow.GetType();
                                    if (PropertyTypeIdToColumnName.ContainsKey(propertyValue.PropertyTypeId))
                                    {
                                        PropertyInfo modelProperty = modelType.GetProperty(PropertyTypeIdToColumnName[propertyValue.PropertyTypeId]);
                                        if (modelProperty != null)
                                        {
                                            // The value comes from FindPropertyByType for the same
                                            // type ID rather than from propertyValue itself, and
                                            // nothing is written when it returns null.
                                            SamplePointPropertyValue samplePointProperty = samplePoint.FindPropertyByType(propertyValue.PropertyTypeId);

                                            if (samplePointProperty != null)
                                            {
                                                object convertedValue = samplePointProperty.Value;
                                                Type convertedValueType = typeof(Nullable<long>);

                                                // The data type ID picks the conversion. ID 2 casts
                                                // the value to bool, turns it into 1 or 0 and wraps
                                                // that. IDs 7, 4 and 0 pass the raw value to the
                                                // Nullable<long> constructor. IDs 1 and 3, and any
                                                // ID not listed, keep the value as it is.
                                                switch (propertyValue.PropertyDataTypeId)
                                                {
                                                    case 2:
                                                        // Bool from Double (0,1)
                                                        convertedValue = (bool)convertedValue ? 1 : 0;
                                                        convertedValue = Activator.CreateInstance(convertedValueType, convertedValue);
                                                        break;
                                                    case 7:
                                                    case 4:
                                                    case 0:
                                                        // Int from Double
                                                        convertedValue = Activator.CreateInstance(convertedValueType, convertedValue);
                                                        break;
                                                    case 1:
                                                        // Int from Int (Enum)
                                                        break;
                                                    case 3:
                                                        // String from String
                                                        break;
                                                }

                                                // If the converted value does not fit the property's
                                                // type, reflection throws, and the catch block below
                                                // turns that into a -1 result.
                                                modelProperty.SetValue(samplePointRow, convertedValue);
                                            }
                                        }
                                    }
                                }

                                // Read in custom questions set up on the instrument
                                if (samplePoint.QuestionList != null)
                                {
                                    // The order counter restarts at 0 for each sample point and
                                    // advances only for kept questions. The usage rows therefore
                                    // get 0, 1, 2 without gaps.
                                    long order = 0;

                                    foreach (var question in samplePoint.QuestionList)
                                    {
                                        if (string.IsNullOrEmpty(question.Prompt))
                                        {
                                            continue;
                                        }

                                        Question questionRow = null;

                                        // This uses the same dictionary as the group-level loop,
                                        // so a question already seen at group level reuses that
                                        // group's row here.
                                        if (!melletorQuestions.ContainsKey(question.GetHashCode()))
                                        {
                                            questionRow = new Question() { Prompt = question.Prompt, Type = (long)question.QuestionType };

                                            switch (question)
                                            {
                                                case OBLAVIK.Melletor.GasAnalyserManager.Data.NumericQuestion numericQuestion:
                                                    questionRow.Format = numericQuestion.Format;
                                                    questionRow.UoM = numericQuestion.UoM;

                                                    if (numericQuestion.Min.HasValue)
                                                    {
                                                        questionRow.Min = (double)numericQuestion.Min;
                                                    }

                                                    if (numericQuestion.Max.HasValue)
                                                    {
                                                        questionRow.Max = (double)numericQuestion.Max;
                                                    }
                                                    break;
                                                case ChoiceQuestion _ when question.QuestionType == OBLAVIK.Melletor.GasAnalyserManager.Data.QuestionTypes.MultipleChoice || question.QuestionType == OBLAVIK.Melletor.GasAnalyserManager.Data.QuestionTypes.SingleChoice:
                                                    var choiceQuestion = question as OBLAVIK.Melletor.GasAnalyserManager.Data.ChoiceQuestion;
                                                    // A null OptionList leaves the choice question with
                                                    // no choice rows.
                                                    if (choiceQuestion.OptionList != null)
                                                    {
                                                        foreach (var option in choiceQuestion.OptionList)
                                                        {
                                                            var row = new QuestionChoices();
                                                            row.Question = questionRow;
                                                            row.Text = option;
                                                            questionRow.QuestionChoices.Add(row);
                                                        }
                                                    }
                                                    break;
                                            }

                                            // A new row built here is not added to
                                            // context.Question. It reaches the context through the
                                            // SpquestionUsage attached to the sample point row,
                                            // which is tracked once that row joins a tracked
                                            // group.
                                            questionRow.QuestionId = nextQuestionID++;

                                            melletorQuestions[question.GetHashCode()] = new MelletorQuestion
                                            {
                                                Question = question,
                                                QuestionRow = questionRow,
                                            };
                                        }
                                        else
                                        {
                                            questionRow = melletorQuestions[question.GetHashCode()].QuestionRow;
                                        }

                                        // Usage rows carry the question and its position in this
                                        // sample point's list. A repeated question gets one usage
                                        // row per appearance.
                                        samplePointRow.SpquestionUsage.Add(new SpquestionUsage
                                        {
                                            Question = questionRow,
                                            Order = order,
                                        });

                                        order++;
                                    }
                                }

                                // CheckIsPro is awaited once for each sample point, with the same
                                // token. Alarms are written only when it returns true and the
                                // alarm list is not null.
                                var isPro = await CheckIsPro(token);
                                // Read in alarms
                                if (samplePoint.ChannelAlarmList != null && isPro)
                                {
                                    foreach (var alarm in samplePoint.ChannelAlarmList)
                                    {
                                        // Each alarm becomes one SpecificAlarm row keyed by
                                        // channel and sample point. A missing Value2 is stored as
                                        // 0.
                                        var alarmRow = new SpecificAlarm
                                        {
                                            ChannelId = alarm.ChannelId,
                                            SamplePointId = samplePoint.Id,
                                            AlarmTargetTypes = (long)alarm.Type,
                                            TriggerRules = (long)alarm.Rule,
                                            Value1 = alarm.Value1,
                                            Value2 = alarm.Value2.HasValue ? alarm.Value2 : 0,
                                        };
                                        context.SpecificAlarm.Add(alarmRow);
                                    }
                                }
                                
                                // The sample point row reaches the context through the
                                // second-level group's collection, not through a direct Add.
                                secondLevelGroupModel.SamplePoints.Add(samplePointRow);

                                // Saving once per sample point fills samplePointRow.Id from the
                                // store before the usage row below copies it. Each save stays
                                // inside the transaction. The usage row itself is written by the
                                // next save.
                                context.SaveChanges();

                                // The usage row starts as unmeasured.
                                context.SamplePointsUsage.Add(new SamplePointsUsage
                                {
                                    Id = samplePointRow.Id,
                                    IsMeasured = 0,
                                });
                            }
                        }
                    }

                    // Save the transaction.
                    int changeCount = context.SaveChanges();

                    // changeCount counts only this last save: the final usage row and anything
                    // queued since the previous save. When it is 0, Commit is skipped, disposal
                    // rolls back every earlier save in the transaction, and 0 is returned.
                    if (changeCount > 0)
                    {
                        transaction.Commit();
                    }

                    return changeCount;
                }
                catch (Exception ex)
                {
                    // Any exception from the database, the reflection steps or CheckIsPro lands
                    // here. The transaction is left uncommitted, so disposal rolls it back.
                    // progress then gets a CompletedWithErrors report at 100 percent carrying
                    // ex.ToString().
                    progress.Report(new CommunicationProgress(ProgressStates.CompletedWithErrors, 2, 0)
                    {
                        Percentage = 100,
                        Message = ex.ToString(),
                    });

                    return -1;
                }
            }
        }
    }
}
