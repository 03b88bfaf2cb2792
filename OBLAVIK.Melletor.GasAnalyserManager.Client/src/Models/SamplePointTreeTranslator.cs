/*
 * Turns a sample point's stored property values into values for named instrument fields, using one
 * mapping table per hardware platform. GetValue finds the platform's table and the entry whose
 * name matches the instrument property. It then returns the first candidate stored value, or
 * delegates to the entry's Translator. For the G5000 OPTIONS field, that translator packs several
 * flags into one byte. Any exception is sent through the messenger, and the result is null.
 */
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Extensions.Configuration;
using OBLAVIK.Instruments.Communications.SamplePoints;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public class SamplePointTreeTranslator
    {
        /// <summary>
        /// Returns null when the table has no entry for the property name; this happens for every
        /// Inca property, since that table is empty. A platform not in PlatformMap makes the
        /// indexer throw, so the general handler returns null.
        /// </summary>
        private static object GetValue(List<string> questionChoices, HardwarePlatform hardwarePlatform, Instruments.Communications.SamplePoints.Property instrumentProperty, Data.SamplePoint samplePoint)
        {
            try
            {
                List<SamplePointPropertyValue> sr = samplePoint.PropertyList;
                PropertyMapTable map = PlatformMap[hardwarePlatform];
                var mapEntry = map.Find(prop => instrumentProperty.Name == prop.InstrumentFieldName);
                if (mapEntry == null)
                {
                    return null;
                }

                // There may be more than one property source - finds all the candidates here 
                var f = sr.FindAll(p => mapEntry.SourceDatabasePropertyList.Contains(p.PropertyTypeId));

                object val = null;

                if (mapEntry.Translator == null)
                {
                    // The first candidate in PropertyList order wins. If there are no candidates,
                    // the index throws and the handlers below return null.
                    val = f[0].Value;
                }
                else
                {
                    // The translator gets every candidate id and the whole sample point, and it
                    // reads the property list itself.
                    val = mapEntry.Translator(questionChoices, mapEntry.SourceDatabasePropertyList.ToArray(), samplePoint, 1);
                }
                return val;
            }
            catch (NullReferenceException q)
            {
                Messenger.Default.Send(q, MessengerTokens.RecordException);
                return null;
            }
            catch (Exception q)
            {
                Messenger.Default.Send(q, MessengerTokens.RecordException);
            }
            return null;

        }

        // Techniques for dealing with G5000 Options 

        #region Options 
        static readonly PropertyMapTable G5000PropertyMap = new PropertyMapTable
        {
            new PropertyMapEntry{ InstrumentFieldName = "PUMP", SourceDatabasePropertyList = new List<int>{(int)PropertyType.pType_Pump}},
            new PropertyMapEntry{ InstrumentFieldName = "SPTYPEID", SourceDatabasePropertyList = new List<int>{(int)PropertyType.pType_DesignType}},
            new PropertyMapEntry{ InstrumentFieldName = "OPTIONS", IsSimple = false , Translator = G5000_Options,SourceDatabasePropertyList = new List<int>{(int)PropertyType.pType_WorkingTemperatureThen,(int)
                PropertyType.pType_ReferenceTemperature,(int)PropertyType.pType_NOLEDHumidity,(int)PropertyType.pType_Drier, (int)PropertyType.pType_H2S, (int)PropertyType.pType_PressureCompensated}}
        };

        static PropertyMapTable IncaPropertyMap = new PropertyMapTable
        {

        };

        /// <summary>
        /// GetValue indexes this dictionary by platform.
        /// </summary>
        static Dictionary<HardwarePlatform, PropertyMapTable> PlatformMap = new Dictionary<HardwarePlatform, PropertyMapTable>
        {
            {HardwarePlatform.G5000, G5000PropertyMap},
            {HardwarePlatform.Inca, IncaPropertyMap}
        };

        // Calculates the G5000 bitwise options field byte value
        private static object G5000_Options(List<string> questionChoices, int[] dbPropertySources, Data.SamplePoint samplePoint, int instance)
        {
            List<SamplePointPropertyValue> sr = samplePoint.PropertyList;

            // Each flag that is present and true sets one bit: pc 1, dryer 2, wt 4, h2s 8. A flag
            // that is absent or false leaves its bit clear. For example, pc and h2s both true give
            // 1 | 8 = 9.
            byte Optionsfield = 0;

            var wt = sr.Find(p => p.PropertyTypeId == 9);
            var pc = sr.Find(p => p.PropertyTypeId == 18);
            var dryer = sr.Find(p => p.PropertyTypeId == 17);
            var h2s = sr.Find(p => p.PropertyTypeId == 16);

            if (pc != null)
            {
                // A Value that is not a boxed bool makes the cast throw. The exception reaches
                // GetValue's general handler, which returns null.
                Optionsfield |= (byte)((((bool)pc.Value) != false) ? 1 : 0);
            }

            if (wt != null)
            {
                Optionsfield |= (byte)(((Boolean)wt.Value) ? 4 : 0);
            }

            if (dryer != null)
            {
                Optionsfield |= (byte)(((Boolean)dryer.Value) ? 2 : 0);
            }

            if (h2s != null)
            {
                Optionsfield |= (byte)(((Boolean)h2s.Value) ? 8 : 0);
            }
            // The byte is returned boxed as object to match the Translate signature used by
            // GetValue.
            return Optionsfield;
        }

        #endregion
    }
}
