using System;
using System.Collections.Generic;
using System.Linq;

// ReSharper disable once CheckNamespace
namespace OBLAVIK.Melletor.Modules.Communications
{
    public class SerialPortEnum
	{
		/// <summary>
		/// This is the class implementation of the singleton pattern.
		/// </summary>
		private static SerialPortEnum _instance;
		/// <summary>
		/// Created on first access, and the constructor's Refresh reads the registry at that point.
		/// </summary>
		public static SerialPortEnum Instance
		{
			get
			{
				// Is it null...create it.
				if (_instance is null)
				{
					_instance = new SerialPortEnum();
				}

				// Return the instance.
				return _instance;
			}
		}

		// The ports that have changed.
		public List<ChangedPort> ChangedPorts { get; set; }

		// The ports that are currently available to use.
		private List<string> ActivePorts { get; set; }

		// Returns a list of serial ports.
		private Dictionary<string, SerPort> ListOfPorts = new Dictionary<string, SerPort>();

		/// <summary>
		/// This class implements the SingleTon pattern as each port that is enumerated needs to know if it is a port
		/// already in the system. Count on close events being called and so the record would never get removed. Some
		/// global sharing needs to be done between the ports.
		/// </summary>
		private SerialPortEnum()
		{
			ChangedPorts = new List<ChangedPort>();
			Refresh();
		}

		/// <summary>
		/// Refreshes the serial ports that are available in the system.
		/// </summary>
		public void Refresh()
		{
			// ActivePorts must be filled before the enumeration trees are scanned, because
			// CheckForPort discards any name not in it.
			ListOfPorts.Clear();
			GetSerialPorts();
		}

