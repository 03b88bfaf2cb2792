/*
 * Holds the user settings for one chart Y axis and turns them into an OxyPlot LinearAxis. The
 * primary axis sits on the left and starts enabled; the secondary sits on the right and starts
 * disabled.
 */
using OxyPlot.Axes;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public class ChartAxisModel : ModelBase
    {
        public string Key { get; }
        public string Label { get; set; }
        public bool IsSecondary { get; set; }
        public bool IsEnabled { get; set; }
        public bool AutoValues { get; set;  }
        public int MinValue { get; set;  }
        public int MaxValue { get;set;  }

        public ChartAxisModel(bool isSecondary)
        {
            Key = isSecondary ? "Axis2" : "Axis1";
            Label = isSecondary ? "Axis 2" : "Axis 1";
            IsSecondary = isSecondary;
            IsEnabled = !isSecondary;

            AutoValues = true;
            MinValue = 0;
            MaxValue = 100;
        }

        public LinearAxis GetAxis()
        {
            var axis = new LinearAxis
            {
                Key = Key,
                Title = Label,
                Position = IsSecondary? AxisPosition.Right : AxisPosition.Left
            };

            // Manual limits apply only when AutoValues is off and MaxValue exceeds MinValue; with
            // 50 and 50 the difference is 0, so OxyPlot scales the axis itself.
            if (!AutoValues && MaxValue - MinValue > 0)
            {
                axis.Minimum = MinValue;
                axis.Maximum = MaxValue;
            }
            return axis;
        }
    }
}
