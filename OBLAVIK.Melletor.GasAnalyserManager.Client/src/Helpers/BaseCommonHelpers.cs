/*
 * Picks the display unit system from the temperature units in the user settings held by the main
 * window view model, which is fetched from the app's service provider; when the view model, its
 * groups or their config is missing, metric is used.
 */
using Microsoft.Extensions.DependencyInjection;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers
{
    public static class BaseCommonHelpers
    {
        public static GeneralUnitOfMeasurements GetUnitsOfMeasurements()
        {
            var MWVM = (MainWindowViewModel)App.ServiceProvider.GetService(typeof(MainWindowViewModel));
            if (MWVM?.TopLevelGroups?.Config != null)
                return UserSettingsModel.DetectUnitsOfMeasurement(MWVM.TopLevelGroups.Config.UserSettings.TemperatureDisplayUnits);
            return GeneralUnitOfMeasurements.Metric;
        }
    }
}
