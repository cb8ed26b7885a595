/*
 * Reads the SetupAPI registry properties of one device, given its device instance id, into a
 * dictionary keyed by HSSetupDiGetDeviceRegistryPropertyEnum. The method builds an empty device
 * info list, opens the device into it, and asks for each enum member twice: first for its size,
 * then for its value. String values are decoded and REG_MULTI_SZ values are split into arrays. A
 * missing device or any exception yields null, which IsSupportedSmartCardReader turns into
 * SCARD_E_READER_UNSUPPORTED. The list is destroyed in finally whenever it was created.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace HSUtils
{
    /// <summary>
    /// Reads a device's registry properties through SetupAPI (setupapi.dll)
    /// </summary>
    public static class HSSetupDiUtils
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// SetupDiCreateDeviceInfoList returns -1 on failure, and the same value is used as the
        /// start value, so finally destroys only a list that really exists.
        /// </summary>
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        /// <summary>
        /// Win32 error 122 is the expected answer to the size-only call for a property that exists.
        /// </summary>
        private const int ERROR_INSUFFICIENT_BUFFER = 122;
        /// <summary>
        /// REG_MULTI_SZ holds null-terminated strings one after another, ended by an extra null.
        /// </summary>
        private const uint REG_MULTI_SZ = 7;

        /// <summary>
        /// The sequential layout has to match the native struct, whose cbSize must equal its own
        /// size before SetupDiOpenDeviceInfo accepts it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        /// <summary>
        /// SetLastError = true is what lets Marshal.GetLastWin32Error read the error of these
        /// calls.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiCreateDeviceInfoList(IntPtr ClassGuid, IntPtr hwndParent);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SetupDiOpenDeviceInfo(IntPtr DeviceInfoSet, string DeviceInstanceId, IntPtr hwndParent, uint OpenFlags, ref SP_DEVINFO_DATA DeviceInfoData);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SetupDiGetDeviceRegistryProperty(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, HSSetupDiGetDeviceRegistryPropertyEnum Property, out uint PropertyRegDataType, byte[] PropertyBuffer, uint PropertyBufferSize, out uint RequiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        /// <summary>
        /// Opens a device by its instance id and reads the properties of HSSetupDiGetDeviceRegistryPropertyEnum that it has
        /// </summary>
        /// <param name="deviceInstanceId">The device instance id</param>
        /// <returns>The properties (REG_SZ as string, REG_MULTI_SZ as string[]), or null where no such device exists</returns>
        public static Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object> GetDeviceRegistryProperties(string deviceInstanceId)
        {
            Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object> properties = null;
            IntPtr hDevInfo = INVALID_HANDLE_VALUE;
            SP_DEVINFO_DATA devInfoData = new SP_DEVINFO_DATA();
            // The CharSet.Auto calls take UTF-16 on Windows and UTF-8 elsewhere
            Encoding charEncoding = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? Encoding.Unicode : Encoding.UTF8;

            try
            {
                hDevInfo = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
                if (hDevInfo == INVALID_HANDLE_VALUE)
                {
                    throw new InvalidOperationException($"SetupDiCreateDeviceInfoList failed - {Marshal.GetLastWin32Error()}");
                }

                // The struct takes 32 bytes in a 64-bit process (4 + 16 + 4, then the pointer
                // aligned to offset 24) and 28 bytes in a 32-bit one.
                devInfoData.cbSize = (uint)Marshal.SizeOf(devInfoData);
                // A device that cannot be opened only logs a warning and leaves properties null.
                if (!SetupDiOpenDeviceInfo(hDevInfo, deviceInstanceId, IntPtr.Zero, 0, ref devInfoData))
                {
                    _logger.Warn($"No device '{deviceInstanceId}' - {Marshal.GetLastWin32Error()}");
                }
                else
                {
                    properties = new Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object>();
                    // Properties the device lacks are skipped, so the dictionary may hold fewer
                    // than the enum's 11 members.
                    foreach (HSSetupDiGetDeviceRegistryPropertyEnum property in Enum.GetValues(typeof(HSSetupDiGetDeviceRegistryPropertyEnum)))
                    {
                        // The first call asks for the size only; a property the device lacks fails with another error
                        if (!SetupDiGetDeviceRegistryProperty(hDevInfo, ref devInfoData, property, out uint regDataType, null, 0, out uint requiredSize) && Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER)
                        {
                            continue;
                        }

                        byte[] buffer = new byte[requiredSize];
                        // If the second call fails, that property is silently left out.
                        if (SetupDiGetDeviceRegistryProperty(hDevInfo, ref devInfoData, property, out regDataType, buffer, requiredSize, out requiredSize))
                        {
                            // Example: the bytes of "A\0B\0\0" trim to "A\0B", which splits to
                            // ["A", "B"].
                            string value = charEncoding.GetString(buffer).TrimEnd('\0');
                            properties[property] = (regDataType == REG_MULTI_SZ) ? (object)value.Split('\0') : value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failed list creation, gives the same null as a device
                // that was not found.
                properties = null;
                _logger.Error($"Exception occurred: {ex.Message}");
            }
            finally
            {
                if (hDevInfo != INVALID_HANDLE_VALUE)
                {
                    SetupDiDestroyDeviceInfoList(hDevInfo);
                }
            }
            return properties;
        }
    }
}
