/*
 * Carries a callback inside a message so that whoever handles it can send a TResponse back by
 * invoking Callback.
 */
using System;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers
{
    public class RequestMessage<TResponse>
    {
        public Action<TResponse> Callback { get; set; }

        public RequestMessage(Action<TResponse> callback)
        {
            Callback = callback;
        }
    }
}
