/*
 * Registers the file selector and the main window view model with the MvvmLight container once,
 * then exposes the view model for binding.
 */
using GalaSoft.MvvmLight.Ioc;
using OBLAVIK.Melletor.GasAnalyserManager.ServiceConsole.Services;

namespace OBLAVIK.Melletor.GasAnalyserManager.ServiceConsole.ViewModels
{
    public class ViewModelLocator
    {
        static ViewModelLocator()
        {
            SimpleIoc.Default.Register<IFileSelector, FileSelector>();
            SimpleIoc.Default.Register<MainWindowViewModel>();
        }

        /// <summary>
        /// With the default SimpleIoc settings, each read returns the same cached instance.
        /// </summary>
        public MainWindowViewModel MainWindowViewModel => SimpleIoc.Default.GetInstance<MainWindowViewModel>();
    }
}
