/*
 * Lists the machine's serial ports whose names start with COM. Where a Plug and Play device name
 * read through WMI mentions a port, that device name becomes the port's friendly name. Any
 * exception, such as WMI being unavailable, ends the work silently and returns what was collected
 * so far, so ports can come back with FriendlyName equal to PortName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Management;

namespace Lanlara.Xml
{
    public class COMPortInfo
    {
        public static COMPortInfo[] GetCOMPortInformation()
        {
            List<COMPortInfo> list = new List<COMPortInfo>();

            try
            {
                string[] existedPorts = SerialPort.GetPortNames();

                foreach (var e in existedPorts)
                {
                    var port = new COMPortInfo();
                    // Names not starting with COM are dropped; a kept port starts with its own
                    // name as its friendly name.
                    if (e.StartsWith("COM"))
                    {
                        port.PortName = e;
                        port.FriendlyName = e;
                        list.Add(port);
                    }
                }

                string[] usbDevices = GetUSBCOMDevices();
                foreach (var device in usbDevices)
                {
                    // The +1 makes p point just past the '('. For "USB Serial Port (COM3)" the '('
                    // is at 16, so p is 17, r is 21, devicePort is "COM3", and the friendly name
                    // is "USB Serial Port " with its trailing space.
                    int p = device.IndexOf("(COM", System.StringComparison.Ordinal) + 1;
                    if (p >= 0)
                    {
                        int r = device.IndexOf(")", p + 3, System.StringComparison.Ordinal);
                        if (r >= 0)
                        {
                            string devicePort = device.Substring(p, r - p);

                            // Every listed port with that name takes the device text before the
                            // '('; a device whose port is not listed changes nothing.
                            for (int j = 0; j < list.Count; j++)
                                if (list[j].PortName == devicePort)
                                    list[j].FriendlyName = device.Substring(0, p - 1);

                        }
                    }
                }
            }
            catch { }

            return list.ToArray();
        }

        private static string[] GetUSBCOMDevices()
        {
            List<string> deviceNames = new List<string>();
           
            ManagementObjectSearcher searcher =
               new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity");
 
            foreach (ManagementObject queryObj in searcher.Get())
            {
                object pnpDeviceId = queryObj["Name"];
                string deviceName = pnpDeviceId != null ? pnpDeviceId.ToString() : "";
                if (deviceName.Contains("(COM"))
                    deviceNames.Add(deviceName);

            }

            // Duplicate device names are removed and the rest are sorted with the default string
            // comparer.
            return deviceNames.Distinct().OrderBy(s => s).ToArray();
        }

      public string PortName;
      public string FriendlyName;
    }
}
