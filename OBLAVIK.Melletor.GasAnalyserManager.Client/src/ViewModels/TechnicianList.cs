/*
 * Holds technician view models in a collection that raises change notifications for bound views.
 */
using System.Collections.ObjectModel;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
    public class TechnicianList : ObservableCollection<TechnicianViewModel>
    {
        public TechnicianList()
        {
        }
    }
}
