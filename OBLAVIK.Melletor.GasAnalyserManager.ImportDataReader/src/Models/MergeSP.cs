/*
 * Wraps a SamplePoint as a selectable list entry with a display name. Every assignment to
 * IsSelected sends a CheckReadyToImport message, including the one made in the constructor.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.Helpers;

namespace OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.Models
{
    public class MergeSP : ViewModelBase
    {
        private string _spName;
        private bool _isSelected;

        public string SPName
        {
            get => _spName;
            set => Set(() => SPName, ref _spName, value);
        }
        public SamplePoint SP { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                Set(() => IsSelected, ref _isSelected, value);
                Messenger.Default.Send("", UCMessengerTokens.CheckReadyToImport);
            }
        }

        public MergeSP(string site, string group, SamplePoint sp)
        {
            // With no site, the name is the bare label. Otherwise site, group and label are joined
            // with slashes, so "North", "All" and "W1" give "North/All/W1". A null group leaves an
            // empty segment, giving "North//W1".
            SPName = site == null? sp.Label : site + "/" + group +  "/" + sp.Label;
            SP = sp;
            IsSelected = false;
        }
    }
}
