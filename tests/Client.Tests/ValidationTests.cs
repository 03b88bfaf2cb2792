using OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System.Linq;
using Xunit;

namespace Client.Tests
{
    /// <summary>
    /// The rules an alarm or target row is checked against before it is saved and uploaded.
    /// </summary>
    public class ValidationTests
    {
        [Fact]
        public void ABoundedAlarmNeedsTwoNumbersInRisingOrder()
        {
            var alarm = new AlarmTargetViewModel(TriggerRules.Between, new ChannelCollection());

            alarm.Value1 = "5";
            alarm.Value2 = "3";
            Assert.True(alarm.HasErrors);
            Assert.Contains("The second value is not valid for this rule", alarm.GetErrors("Value1").Cast<string>());

            alarm.Value1 = "x";
            Assert.Contains("Invalid numeric value", alarm.GetErrors("Value1").Cast<string>());

            alarm.Value1 = "2";
            alarm.Value2 = "8";
            Assert.False(alarm.HasErrors);
            Assert.Equal(2f, alarm.Value.Value1);
            Assert.Equal(8f, alarm.Value.Value2);
        }
    }
}
