/*
 * Shared enums for object kinds, data activity, models, hardware platforms, reading statuses,
 * reading property kinds and question types.
 */
using System;
using Newtonsoft.Json;


namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    /// <summary>
    /// Values are explicit and leave gaps (no 1 or 11), so each number keeps its member even if the
    /// list is reordered.
    /// </summary>
    public enum ObjectType : int
    {
        User = 2,
        TLG = 3, 
        SLG = 4,
        Samplepoint = 5,
        Route = 6,
        Configuration = 7,
        Technician = 8,
        Instrument = 9,
        Reading = 10,
        GasMix = 12
    }

    public enum DataActivityType : int { Create = 1, Update = 2, Delete = 3 };
    public enum IQModel : int { GA = 1, GAPRO = 2, GEM = 3, GEMPRO = 4, GEMECO = 5, BIOGAS = 6, BIOGASPRO = 7}
    public enum HardwarePlatform : int { G2000_R0 = 0, G2000_R1 = 1, G5000 = 2, Inca = 3, Melletor = 4 }
    /// <summary>
    /// No explicit values, so each member's number is its position; inserting a member shifts the
    /// later ones.
    /// </summary>
    public enum ReadingStatusTypes 
    {
        Good,
        Bottomed,
        Topped,
        Error,
        NotCalibrated,
        NotConfigured
    }
    public enum ReadingPropertyTypes
    {
        Numeric,
        Text,
        DateTime,
        AnswerText,
        SingleChoice,
        MultiChoice,
        FlowDevice,
        OrificePlate,
        Channel,
        PumpStatus,
        AggregatePercentage
    }


    /// <summary>
    /// Json.NET writes and reads these by member name, such as "SingleChoice", not by number.
    /// </summary>
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum QuestionTypes { None=0, Alphanumeric, Numeric, MultipleChoice, SingleChoice, Number }
}
