/*
 * Looks for instruments that speak this protocol on the serial ports. DiscoverAsync runs a
 * background loop that lists the port names every 10 seconds and starts one PortDiscoveryTask for
 * each name it has not seen before. Each port task opens the port and tries to connect at 38400
 * baud, then 19200 baud, in turn. When it finds an instrument, it reports it to the shared
 * Discovery object and blocks until the instrument is removed or the port token is cancelled.
 * Cancelling the caller's token ends the polling, cancels portCancellationTokenSource and waits up
 * to 30 seconds for the port tasks.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace OBLAVIK.Instruments.Communications.G2000Protocol
{
    public class G2000ProtocolDiscovery : IProtocolDiscovery
    {
        private CancellationToken searchCancellationToken;
        private CancellationTokenSource portCancellationTokenSource;
        private Discovery discoveryManager;

        private readonly ILogger<G2000ProtocolDiscovery> discoveryLogger;
        private readonly ILoggerFactory loggerFactory;
        public G2000ProtocolDiscovery(ILoggerFactory loggerFactory)
        {
            this.loggerFactory = loggerFactory;
            discoveryLogger = loggerFactory.CreateLogger<G2000ProtocolDiscovery>();
        }

        public G2000ProtocolDiscovery()
        {

        }


        /// <summary>
        /// Nothing in this class adds to foundList, so the returned count is just the list's size
        /// when polling stops.
        /// </summary>
        public Task<int> DiscoverAsync(Discovery discovery, IList<IInstrument> foundList,
            CancellationToken cancellationToken)
        {
            discoveryManager = discovery;
            searchCancellationToken = cancellationToken;
            portCancellationTokenSource = new CancellationTokenSource();

            return Task.Run(() =>
            {
                var discoveryTasks = new List<Task>();
                var checkedPorts = new List<string>();

                while (!cancellationToken.IsCancellationRequested)
                {
                    foreach (var port in SerialPort.GetPortNames())
                    {
                        // Each port name is tried at most once per DiscoverAsync call, even if the
                        // device behind it is unplugged and plugged in again.
                        if (checkedPorts.Contains(port))
                        {
                            continue;
                        }

                        checkedPorts.Add(port);

                        try
                        {
                            // If the token is already cancelled, StartNew never runs the task, and
                            // WaitAll below then throws.
                            var task = Task.Factory.StartNew(PortDiscoveryTask, port, cancellationToken);
                            discoveryTasks.Add(task);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    try
                    {
                        // A cancelled delay makes Wait throw an AggregateException wrapping
                        // TaskCanceledException, which ends the polling loop.
                        Task.Delay(10000, cancellationToken).Wait();
                    }
                    catch (AggregateException)
                    {
                        break;
                    }
                    catch (TaskCanceledException)
                    {
                        break;
                    }
                }

                // Tell PortDiscoveryTask to stop trying to connect
                portCancellationTokenSource.Cancel();

                // Wait for tasks to finish
                try
                {
                    // PortDiscoveryTask runs synchronously, so each task covers the whole port
                    // work.
                    Task.WaitAll(discoveryTasks.ToArray(), 30000);
                }
                catch
                {
                    // This is reached when WaitAll throws, for example for a port task that was
                    // cancelled before it started; a plain 30 second timeout returns false
                    // instead.
                    discoveryLogger?.LogInformation("G2000ProtocolDiscovery::DiscoverAsync exception ignored ");
                }

                return foundList.Count;
            }, cancellationToken);
        }

        private void PortDiscoveryTask(object data)
        {
            var port = (string) data;

            var serialPort = new SerialTransport(port);

            try
            {
                serialPort.Open();

                var p = new G2000ProtocolInstrument(serialPort, loggerFactory);

                // The speeds are tried in this order on every pass of the while loop, until
                // cancellation.
                int[] speeds = { 38400, 19200 };
                while (!portCancellationTokenSource.IsCancellationRequested)
                {
                    foreach (var speed in speeds)
                    {
                        if (portCancellationTokenSource.IsCancellationRequested)
                        {
                            break;
                        }

                        try
                        {
                            serialPort.SetBaudRate(speed);
                            serialPort.Flush();
                            // Each attempt waits 1.5 s first, so one pass over both speeds takes
                            // at least 3 s plus the connect time.
                            Thread.Sleep(1500);
                            var discoveryConnected = p.DiscoveryConnectAsync().GetAwaiter().GetResult();
                            if (discoveryConnected)
                            {
                                p.Information.Port = port;
                                discoveryManager.OnFound(p);
                                var disconnected = new ManualResetEvent(false);
                                // Removal both tells the manager and releases the WaitAny below.
                                p.Removed += delegate { discoveryManager.OnDisconnected(p); disconnected.Set(); };

                                WaitHandle.WaitAny(new WaitHandle[] { disconnected, portCancellationTokenSource.Token.WaitHandle });

                                // The instrument is closed here only if it is still connected in
                                // discovery mode.
                                if (p.IsConnected && p.isConnectedForDiscovery)
                                {
                                    p.Disconnect(true);
                                }

                                // This break leaves only the foreach. The while loop then starts
                                // again at 38400, so an instrument that was removed and came back
                                // can be found again until cancellation.
                                break;
                            }
                        }
                        catch (TimeoutException)
                        {
                        }
                        catch (Exception)
                        {
                            // Any other failure during an attempt ends this port's task.
                            return;
                        }

                    }
                }

                // The port stays open only when the instrument is connected and has left discovery
                // mode.
                if (!p.IsConnected || p.isConnectedForDiscovery)
                {
                    if (serialPort != null && serialPort.IsOpen())
                    {
                        serialPort.Close();
                    }
                }
            }
            catch (Exception)
            {
                // If Open or the setup fails, the task ends without reporting anything.
                return;
            }
        }
    }
}
