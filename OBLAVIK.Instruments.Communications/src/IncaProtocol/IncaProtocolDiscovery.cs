/*
 * Finds attached instruments by querying WMI for Plug and Play entities that match two vendor and
 * product ID patterns, opens an HIDTransport on each, wraps it in an IncaProtocolInstrument,
 * connects it, and reports it. Both DiscoverAsync overloads do the same thing on a background
 * task: scan the current devices, then start a WMI watcher for new ones. Each overload stores its
 * own sink in a field, and DeviceInsertedEvent reads those fields later when the watcher fires. A
 * failure on one device is logged and the scan moves on to the next.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;

namespace OBLAVIK.Instruments.Communications.IncaProtocol
{
    /// <summary>
    /// Discovers INCA instruments attached over the USB HID driver
    /// </summary>
    public class IncaProtocolDiscovery : IProtocolDiscovery
    {
        /// <summary>
        /// Keeps watching for new devices after the first scan, so inserted instruments are
        /// reported later through DeviceInsertedEvent.
        /// </summary>
        ManagementEventWatcher insertWatcher;
        /// <summary>
        /// Set by the progress overload and read later by DeviceInsertedEvent, which uses it only
        /// when discoveryManager is null.
        /// </summary>
        private IProgress<IInstrument> progress;
        /// <summary>
        /// Never cleared once set, so after the manager overload has run once, insertions go to the
        /// manager even if the progress overload is called later.
        /// </summary>
        Discovery discoveryManager;

        private readonly ILoggerFactory loggerFactory;
        /// <summary>
        /// Created once in the constructor and shared by both scans and the insertion handler.
        /// </summary>
        private readonly ILogger<IncaProtocolDiscovery> discoveryLogger;

        public IncaProtocolDiscovery(ILoggerFactory loggerFactory)
        {
            this.loggerFactory = loggerFactory;
            this.discoveryLogger = loggerFactory.CreateLogger<IncaProtocolDiscovery>();
        }

        /// <summary>
        /// Scans already-attached devices, connects to each one and reports it through progress,
        /// then starts the insertion watcher. Every exception is swallowed, so the result is always
        /// 0. foundList is never filled.
        /// </summary>
        public Task<int> DiscoverAsync(IProgress<IInstrument> progress, IList<IInstrument> foundList, CancellationToken cancellationToken)
        {
            // Stored before the task starts, so a device inserted after the scan can still be
            // reported through it.
            this.progress = progress;

            // The token is passed only to Task.Run, so it can stop the task from starting but is
            // not checked during the scan or the connect calls.
            return Task.Run(async () =>
            {
                try
                {
                    // Matches either the listed USB vendor/product pair, or a HID device of the
                    // given class with the other pair.
                    WqlObjectQuery query = new WqlObjectQuery(@"select * from Win32_PnpEntity WHERE PNPDeviceID LIKE 'USB\\VID_03EB&PID_2FFB\\%' OR (ClassGuid = '{745a17a0-74d3-11d0-b6fe-00a0c90f57da}' AND PNPDeviceID LIKE 'HID\\VID_19BC&PID_CE01\\%')");

                    // Get runs the query synchronously on the background thread, and the searcher
                    // and its results are disposed once the loop ends.
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                    {

                        using ManagementObjectCollection result = searcher.Get();
                        foreach (ManagementObject item in result)
                        {
                            string caption = (string)item.Properties["DeviceId"].Value;
                            // This PnpDeviceId string is used as the HIDTransport path and is also
                            // the id written to the error log.
                            string value2 = (string)item.Properties["PnpDeviceId"].Value;

                            foreach (PropertyData property in item.Properties)
                            {
                                // Writes every device property to the console for diagnostics.
                                Console.WriteLine($"{property.Name} = {property.Value}");
                            }

                            // The inner try keeps a device that fails to open or connect from
                            // stopping the scan of the rest.
                            try
                            {
                                HIDTransport transport = new HIDTransport(value2);

                                // The transport is opened before the instrument is built, so
                                // ConnectAsync is given a transport that is already open.
                                transport.Open();

                                IncaProtocolInstrument inca = new IncaProtocolInstrument(transport);
                                // Devices are connected one at a time, because each await finishes
                                // before the next item is handled.
                                await inca.ConnectAsync();
                                // A device is reported only after ConnectAsync returns without
                                // throwing.
                                progress.Report(inca);
                            }
                            catch (Exception ex)
                            {
                                discoveryLogger.LogError(ex, "Failed to connect to device {DeviceId}", value2);
                            }
                        }
                    }

                    // WMI polls for new device instances every 3 seconds.
                    var watchQuery = new WqlEventQuery("SELECT * FROM __InstanceCreationEvent WITHIN 3 WHERE TargetInstance ISA 'Win32_PnPEntity' AND (TargetInstance.PNPDeviceID LIKE 'HID\\\\VID_19BC&PID_CE01%' OR TargetInstance.PNPDeviceID LIKE 'USB\\\\VID_03EB&PID_2FFB%')");
                    this.insertWatcher = new ManagementEventWatcher(watchQuery);
                    this.insertWatcher.EventArrived += new EventArrivedEventHandler(DeviceInsertedEvent);
                    // After Start, matching arrivals raise EventArrived on a thread other than
                    // this task, which calls DeviceInsertedEvent.
                    this.insertWatcher.Start();

                    return 0;
                }
                catch (Exception)
                {
                    // A failed query or watcher setup returns the same 0 as a successful run, so
                    // the caller cannot tell the two apart.
                    return 0;
                }
            }, cancellationToken);

        }
        /// <summary>
        /// Does the same as the progress overload, but reports found devices to discoveryManager
        /// instead.
        /// </summary>
        public Task<int> DiscoverAsync(Discovery discoveryManager, IList<IInstrument> foundList, CancellationToken cancellationToken)
        {
            // This sink takes precedence over progress in DeviceInsertedEvent from now on.
            this.discoveryManager = discoveryManager;

            return Task.Run(async () =>
            {
                try
                {
                    // Same device query as the progress overload.
                    WqlObjectQuery query = new WqlObjectQuery(@"select * from Win32_PnpEntity WHERE PNPDeviceID LIKE 'USB\\VID_03EB&PID_2FFB\\%' OR (ClassGuid = '{745a17a0-74d3-11d0-b6fe-00a0c90f57da}' AND PNPDeviceID LIKE 'HID\\VID_19BC&PID_CE01\\%')");

                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                    {

                        using ManagementObjectCollection result = searcher.Get();
                        foreach (ManagementObject item in result)
                        {
                            string caption = (string)item.Properties["DeviceId"].Value;
                            string value2 = (string)item.Properties["PnpDeviceId"].Value;

                            foreach (PropertyData property in item.Properties)
                            {
                                Console.WriteLine($"{property.Name} = {property.Value}");
                            }

                            try
                            {
                                HIDTransport transport = new HIDTransport(value2);

                                transport.Open();

                                IncaProtocolInstrument inca = new IncaProtocolInstrument(transport);
                                await inca.ConnectAsync();
                                // OnFound is called directly on the background task thread, so the
                                // manager must handle calls from that thread.
                                this.discoveryManager.OnFound(inca);
                            }
                            catch (Exception ex)
                            {
                                discoveryLogger.LogError(ex, "Failed to connect to device {DeviceId}", value2);
                            }
                        }
                    }

                    // Calling either overload again replaces insertWatcher without stopping the
                    // earlier one.
                    var watchQuery = new WqlEventQuery("SELECT * FROM __InstanceCreationEvent WITHIN 3 WHERE TargetInstance ISA 'Win32_PnPEntity' AND (TargetInstance.PNPDeviceID LIKE 'HID\\\\VID_19BC&PID_CE01%' OR TargetInstance.PNPDeviceID LIKE 'USB\\\\VID_03EB&PID_2FFB%')");
                    this.insertWatcher = new ManagementEventWatcher(watchQuery);
                    this.insertWatcher.EventArrived += new EventArrivedEventHandler(DeviceInsertedEvent);
                    // Events from this watcher go through the same DeviceInsertedEvent as the
                    // progress overload's watcher.
                    this.insertWatcher.Start();

                    return 0;
                }
                catch (Exception)
                {
                    return 0;
                }
            }, cancellationToken);

        }

        /// <summary>
        /// This is async void, so an exception from opening or connecting is caught and logged
        /// here. The discovery manager takes priority over progress when both have been set.
        /// </summary>
        private async void DeviceInsertedEvent(object sender, EventArrivedEventArgs e)
        {
            // TargetInstance holds the newly created Win32_PnPEntity that matched the watch query.
            ManagementBaseObject instance = (ManagementBaseObject)e.NewEvent["TargetInstance"];

            foreach (PropertyData property in instance.Properties)
            {
                Console.WriteLine($"{property.Name} = {property.Value}");
            }

            try
            {
                // The path comes from the DeviceId property, and the as cast passes null to
                // HIDTransport if that property is not a string.
                HIDTransport transport = new HIDTransport(instance.GetPropertyValue("DeviceId") as string);

                transport.Open();

                IncaProtocolInstrument inca = new IncaProtocolInstrument(transport);
                await inca.ConnectAsync();
                // The manager is checked first, so progress is used only when the manager overload
                // has never run.
                if (this.discoveryManager != null)
                {
                    this.discoveryManager.OnFound(inca);
                }
                else
                {
                    // If progress is null as well, the device is connected but reported nowhere.
                    this.progress?.Report(inca);
                }
            }
            catch (Exception ex)
            {
                // The message carries no device id, unlike the scan loop's log entry.
                discoveryLogger.LogError(ex, "Failed to connect to inserted device");
            }
        }
    }
}
