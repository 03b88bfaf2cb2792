/*
 * Lets a caller start a task without awaiting it while still catching the task's failure.
 */
using System;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers
{
    public static class TaskUtilities
    {
        public static async void FireAndForgetSafeAsync(this Task task, IErrorHandler handler = null)
        {
            try
            {
                await task;
            }
            catch (Exception ex)
            {
                // A failure is first broadcast on the default messenger under the RecordException
                // token, and only then passed to the optional handler.
                Messenger.Default.Send(ex, MessengerTokens.RecordException);
                handler?.HandleError(ex);
            }
        }
    }
}
