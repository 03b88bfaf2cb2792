/*
 * Wraps a TopLevelGroup as a selectable entry whose IsSelected setter sends CheckReadyToImport on
 * every assignment, including the false value set during construction.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.Helpers;

namespace OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.Models
{
    public class MergeTLG : ViewModelBase
    {
        private bool _isSelected;
        public TopLevelGroup Tlg { get; set; }
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                Set(() => IsSelected, ref _isSelected, value);
                Messenger.Default.Send("", UCMessengerTokens.CheckReadyToImport);
            }
        }

        public MergeTLG(TopLevelGroup tlg)
        {
            Tlg = tlg;
            IsSelected = false;
        }
    }
}
