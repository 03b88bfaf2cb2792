/*
 * Reports main-window errors by writing the exception message, prefixed with "Main Window:", to
 * the console.
 */
using System;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
    public class MainVMErrorHandler : IErrorHandler
    {
        public void HandleError(Exception ex)
        {
            Console.WriteLine($"Main Window: {ex.Message}");
        }
    }
}
