/*
 * Reports a staged instrument activity: Begin takes the window and the stage count, Update takes
 * the current stage and its percent, and End takes the outcome.
 */
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using System.Windows;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Services
{
    public interface IInstrumentActivityStatus
    {
        void Begin(Window window, string title, string serialNumber, int stages);
        void Update(int currentStage, string stageMessage, int stagePercentCompleted);
        void End(ActivityResults result);
        void AddReport(ReportMessage message);
    }
}
