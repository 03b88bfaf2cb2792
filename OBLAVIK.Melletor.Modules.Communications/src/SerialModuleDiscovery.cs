using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;


namespace OBLAVIK.Melletor.Modules.Communications
{
    /// <summary>
    /// Class to attempt to discover modules connected to serial ports
    /// the system connected to.
    /// </summary>
    public class SerialModuleDiscovery : IModuleDiscovery
    {
        private ILogger logger;

        public List<string> SerialPortList { get; set; }

        public int BaudRate { get; set; } = 57600;

        public ILogger Logger { get; set; }

        public ILoggerFactory LoggerFactory { get; set; }

        public Subject<IModuleCommands> FoundModules { get; set; } = new Subject<IModuleCommands>();

        public List<string> ErrorLog { get; set; }

        public List<string> ActivityLog { get; set; }

        /// <summary>
        /// Creates a new instance of the Discovery class to search for modules
        /// connected to serial ports on the local system.
        /// </summary>
        public SerialModuleDiscovery()
        {
            this.ErrorLog = new List<string>();
            this.ActivityLog = new List<string>();
        }

        /// <summary>
        /// Run a search for modules connected to serial ports
        /// that match the criteria
        /// </summary>
        public async Task<List<ModuleCommands>> DiscoverAsync(CancellationToken cancellationToken)
        {
            if( SerialPortList == null )
            {
                // When no list is given, every active port is searched.
                SerialPortList = SerialPortEnum.Instance.GetActivePorts();
            }

            List<Task> tasks = new List<Task>();

            List<ModuleCommands> foundModules = new List<ModuleCommands>();

            // LoggerFactory must be set before DiscoverAsync is called, or this line throws.
            this.logger = this.LoggerFactory.CreateLogger<SerialModuleDiscovery>();

            foreach (string port in SerialPortList)
            {
                if( cancellationToken.IsCancellationRequested )
                {
                    break;
                }

                this.ActivityLog.Add($"Starting {port}");
                // Ports are searched at the same time; each task reports its own finds through
                // FoundModules.
                Task task = this.PortSearch(port, cancellationToken);
                tasks.Add(task);
            }

            this.ActivityLog.Add($"Search waiting");
            await Task.WhenAll(tasks.ToArray());
            this.ActivityLog.Add($"Search waited");

            // This list is never filled, so it is always returned empty; found modules arrive only
            // through FoundModules.
            return foundModules;
        }

        private async Task PortSearch(string port, CancellationToken cancellationToken)
        {
            // Only addresses 0 and 1 are tried on each port.
            const byte MAX_SEARCH_ADDRESS = 2;
            SerialModuleTransport smt = null;
            byte address = 0;

            while ( !cancellationToken.IsCancellationRequested && address < MAX_SEARCH_ADDRESS )
            {
                try
                {
                    System.Console.WriteLine($"Starting Discover on {port.ToString()}");
                    // A new transport is opened for each address tried.
                    smt = new SerialModuleTransport(this.logger, port, this.BaudRate);

                    smt.Address = address;

                    smt.Open();

                    ModuleCommands module = new ModuleCommands(smt);

                    // A module counts as found only if it answers a status request.
                    await module.GetStatusAsync();

                    // don't dispose if we have discovered it
                    smt = null;

                    // Subscribers get the module as soon as it answers, before the other ports are
                    // finished.
                    this.FoundModules.OnNext(module);

                }
                catch (System.UnauthorizedAccessException e)
                {
                    // we can't get access to the port. Either no module or 
                    // in-use.
                    this.ErrorLog.Add(e.ToString());
                    smt?.Close();
                    // The port cannot be opened, so no other address on it is tried.
                    return;
                }
                catch (ModuleCommunicationsException e)
                {
                    this.ErrorLog.Add(e.ToString());
                    // The port is closed here for every status, as the next pass makes a new
                    // transport on the same port.
                    if (smt != null)
                    {
                        smt.Close();
                        smt = null;
                    }

                    // The module may well have been found but something went 
                    // wrong, carry on looking to see if we actually find something
                    // else on another address
                    address++;
                    continue;
                }
                catch (Exception e)
                {
                    this.ErrorLog.Add(e.ToString());
                    smt?.Close();
                    smt = null;
                    return;
                }

                // Leave the loop after the first module found on this port.
                break;
            }

            // Closes the port left open when the loop ends without a find.
            if( smt != null )
            { 
                smt?.Close(); 
            }
        }
    }
}
