/*
 * Handles errors by broadcasting a FailedToConnectToService status with an empty text on the
 * OperationalStatusChanged messenger channel, ignoring the exception itself; listeners on that
 * token decide how to show it.
 */
using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Data;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
    public class ServiceErrorHandler : ViewModelBase, IErrorHandler
    {
        public void HandleError(Exception ex)
        {
            // give user a message that backend service is unavailable
            Messenger.Default.Send(
                new NotificationMessage<ServerStatus>(ServerStatus.FailedToConnectToService, $""),
                MessengerTokens.OperationalStatusChanged);
        }
    }
}
