/*
 * Derives calculated gas channels from three measured percentages, which must be set on the
 * instance before CalculateReadings is called. For each created channel named Bal, ResN2 or
 * CH4/CO2 it builds one ReadingValues row carrying the given reading id and that channel's id, and
 * any other name yields nothing. A gas still at its -1 default counts as unmeasured, and a channel
 * that needs it gets no row.
 */
using System;
using System.Collections.Generic;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataExport;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Services
{
    public class CRVManager
    {
        public float CH4 { get; set; }
        public float CO2 { get; set; }
        public float O2 { get; set; }

        /// <summary>
        /// -1 marks each gas as not yet measured, and every check in CalculateReadings treats a
        /// negative value as absent.
        /// </summary>
        public CRVManager()
        {
            CH4 = -1;
            CO2 = -1;
            O2 = -1;
        }
        
        public List<ReadingValues> CalculateReadings(long readingid, List<CreatedChannel> channels)
        {            
            List<ReadingValues> CRVReadings = new List<ReadingValues>();

            foreach (CreatedChannel item in channels)
            {                                
                switch (item.Name)
                {
                    case "Bal":
                        // continue moves on to the next channel, so this channel gets no row at
                        // all when a needed gas is missing.
                        if ((CH4 < 0) || (CO2 < 0) || (O2 < 0))
                            continue;

                        float bal = (float)System.Math.Round(100 - CH4 - CO2 - O2,2);
                        // Balance is the rest of 100 percent, rounded to two places: 55, 40 and 2
                        // give 3. Results from -10 up to 0 become 0, anything below -10 is stored
                        // as -1 still with Good status, and values above 100 are capped at 100.
                        if (bal < -10)
                        {                            
                            bal = -1;
                        }
                        else
                        {
                            if (bal < 0)
                            {
                                bal = 0;
                            }
                            else if (bal > 100)
                            {
                                bal = 100;
                            }
                        }
                        
                        CRVReadings.Add(new ReadingValues
                        {
                            ReadingId = readingid,
                            Value = bal,
                            ChannelId = item.Channel,
                            ValueStatus = (byte)ReadingStatus.Good,
                            ValueType = (byte)EVFTransmission.NotTransmitted
                        });
                        break;
                    case "ResN2":
                        if ((CH4 < 0) || (CO2 < 0) || (O2 < 0))
                            continue;
                        // This is the same remainder as Bal, floored at 0, and then O2 times 3.78
                        // is subtracted: with 50, 30 and 2, main is 18 and the result is 18 - 7.56
                        // = 10.44.
                        var main = (float)System.Math.Round((100d - CH4 - CO2 - O2), 2);
                        if (main < 0)
                        {                            
                            main = 0;
                        }

                        var val = main - (O2 * 3.78f);

                        // A result outside 0 to 100 is stored as 0, not skipped; with O2 at 5 and
                        // the same other gases, main is 15, and 15 - 18.9 gives -3.9, so 0 is
                        // stored.
                        if (val < 0 || val > 100)
                            val = 0;

                        CRVReadings.Add(new ReadingValues
                        {
                            ReadingId = readingid,
                            Value = val,
                            ChannelId = item.Channel,
                            ValueStatus = (byte)ReadingStatus.Good,
                            ValueType = (byte)EVFTransmission.NotTransmitted
                        });
                        break;
                    case "CH4/CO2":
                        // Only CH4 and CO2 are needed, so the ratio is produced even when O2 is
                        // missing; 60 and 40 give 1.5.
                        if ((CH4 < 0) || (CO2 < 0))
                            continue;
                        
                        // Zero CO2 avoids division by zero; the reading is stored as -1 with the
                        // Error status.
                        if (CO2 != 0)
                        {
                            CRVReadings.Add(new ReadingValues
                            {
                                ReadingId = readingid,
                                Value = CH4 / CO2,
                                ChannelId = item.Channel,
                                ValueStatus = (byte)ReadingStatus.Good,
                                ValueType = (byte)EVFTransmission.NotTransmitted
                            });
                        }
                        else
                        {
                            CRVReadings.Add(new ReadingValues
                            {
                                ReadingId = readingid,
                                Value = -1,
                                ChannelId = item.Channel,
                                ValueStatus = (byte)ReadingStatus.Error,
                                ValueType = (byte)EVFTransmission.NotTransmitted
                            });
                        }
                        break;
                }
            }

            return CRVReadings;
        }
    }
}
