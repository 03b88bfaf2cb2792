/*
 * Observable list of alarm target rows that converts implicitly into a plain list of their
 * underlying settings.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
    public class AlarmTargetViewModelCollection : ObservableCollection<AlarmTargetViewModel>
    {
        public static implicit operator List<OBLAVIK.Melletor.GasAnalyserManager.Data.AlarmTargetSetting>(AlarmTargetViewModelCollection src)
        {
            // Build up the target list
            List<OBLAVIK.Melletor.GasAnalyserManager.Data.AlarmTargetSetting> targets = new List<OBLAVIK.Melletor.GasAnalyserManager.Data.AlarmTargetSetting>();
            // Each row's setting object is added as it is, in collection order, so the list holds
            // the same instances the rows edit.
            foreach (AlarmTargetViewModel avm in src)
            {
                targets.Add(avm.Value);
            }
            return targets;
        }
    }
}
