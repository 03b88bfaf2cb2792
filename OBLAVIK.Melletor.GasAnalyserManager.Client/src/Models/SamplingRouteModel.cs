/*
 * Wraps SamplingRoute objects for data binding, adding an upload-selection flag, and keeps them in
 * an observable collection that can find a wrapper for a route and list the wrapped routes.
 */
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public class SamplingRouteModel : ModelBase
    {
        private SamplingRoute route;
        private string name;
        private bool selectedForUpl;
        public SamplingRoute Route
        {
            get { return route; }
            set { Set(ref route, value); }
        }

        public string Name
        {
            // Name reads and writes the wrapped route directly, so it needs Route set; the
            // parameterless constructor leaves Route null.
            get { return route.Name; }
            set { route.Name = value; RaisePropertyChanged("Name"); }
        }

        public bool SelectedForUpl
        {
            get => selectedForUpl;
            set => Set(ref selectedForUpl, value);
        }

        public SamplingRouteModel()
        {
        }

        public SamplingRouteModel(SamplingRoute route)
        {
            this.Route = route;
        }
    }

    public class SamplingRouteCollectionModel : ObservableCollection<SamplingRouteModel>
    {
        public SamplingRouteModel FindBySamplingRoute(SamplingRoute route)
        {
            // Matches by reference and returns null when no wrapper holds that route.
            return this.FirstOrDefault(rm => rm.Route == route);
        }
        public SamplingRouteModel FindBySamplingRoute(SamplingRouteModel route)
        {
            // Matches by hash code and uses Single, so it throws when no entry matches or when
            // more than one does.
            return this.Single(s => s.GetHashCode() == route.GetHashCode());
        }

        public List<SamplingRoute> GetRoutes()
        {
            return this.Select(x => x.Route).ToList();
        }

        internal void Add(SamplingRoute route)
        {
            // Wraps the route in a new model before adding it.
            Add(new SamplingRouteModel(route));
        }
    }
}
