/*
 * Lists the kinds of value, each pinned to an explicit integer from 0 to 8, so reordering members
 * keeps every number unchanged.
 */
using System;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public enum DataType : int
    {
        Int32 = 0,
        Float = 1,
        Flag = 2,
        Text = 3,
        Option = 4,
        PerChannelAlarm = 5,
        PerChannelTarget = 6,
        FlowDeviceType = 7,
        Questions = 8
    }
}