		/// <summary>
		/// This class returns a list of ports that are active in the system. This list is obtained from the Registry.
		/// </summary>
		/// <returns>A list of active ports within the system. It will return an empty list if an exception is raised.</returns>
		public List<string> GetActivePorts()
		{
			var activePorts = new List<string>();

			const string regKeyName = @"HARDWARE\DEVICEMAP\SERIALCOMM";
			try
			{
				// Open the Registry.
				var usbKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regKeyName, Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);

				// Read the value names.
				if (usbKey != null)
				{
					var keyNames = usbKey.GetValueNames();
					foreach (var keyName in keyNames)
					{
						// Only values named under \Device\ are taken; their data is the port name,
						// such as COM3.
						if (keyName.StartsWith(@"\Device\"))
						{
							var port = usbKey.GetValue(keyName);
							// A non-string value throws here, and the catch ends the scan, so the
							// ports gathered so far are returned.
							activePorts.Add((string)port);
						}
					}
				}
			}
			catch (Exception)
			{
				//ignored
			}

			// Empty when the key is missing or the first read fails.
			return activePorts;
		}

		/// <summary>
		/// This class returns the ports that match the specified type of serial port. The following types are supported:
		/// DataQ Serial Acquisition Unit
		/// Devantech IoT Dongle
        /// Standard Comm Port
        /// 
        /// It will only return information about the ports that are currently active in the system.
		/// </summary>
		/// <param name="_type">The type of port you are looking for.</param>
		/// <returns>An empty list of ports if there are none available, otherwise a list of the com ports.</returns>
		public List<string> GetAvailablePorts(PortTypeEnum _type)
		{
			// Reads only what the last Refresh stored and does not touch the registry. Each port
			// name is held once, so each name appears at most once in the result.
			return  (from x in ListOfPorts.ToList()
				         where x.Value.PortType == _type
				         select x.Value).ToList().Select(y => y.Name).ToList();
		}

		/// <summary>
		/// Looks in the Blue Tooth information and returns the COM ports associated with the Blue Tooth device.
		/// </summary>
		/// <returns>A list of the ports.</returns>
		private List<string> GetBlueToothPorts()
		{
			var btPorts = new List<string>();

			const string regKeyName = @"SYSTEM\CurrentControlSet\Enum\Bluetooth";
			try
			{
				var hklm = Microsoft.Win32.Registry.LocalMachine;
				var usbKey = hklm.OpenSubKey(regKeyName, Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);

				if (usbKey != null)
				{
					var blueToothKeys = usbKey.GetSubKeyNames();
					foreach (var bluetoothKeyName in blueToothKeys)
					{
						var bluetoothKey = hklm.OpenSubKey(regKeyName + "\\" + bluetoothKeyName, Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);
						if (bluetoothKey != null)
						{
							var subKeyNames = bluetoothKey.GetSubKeyNames();
							foreach (var subKeyName in subKeyNames)
							{
								var deviceSubKey = hklm.OpenSubKey(regKeyName + "\\" + bluetoothKeyName + "\\" + subKeyName + @"\Device Parameters", Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);
								if (deviceSubKey != null && deviceSubKey.GetValueNames().Contains("PortName"))
								{
									var port = deviceSubKey.GetValue("PortName");
									btPorts.Add((string)port);
								}
							}
						}
					}
				}
			}
			catch (Exception)
			{
				//ignored
			}

			return btPorts;
		}

		/// <summary>
		/// Gets a list of serial ports.
		/// </summary>
		private void GetSerialPorts()
		{
			// Get the ports that are in the system.
			ActivePorts = GetActivePorts();

            // Now the USB devices with the serial ports.
			GetRegPorts("SYSTEM\\CurrentControlSet\\Enum\\USB");
			// FTDIBUS is scanned after USB, so a port found under both keeps the type found here.
			GetRegPorts("SYSTEM\\CurrentControlSet\\Enum\\FTDIBUS");
        }

		/// <summary>
		/// This method enumerates through a specific registry hierarchy looking for serial ports and then determines what
		/// type of serial port it is. Once the port is found that has a name match in the actively available ports reported
		/// in the system. 
		/// </summary>
		/// <param name="rootKeyName">The key name in the registry to search.</param>
		private void GetRegPorts(string rootKeyName)
		{
			try
			{
				var hklm = Microsoft.Win32.Registry.LocalMachine;
				var usbKey = hklm.OpenSubKey(rootKeyName, Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);
				if (usbKey != null)
				{
					var subKeys = usbKey.GetSubKeyNames();
					foreach (var subKeyName in subKeys)
					{
						// Device keys whose names start with "ROOT" are not searched.
						if (!subKeyName.StartsWith("ROOT"))
						{
							var deviceKey = hklm.OpenSubKey(rootKeyName + "\\" + subKeyName, Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);
							if (deviceKey != null)
							{
								var subSubKeyNames = deviceKey.GetSubKeyNames();
								foreach (var subSubKeyName in subSubKeyNames)
								{
									// The DataQ device is the one that has a device directory.
									if (subSubKeyName == "0000" || subSubKeyName.Contains('&') || subKeyName == "VID_04D8&PID_FFEE")
									{
										// Instance keys named "0000", keys containing '&', or any
										// key under that one VID/PID parent are opened and
										// checked. Otherwise the parent device key is checked
										// instead, once per instance key. The repeats store the
										// same entry again.
										var subDeviceKey = hklm.OpenSubKey(
											rootKeyName + "\\" + subKeyName + "\\" + subSubKeyName,
											Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree
										);
                                        // If the key cannot be opened this is null, and
                                        // CheckForPort's own catch drops it without stopping the
                                        // scan.
                                        CheckForPort(subDeviceKey);
									}
									else
									{
										CheckForPort(deviceKey);
									}
								}
							}
						}
					}
				}
			}
			catch (Exception)
			{
				//ignored
			}
		}

		/// <summary>
		/// This method is called for each key within Composite items.
		/// </summary>
		/// <param name="key">The sub key item.</param>
		private void CheckForPort(Microsoft.Win32.RegistryKey key)
		{
			// Test what the name is.
			try
			{
				// Assume a bad port.
				var portType = PortTypeEnum.NotACommPort;
				var portName = "";

				// Grab the friendly name.
				var keyNames = key.GetValueNames();
				// Without a FriendlyName the type stays NotACommPort and nothing is stored.
				if (keyNames.Contains("FriendlyName"))
				{
					// DataQ adapters models before 4108 only returned com ports when the device is open. 
					var friendlyName = (string)key.GetValue("FriendlyName");

					// Parse the name to see if it might be a DataQ unit. We can get more information from within the DataQ unit once we have
					// a genuine port.
					if (friendlyName.StartsWith("DATAQ"))
					{
						var names = friendlyName.Split('(', ')');
						// Splitting on both brackets gives three parts only for a single bracketed
						// name, e.g. "DATAQ DI-1100 (COM5)" gives "DATAQ DI-1100 ", "COM5" and "".
						// Names with more or no brackets are skipped.
						if (names.Count() == 3)
						{
							portName = names[1];
							portType = PortTypeEnum.DataQ;
						}
					}
					// The DI-4108 goes to case "VID_04D8&PID_FFEE" also. 
					else if (friendlyName.StartsWith("Communications Port") || friendlyName.StartsWith("USB Serial Port") || friendlyName.Contains("USB-to-Serial"))
					{
                        // This could be a DataQ unit, a Devantech Dongle, or another serial unit.
						var names = friendlyName.Split('(', ')');
						// Same three-part rule as the DataQ branch, so "USB Serial Port (COM7)"
						// yields "COM7".
						if (names.Count() == 3)
						{
							portName = names[1];
							portType = PortTypeEnum.CommPort;
						}
					}
				}

				// Check for a Devantech dongle.
				if (portType == PortTypeEnum.CommPort && keyNames.Contains("Mfg") && ((string)key.GetValue("Mfg")).Contains("Devantech Ltd"))
				{
					// Only a port already typed as CommPort can become Devantech; a DataQ port
					// keeps its type even if Mfg names Devantech. Only names also in ActivePorts
					// are stored, and a later match for the same name overwrites the earlier type.
					portType = PortTypeEnum.Devantech;
				}

				// Are we to support this port and is it currently in the system.
				if (portType != PortTypeEnum.NotACommPort && ActivePorts.Contains(portName))
				{
					// Output the port.
					ListOfPorts[portName] = new SerPort(portName, portType);
				}
            }
			catch (Exception)
			{
				//ignored
			}
		}

		// This structure is used to determine if a serial port has been removed or added to the system.
		public class ChangedPort
		{
			public string PortName { get; set; }
			public bool Added;
		}

		// This structure is used to keep track of singleton instances of each port and what type they are in the system.
		private class SerPort
		{
			public string Name { get; set;  }
			public PortTypeEnum PortType { get; set;  }

			public SerPort(string _name, PortTypeEnum _type)
			{
				Name = _name;
				PortType = _type;
			}
		}

		// The states a serial port can be in.
		private enum SpStateEnum { Disconnected, Available, NotAvailable }
	}
}
