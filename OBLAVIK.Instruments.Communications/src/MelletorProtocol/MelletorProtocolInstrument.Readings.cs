/*
 * Pulls stored readings off the instrument with SQL queries and turns the rows into Reading
 * objects that carry channel values, a technician and questionnaire answers. Each reading is then
 * marked as downloaded, and rows flagged as deleted are removed. Question answers are built first
 * into AnswerSet objects keyed by id, so each reading can attach the sets its row points to.
 * Channel properties are created when first met, in a list that the returned ReadingSet shares.
 * Module listing and the GPS check go through the command object instead of SQL.
 */
using System.Linq;
using Newtonsoft.Json;
using System.Threading.Tasks;
using OBLAVIK.Instruments.Communications.MelletorProtocol.Data;
using System.Collections.Generic;
using OBLAVIK.Instruments.Communications.Data;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System;
using OBLAVIK.Instruments.Communications.MelletorProtocol;
using System.Threading;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol
{
    public partial class MelletorProtocolInstrument: IInstrument
    {
        /// <summary>
        /// Returns an empty ReadingSet if cancellation is seen before the per-reading loop, and the
        /// readings gathered so far if it is seen inside the loop. In the second case the
        /// ismeasured reset and the completion report are skipped.
        /// </summary>
        public async Task<ReadingSet> GetReadingsAsync(IProgress<CommunicationProgress> progress, CancellationToken cancellationToken, bool resetMeasured)
        {
            if (progress != null)
                progress.Report(new CommunicationProgress(ProgressStates.Initialising, 1, 1, 0, int.MaxValue));

            // Kept apart from readingSet so that cancellation before any reading is built returns
            // this fresh set rather than the one being filled.
            var enptyReadingsSet = new ReadingSet();
            // prepResult.ReadingCount only sizes the first Transferring report; the per-reading
            // reports use the row count of readingTable instead.
            var prepResult = await melletorCommands.PrepareForReadingDownloadAsync();

            // Only readings whose isdownloaded is not 1 are fetched, which is why the loop sets
            // that flag after each reading.
            var readingTable = await ExecuteCommandSQLQueryMelletor("select rm.* from readingmaster rm where rm.isdownloaded<>1");
            // Row values are read by position, counting from 1 in select order: here [1] is ID,
            // [2] SamplePointID, [3] label, [4] ParentTLGId and so on up to [15] RequireH2S.
            var sampleTable = await ExecuteCommandSQLQueryMelletor("select sp.ID,sp.SamplePointID,sp.label,sp.ParentTLGId,ParentSLGId,\r\nDescription,FlowDeviceTypeID,SamplePointTypeID,\r\nPumpRuntime,Latitude,Longitude,PipeDiameter,OrificeDiameter,RequireSystemPressure,RequireH2S from samplepoints sp");
            var questionsList = new List<AnsweredQuestion>();

            // get answers
            var answersTable = await ExecuteCommandSQLQueryMelletor("SELECT * FROM Answers");
            // get answer choices
            var answerChoicesTable = await ExecuteCommandSQLQueryMelletor("SELECT * FROM AnswersChoices");
            // get answer numeric
            var numericTable= await ExecuteCommandSQLQueryMelletor("SELECT * FROM AnswersNumeric");

            // get answer strings
            var stringsTable = await ExecuteCommandSQLQueryMelletor("SELECT * FROM AnswersString");

            // get questions
            var questionsTable = await ExecuteCommandSQLQueryMelletor("SELECT * FROM Question");

            // get choices
            var choicesTable = await ExecuteCommandSQLQueryMelletor("SELECT * FROM QuestionChoices");
            // One AnswerSet per Answers row, with its Id from column 1. The three loops below fill
            // its Answers by finding the set whose Id equals their column 2.
            var answerList = new List<AnswerSet>();
            foreach (var answerRow in answersTable.Rows)
            {
                var answerAS = new AnswerSet {Id = (uint) answerRow[1]};
                answerList.Add(answerAS);
            }
            // Question ids come from column 1 and prompts from column 3. The answer loops below
            // match questions by id and then compare Answer.Question by reference, so each
            // question must map to exactly one object.
            foreach (var questionRow in questionsTable.Rows)
            {
                var newQ = new AnsweredQuestion {ID = (uint) (int) questionRow[1], Prompt = questionRow[3] as string};
                questionsList.Add(newQ);
                
            }

            // A choice row names its answer set (column 2), its question (column 3) and its
            // QuestionChoices entry (column 4). Two ticked choices for one question in one set
            // give a single Answer with two texts, and the AnswerId comes from the first row seen.
            foreach (var choice in answerChoicesTable.Rows)
            {
                var choiceAnswerSet = answerList.Find(a => (int) a.Id == (int) choice[2]);
                var choiceText = choicesTable.Rows
                    .FirstOrDefault(qc => (int) (uint) qc[1] == (int) choice[4])[3] as string;
                var question = questionsList
                    .FirstOrDefault(q => (int) q.ID == (int) choice[3]);
                var answer = choiceAnswerSet.Answers.Find(a => a.Question==question);
                
                if (answer == null)
                {
                    answer = new Answer() {AnswerId = (uint) choice[1], Question = question};

                    choiceAnswerSet.Answers.Add(answer);
                }
                answer.Text.Add(choiceText);
                    

            }

            // A null numeric value becomes an empty string, so Text still gets one entry per row.
            foreach (var number in numericTable.Rows)
            {
                var numericAnswerSet = answerList.Find(a => (int) a.Id==(int) number[2]);
                var question = questionsList
                    .FirstOrDefault(q => (int)q.ID==(int)number[3]);
                var numericAnswer = numericAnswerSet.Answers.Find(a => a.Question == question);
                if (numericAnswer == null)
                {
                    numericAnswer = new Answer {AnswerId = (uint) number[1], Question = question};
                    numericAnswerSet.Answers.Add(numericAnswer);
                }

                var txt = number[4]?.ToString() ?? string.Empty;
                numericAnswer.Text.Add(txt);
            }

            // Unlike the numeric loop, a null string value is added to Text as null.
            foreach (var alphaAnswer in stringsTable.Rows)
            {
                var stringAnswerSet = answerList.Find(a => (int) a.Id == (int) alphaAnswer[2]);
                var question = questionsList
                    .FirstOrDefault(q => (int)q.ID == (int)alphaAnswer[3]);
                var stringAnswer = stringAnswerSet.Answers.Find(a => a.Question == question);
                if (stringAnswer == null)
                {
                    stringAnswer = new Answer() {AnswerId = (uint) alphaAnswer[1], Question = question};
                    stringAnswerSet.Answers.Add(stringAnswer);
                }

                stringAnswer.Text.Add(alphaAnswer[4] as string);
            }
           
            // ReadingChannels rows give [1] ID, [2] ChnType, which selects the channel name, and
            // [3] ChnUoM, which is passed to the unit lookup.
            var channels = await ExecuteCommandSQLQueryMelletor("SELECT ID,ChnType,ChnUoM FROM ReadingChannels");
            if (cancellationToken.IsCancellationRequested)
                return enptyReadingsSet;
            if (progress != null)
                progress.Report(new CommunicationProgress(ProgressStates.Transferring, 0, (int)prepResult.ReadingCount, 0, int.MaxValue));

            // Detail rows are joined to every reading master row, not just the undownloaded ones,
            // and are filtered per reading inside the loop by column 2.
            var readingDataTable = await ExecuteCommandSQLQueryMelletor("select rd.* from readingdetails rd inner join readingmaster on readingmaster.id = rd.readingmasterid ");
            var techniciansTable = await ExecuteCommandSQLQueryMelletor("select TechnicianID,ShortName from technicians");
            await ExecuteCommandSQLQueryMelletor("select md.* from readingmodules md inner join readingmaster on readingmaster.id = md.readingmasterid");

            // Supplies site names. A sample point's ParentTLGId is matched against TLGID, and
            // groups marked deleted are left out.
            var topLevelGroupsTable = await ExecuteCommandSQLQueryMelletor("select TLGID, Name from TopLevelGroup where isdeleted<>1");
            var readingSet = new ReadingSet
            {
                Readings = new List<Reading>()
            };
            if (cancellationToken.IsCancellationRequested)
                return enptyReadingsSet;

            var session = new ReadingDownloadActivity
            {
                TimeDownloadedUTC = DateTime.UtcNow
            };

            // Shared by reference with readingSet.PropertyList, so channel properties added inside
            // the loop show up in the returned set, after TECH.ID.
            var readingProperties = new List<ReadingProperty>();
            var techProperty = new ReadingProperty
            {
                PropertyType = ReadingPropertyTypes.Text,
                Name = "TECH.ID"
            };
            readingProperties.Add(techProperty);
            readingSet.PropertyList = readingProperties;
            var index = 0;

            // Reading timestamps in column 2 are seconds since this date. For example, 86400
            // becomes midnight on 2 January 1970, and the DateTime has Unspecified kind.
            var since1970 = new DateTime(1970, 1, 1);
            // Holds ids of readings flagged as deleted. It is emptied after each reading, so it
            // holds at most one id at a time.
            var ToDelete = new List<long>();

            foreach (var readingDb in readingTable.Rows)
            {
                // The sample point's ID (column 1) is matched against column 5 of the reading
                // master row. With no match, every sample point field below falls back to -1, 0,
                // empty or false.
                var sampleDb = sampleTable.Rows
                    .FirstOrDefault(x => (long) (uint) x[1] == (int) readingDb[5]);
                // index is post-incremented, so the first report shows 0 done out of the row
                // count.
                if(progress!=null)
                    progress.Report(new CommunicationProgress(ProgressStates.Transferring, index++, readingTable.Rows.Count, 0, int.MaxValue));
                var siteLabel = "";
                if (sampleDb != null)
                {
                    var topLevelGroup = topLevelGroupsTable.Rows
                            .FirstOrDefault(tlg => (long)(uint)(int)tlg[1] == (int)sampleDb[4])
                        ;
                    // siteLabel stays empty when no group matches, for example when the group is
                    // marked deleted and so was filtered out of the query.
                    if (topLevelGroup != null && topLevelGroup.Count>=3)
                        siteLabel = topLevelGroup[2] as string;
                }

                // -1 marks a reading with no sample point row or with a null SamplePointID.
                var samplePointId = -1;
                if (sampleDb!=null && sampleDb[2]!=null)
                    samplePointId = (int) (uint) sampleDb[2];
                
                var reading = new Reading
                {
                    Id = (uint) readingDb[1],
                    TimeStamp = since1970.AddSeconds((uint) readingDb[2]),
                    SamplePointId = samplePointId,
                    SamplePointLabel = sampleDb != null ? sampleDb[3] as string : "",
                    SiteId = sampleDb != null ? (int) sampleDb[4] : -1,
                    SiteLabel = siteLabel,
                    Isdeleted = (byte)readingDb[11]==1,
                    ParentSLGId =  sampleDb !=null ? (int)sampleDb[5] :-1,
                    Description = sampleDb != null ? (string)   sampleDb[6] : String.Empty,
                    FlowDeviceTypeID = sampleDb == null ? 0 :(ushort)sampleDb[7],
                    SamplePointTypeID = sampleDb == null ? 0 : (ushort) sampleDb[8],
                    PumpRuntime = sampleDb == null ? 0 : (ushort) sampleDb[9],
                    Latitude = sampleDb != null && sampleDb[10]!=null ? (double)sampleDb[10] : 0,
                    Longitude = sampleDb != null && sampleDb[11] != null ? (double)sampleDb[11] : 0,
                    PipeDiameter = sampleDb != null && sampleDb[12] != null ? (double)sampleDb[12] : 0,
                    OrificeDiameter = sampleDb != null && sampleDb[13] != null ? (double)sampleDb[13] : 0,
                    RequireSystemPressure = sampleDb != null && (byte) sampleDb[14]==1,
                    RequireH2S = sampleDb != null && (byte) sampleDb[15]==1
                };

                // A reading flagged deleted (column 11 equal to 1) is still added to the returned
                // set; its rows are removed from the instrument further down.
                if (reading.Isdeleted)
                    ToDelete.Add((uint)readingDb[1]);
                
                
                // All readings from one call share this session object and its download time.
                reading.DownloadSession = session;

                var readingDataQuery = readingDataTable.Rows.Where(q => (int) q[2] == (int) (uint) readingDb[1]).ToList();
                
                reading.Values = new List<ReadingValue>();

                // This looks for the technician whose TechnicianID is the reading's (column 6). If none
                // is found, no TECH.ID value is added.
                var technician = techniciansTable.Rows.FirstOrDefault(t => (int) t[1] == (int) readingDb[6]);
                if (technician != null)
                {
                    var techId = technician[2] as string;
                    var techValue = new ReadingValue
                    {
                        Property = techProperty,
                        ReadingId = (uint) readingDb[1],
                        Value = techId
                    };
                    reading.Values.Add(techValue);
                }

                for (var i = 0; i<readingDataQuery.Count;i++)
                {
                    // Column 3 of the detail row holds the channel id.
                    var channelId = (ushort) readingDataQuery[i][3];//read the channel variaable 

                    // Properties are cached per channel id, so each channel gets one
                    // ReadingProperty across all readings. If the id is absent from
                    // ReadingChannels, p stays null, the value is still added without a property,
                    // and the lookup runs again for the next value on that channel.
                    ReadingProperty p = null;
                    p = readingProperties.Find(p2 => p2.ChannelId == channelId);
                    if (p == null)
                    {
                        var channel = channels.Rows.FirstOrDefault(ch => (uint) ch[1] == channelId);
                        if (channel != null)
                        {
                            // The unit column is unboxed as sbyte and reinterpreted as byte, so a
                            // stored -1 looks up unit id 255.
                            var uom = uoms.GetByDeviceId((byte) (sbyte) channel[3]);
                            p = new ReadingProperty
                            {
                                ChannelId = channelId,
                                PropertyType = ReadingPropertyTypes.Channel,
                                Name = MelletorInputChannel.ChannelNames[(ushort) (short) channel[2]],
                                UoMId = uom.Id,
                                UoMName = uom.Name
                            };
                            readingProperties.Add(p);
                        }
                    }

                    ReadingStatus stat = ReadingStatus.NoData;

                    // The status byte keeps its state in bits 1 to 3, so shift right once and mask
                    // with 7. For example, a raw 0x06 gives 3, which is OverRange, and a raw 0x01
                    // gives 0, which is Good. Results 5 to 7 match no branch and stay
                    // NoData.
                    var st = (byte)readingDataQuery[i][5];
                    st = (byte) (st >> 1);
                    st = (byte) (st & 7);
                    if (st == 0)
                        stat = ReadingStatus.Good;
                    else if (st == 1 || st == 2)
                        stat = ReadingStatus.UnderRange;
                    else if (st == 3 || st == 4)
                        stat = ReadingStatus.OverRange;
                        
                    // ReadingId is taken from detail column 1, not from the master id. The number
                    // comes from column 4, and the status from column 5 as decoded above.
                    var newValue = new ReadingValue
                        {
                            ReadingId = (uint)readingDataQuery[i][1],
                            Property = p,
                            DeviceChannelId = channelId,
                            ChannelId = channelId,
                            Value = new ChannelValue
                            {
                                Number = (double) readingDataQuery[i][4],
                                Status = stat
                            },
                            ValueType = ChannelReadingTypes.Filtered
                        };
                        
                    reading.Values.Add(newValue);
                    
                };
                // Columns 9 and 10 of the reading master hold up to two answer set ids, with null
                // treated as 0. List.FindAll returns an empty list, never null, so Answers is
                // always replaced with a new list. Only the first matching set for each id
                // contributes, and a reading whose two columns hold the same id gets those answers
                // twice.
                if (answerList != null)
                {
                    var l1 = answerList.FindAll(al => (int) al.Id == (int) (readingDb[9] ?? 0));
                    var l2 = answerList.FindAll(al => (int) al.Id == (int) (readingDb[10] ?? 0));
                    
                    if (l1 != null || l2 != null)
                        reading.Answers = new List<Answer>();

                    var a1 = l1?.Select(s => s.Answers).FirstOrDefault();
                    
                        if (a1 != null) reading.Answers.AddRange(a1);

                        var a2 = l2?.Select(s => s.Answers).FirstOrDefault();
                        if (a2 != null) reading.Answers.AddRange(a2);
                    
                   
                }

                readingSet.Readings.Add(reading);

                // Child rows in readingmodules and readingdetails are deleted before the
                // readingmaster row they refer to.
                foreach (var toDel in ToDelete)
                {
                    await ExecuteCommandSQL($"delete from readingmodules where readingmasterid = {toDel}");
                    await ExecuteCommandSQL($"delete from readingdetails where readingmasterid = {toDel}");
                    await ExecuteCommandSQL($"delete from readingmaster where id = {toDel}");
                }
                ToDelete.Clear();

                // Each reading is marked as downloaded as soon as it is processed. If cancellation
                // stops the loop later, the readings already marked are not fetched again, so the
                // call returns the readings gathered so far.
                await ExecuteCommandSQL($"Update readingmaster set isdownloaded = 1 where id = {reading.Id}");

                // Checked only after the reading has been marked downloaded, so a cancelled call
                // leaves no processed reading unmarked.
                if (cancellationToken.IsCancellationRequested)
                    return readingSet;
            }
            // Reached only when the loop ran to the end without cancellation.
            if (resetMeasured)
            {
                await ExecuteCommandSQL("Update samplepointsusage set ismeasured = 0");
            }

                

            if (progress != null)
                progress.Report(new CommunicationProgress(ProgressStates.CompletedOK, 0, 0, 0, int.MaxValue));
            return readingSet;
        }

        /// <summary>
        /// Modules with ModuleType 255 are left out. Channels are then attached as gas parameters
        /// to the module whose ModuleId matches theirs.
        /// </summary>
        public async Task<ModulesList> GetInstalledModulesAsync(CancellationToken cancellationToken)
        {
            var modules = await melletorCommands.GetModulesAsync();
            
            var list = new ModulesList();
            foreach (var melletorModule in modules)
            {
                if (melletorModule.ModuleType != 255)
                {
                    ModuleStatuses moduleStatus;
                    // Status 0 is Working. From 16 upwards it is RequiresAttention unless the
                    // value shifted right by five equals 3, and everything else is Faulty. For
                    // example, 5 gives Faulty, 16 gives RequiresAttention, 96 gives Faulty and 128
                    // gives RequiresAttention.
                    if (melletorModule.Status == 0)
                        moduleStatus = ModuleStatuses.Working;
                    else if (melletorModule.Status >= 16 && ((melletorModule.Status >> 5) != 3))
                        moduleStatus = ModuleStatuses.RequiresAttention;
                    else
                        moduleStatus = ModuleStatuses.Faulty;

                    var hardwareType = ModuleHardwareTypes.Unknown;
                    // The group is HardwareType shifted right by 13. For example, 0x2000 gives 1
                    // (Electrochemical) and 0x4005 gives 2 (Pressure), while any other group stays
                    // Unknown.
                    var hardwareGroup = melletorModule.HardwareType >> 13;
                    switch (hardwareGroup)
                    {
                        case 0:
                            hardwareType = ModuleHardwareTypes.Infrared;
                            break;
                        case 1:
                            hardwareType = ModuleHardwareTypes.Electrochemical;
                            break;
                        case 2:
                            hardwareType = ModuleHardwareTypes.Pressure;
                            break;
                    }

                    // A service date in 1970 is treated as not set and becomes null. A null date
                    // stays null, because its default value has year 1.
                    var module = new Module
                    {
                        ModuleId = melletorModule.Index,
                        ModuleType = melletorModule.ModuleType,
                        HardwareType = hardwareType,
                        CanUserSwap = true,
                        FirmwareVersion = melletorModule.FirmwareVersion,
                        NextServiceDueDate = melletorModule.NextManufacturingServiceDueDate.GetValueOrDefault().Year == 1970 ? new DateTime?() : melletorModule.NextManufacturingServiceDueDate,
                        Position = melletorModule.Position,
                        InternalAddress = melletorModule.Address,
                        SerialNumber = melletorModule.SerialNumber,
                        Status = moduleStatus,
                        TimeFitted = melletorModule.TimeFitted,
                        Parameters = new List<ModuleParameter>()
                    };
                    list.Add(module);
                }
            }

            //channel numbers... bizarre
            var channelNumbers = await melletorCommands.GetChannelsAsync(0, 0, false, CancellationToken.None);

            foreach (var channel in channelNumbers)
            {
                // Only channels with a ModuleId below 0xfd (253) are attached to modules.
                if (channel.ModuleId < 0xfd)
                {
                    var module = list.Find(m => m.ModuleId == channel.ModuleId);
                    if (!MelletorInputChannel.ChannelNames.TryGetValue(channel.ChannelType, out var channelName))
                    {
                        // we dont want to throw errors in release mode if a new type of channel comes along.., so
                        // we just create names on the fly...
                        channelName = $"Chn_{channel.ChannelType}";
                    }

                    // Modules show the unit's PrintSymbol, whereas readings use the unit's Name.
                    var uomName = uoms.GetByDeviceId(channel.UoMId).PrintSymbol;
                        
                    // Minimum and Maximum come from casting the channel to MelletorInputChannel.
                    module.Parameters.Add(new ModuleGasParameter
                    {
                        Index = channel.Index,
                        Name = channelName,
                        Minimum = ((MelletorInputChannel) channel).MinimumReading,
                        Maximum = ((MelletorInputChannel) channel).MaximumReading,
                        UoMName = uomName
                    });
                }
            }

            return list;
        }

        /// <summary>
        /// Reads the GPS-fitted identity setting and unboxes it as bool; the cancellation token is
        /// not used.
        /// </summary>
        public async Task<bool> GetGpsConfigurationAsync(CancellationToken cancellationToken)
        {
            var gpsActive = await melletorCommands.GetConfigurationParameterAsync(ConfigurationTypes.TYPE_CFG_IDENTITY, (byte) IdentitySettings.IDENTITY_GPSFITTED, (byte) 0);
            return (bool)gpsActive;

        }
    }
}
