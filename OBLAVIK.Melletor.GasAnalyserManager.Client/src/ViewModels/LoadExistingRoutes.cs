using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Services;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
    /// <summary>
    /// Marker message with no payload; receivers act on the type alone.
    /// </summary>
    class RouteSelectionChanged
    {
        public RouteSelectionChanged() { }
    }

    class LoadExistingRoutes : MessageBase
    { }

    class LoadSamplePoints : MessageBase
    {
    }
}
