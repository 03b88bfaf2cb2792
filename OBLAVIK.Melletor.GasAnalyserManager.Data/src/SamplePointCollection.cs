/*
 * Named list type for SamplePoint objects; it adds no members of its own.
 */
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class SamplePointCollection : List<SamplePoint>
    {
    }
}
