/*
 * Code-behind for a help window whose only behaviour is building its XAML-defined content when
 * constructed.
 */
using System.Windows;
using System.Windows.Controls;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Views
{
    /// <summary>
    /// Interaction logic for SamplePointMasksHelp.xaml
    /// </summary>
    public partial class SamplePointMasksHelp : Window
    {
        public SamplePointMasksHelp()
        {
            InitializeComponent();
        }
    }
}
