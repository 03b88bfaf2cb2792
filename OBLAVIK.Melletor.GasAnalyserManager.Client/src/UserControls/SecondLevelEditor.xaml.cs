using System.Windows.Controls;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.UserControls
{
    /// <summary>
    /// The group editor: a SecondLevelGroupModel's name and IDs.
    /// </summary>
    public partial class SecondLevelEditor : UserControl
    {
        public SecondLevelEditor()
        {
            InitializeComponent();
        }
    }
}
