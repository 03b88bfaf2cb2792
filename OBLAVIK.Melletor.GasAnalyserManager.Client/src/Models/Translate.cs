/*
 * Delegate that computes an object value from question choices, an int array of property sources,
 * a sample point and an instance.
 */
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public delegate object Translate(List<string> questionChoices, int[] dbPropertySources, SamplePoint samplePoint, int instance);
}
