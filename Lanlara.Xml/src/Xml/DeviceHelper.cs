/*
 * Builds a SetupAPI device information set of the present devices of one setup class and walks it
 * by index until enumeration stops. With an instance ID it skips every device whose ID does not
 * match. For each device it keeps, it installs property-change parameters and calls the class
 * installer to switch the device's state. The set is destroyed in a finally block once it has been
 * created.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Lanlara.Xml
{
    /// <summary>
    /// Enables or disables devices of a Windows device setup class through the SetupAPI, as the
    /// Device Manager does. Where setupapi.dll is absent the call throws and the caller logs it.
    /// </summary>
    public static class DeviceHelper
    {
        /// <summary>
        /// Restricts the set to devices currently present in the system.
        /// </summary>
        private const int DIGCF_PRESENT = 0x02;
        private const int DIF_PROPERTYCHANGE = 0x12;
        private const int DICS_ENABLE = 1;
        private const int DICS_DISABLE = 2;
        /// <summary>
        /// Applies the state change in all hardware profiles, so HwProfile is left at zero.
        /// </summary>
        private const int DICS_FLAG_GLOBAL = 1;

        /// <summary>
        /// cbSize must hold the structure's size before enumeration, or SetupDiEnumDeviceInfo
        /// fails.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVINFO_DATA
        {
            public int cbSize;
            public Guid ClassGuid;
            public int DevInst;
            public IntPtr Reserved;
        }

        /// <summary>SP_PROPCHANGE_PARAMS, beginning with its SP_CLASSINSTALL_HEADER</summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SP_PROPCHANGE_PARAMS
        {
            /// <summary>
            /// cbSize and InstallFunction together form the class-install header that starts the
            /// structure.
            /// </summary>
            public int cbSize;
            public int InstallFunction;
            public int StateChange;
            public int Scope;
            public int HwProfile;
        }

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, IntPtr enumerator, IntPtr hwndParent, int flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, int memberIndex, ref SP_DEVINFO_DATA deviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool SetupDiGetDeviceInstanceId(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData,
            StringBuilder deviceInstanceId, int deviceInstanceIdSize, out int requiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiSetClassInstallParams(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData,
            ref SP_PROPCHANGE_PARAMS classInstallParams, int classInstallParamsSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiCallClassInstaller(int installFunction, IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

        /// <summary>
        /// Enables or disables the present devices of the setup class, or with an instance ID only
        /// that device.
        /// </summary>
        public static void SetDeviceEnabled(Guid classGuid, string instanceId, bool enable)
        {
            IntPtr deviceInfoSet = SetupDiGetClassDevs(ref classGuid, IntPtr.Zero, IntPtr.Zero, DIGCF_PRESENT);
            // Minus one is INVALID_HANDLE_VALUE, the failure result of SetupDiGetClassDevs.
            if (deviceInfoSet == new IntPtr(-1))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                var data = new SP_DEVINFO_DATA();
                data.cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
                // Enumeration stops at the first index for which the call returns false, normally
                // one past the last device; the same data structure is reused for every index.
                for (int i = 0; SetupDiEnumDeviceInfo(deviceInfoSet, i, ref data); i++)
                {
                    if (instanceId != null)
                    {
                        // An ID longer than the 512-character buffer makes the call fail, and that
                        // device is skipped.
                        var id = new StringBuilder(512);
                        int size;
                        // IDs are compared ordinally and case-insensitively.
                        if (!SetupDiGetDeviceInstanceId(deviceInfoSet, ref data, id, id.Capacity, out size)
                            || !string.Equals(id.ToString(), instanceId, StringComparison.OrdinalIgnoreCase))
                            continue;
                    }

                    var change = new SP_PROPCHANGE_PARAMS();
                    // The header size is 8 (two ints), while the size of the whole structure goes
                    // to SetupDiSetClassInstallParams as its own argument.
                    change.cbSize = 8; // the size of SP_CLASSINSTALL_HEADER
                    change.InstallFunction = DIF_PROPERTYCHANGE;
                    change.StateChange = enable ? DICS_ENABLE : DICS_DISABLE;
                    change.Scope = DICS_FLAG_GLOBAL;
                    // A failure on any device throws at once; devices already changed stay changed
                    // and later ones are not reached.
                    if (!SetupDiSetClassInstallParams(deviceInfoSet, ref data, ref change, Marshal.SizeOf(typeof(SP_PROPCHANGE_PARAMS)))
                        || !SetupDiCallClassInstaller(DIF_PROPERTYCHANGE, deviceInfoSet, ref data))
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                // Runs on success and on exceptions alike, releasing the set SetupDiGetClassDevs
                // returned.
                SetupDiDestroyDeviceInfoList(deviceInfoSet);
            }
        }
    }
}
