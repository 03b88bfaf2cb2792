/*
 * Chooses the data template for an instrument item by its connection state: Visible gets the
 * connect template and every other state gets the label template.
 */
using System.Windows;
using System.Windows.Controls;
using OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.UserControls
{
    public class StateControlDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate ConnectTemplate { get; set; }
        public DataTemplate DisconnectTemplate { get; set; }
        public DataTemplate LabelTemplate { get; set; }
        /// <summary>
        /// The result is whichever template property was set on the selector, so an unset property
        /// yields null.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var instrument = item as Instrument;
            if (instrument.ConnectionState == InstrumentConnectionStates.Visible)
            {
                return ConnectTemplate;
            }
            else
            {
                return LabelTemplate;
            }
        }
    }
}
