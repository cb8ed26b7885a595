using HSUtils;
using NLog;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace HSWinSCard
{
    /// <summary>
    /// The calls into Windows' smart card service (winscard.dll) and the helpers built on them
    /// </summary>
    public static class WinSCard
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        // MAX_DEVICE_ID_LEN of cfgmgr32.h
        private const int MaxDeviceIdLength = 200;

        [DllImport("winscard.dll")]
        public static extern SCardFunctionReturnCodes SCardEstablishContext(SCardScope dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

        [DllImport("winscard.dll")]
        public static extern SCardFunctionReturnCodes SCardReleaseContext(IntPtr hContext);

        [DllImport("winscard.dll", CharSet = CharSet.Auto)]
        public static extern SCardFunctionReturnCodes SCardListReaders(IntPtr hContext, string mszGroups, ref IntPtr mszReaders, ref uint pcchReaders);

        [DllImport("winscard.dll")]
        public static extern SCardFunctionReturnCodes SCardFreeMemory(IntPtr hContext, IntPtr pvMem);

        [DllImport("winscard.dll", CharSet = CharSet.Auto)]
        public static extern SCardFunctionReturnCodes SCardGetStatusChange(IntPtr hContext, uint dwTimeout, [In, Out] SCARD_READERSTATE[] rgReaderStates, uint cReaders);

        [DllImport("winscard.dll", CharSet = CharSet.Auto)]
        public static extern SCardFunctionReturnCodes SCardConnect(IntPtr hContext, string szReader, SCardShareMode dwShareMode, SCardPreferredProtocols dwPreferredProtocols, out IntPtr phCard, out SCardPreferredProtocols pdwActiveProtocol);

        [DllImport("winscard.dll")]
        public static extern SCardFunctionReturnCodes SCardDisconnect(IntPtr hCard, SCardDisposition dwDisposition);

        [DllImport("winscard.dll", CharSet = CharSet.Auto)]
        public static extern SCardFunctionReturnCodes SCardStatus(IntPtr hCard, IntPtr mszReaderNames, ref uint pcchReaderLen, out uint pdwState, out uint pdwProtocol, byte[] pbAtr, ref uint pcbAtrLen);

        [DllImport("winscard.dll", CharSet = CharSet.Auto)]
        public static extern SCardFunctionReturnCodes SCardGetReaderDeviceInstanceId(IntPtr hContext, string szReaderName, StringBuilder szDeviceInstanceId, ref uint pcchDeviceInstanceId);

        /// <summary>
        /// Checks that the reader stands for a device that SetupAPI knows, and reads that device's registry properties
        /// </summary>
        /// <param name="hContext">The context of the smart card operation</param>
        /// <param name="readerName">Name of the reader</param>
        /// <param name="isSupported">Set when the reader can be used</param>
        /// <param name="hwProperties">The device's registry properties, null when there are none</param>
        /// <returns>Success, SCARD_E_UNSUPPORTED_FEATURE for a reader without device (still supported), SCARD_E_READER_UNSUPPORTED for a device SetupAPI does not know, or the WinSCard error code</returns>
        public static SCardFunctionReturnCodes IsSupportedSmartCardReader(IntPtr hContext, string readerName, ref bool isSupported, out Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object> hwProperties)
        {
            return IsSupportedSmartCardReader(hContext, readerName, ref isSupported, out hwProperties, out string deviceInstanceId);
        }

        /// <summary>
        /// As IsSupportedSmartCardReader above, also handing back the reader's device instance id
        /// </summary>
        internal static SCardFunctionReturnCodes IsSupportedSmartCardReader(IntPtr hContext, string readerName, ref bool isSupported, out Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object> hwProperties, out string deviceInstanceId)
        {
            SCardFunctionReturnCodes scResult = SCardFunctionReturnCodes.Success;
            StringBuilder instanceId = new StringBuilder(MaxDeviceIdLength);
            uint instanceIdLength = MaxDeviceIdLength;

            isSupported = false;
            hwProperties = null;
            deviceInstanceId = null;

            try
            {
                scResult = SCardGetReaderDeviceInstanceId(hContext, readerName, instanceId, ref instanceIdLength);
                if (scResult == SCardFunctionReturnCodes.SCARD_E_UNSUPPORTED_FEATURE)
                {
                    // The reader names no device: it is still used, only without hardware properties
                    isSupported = true;
                }
                else if (scResult == SCardFunctionReturnCodes.Success)
                {
                    deviceInstanceId = instanceId.ToString();
                    hwProperties = HSSetupDiUtils.GetDeviceRegistryProperties(deviceInstanceId);
                    if (hwProperties == null)
                    {
                        scResult = SCardFunctionReturnCodes.SCARD_E_READER_UNSUPPORTED;
                    }
                    else
                    {
                        isSupported = true;
                    }
                }
                else
                {
                    _logger.Error($"SCardGetReaderDeviceInstanceId failed for reader '{readerName}' - {WinScardErrorString(scResult)}");
                }
            }
            catch (Exception ex)
            {
                isSupported = false;
                scResult = SCardFunctionReturnCodes.SCARD_F_INTERNAL_ERROR;
                _logger.Error($"Exception occurred: {ex.Message}");
            }
            return scResult;
        }

        /// <summary>
        /// Tells whether a card is in the reader
        /// </summary>
        /// <param name="readerName">Name of the reader</param>
        /// <param name="isSmartCardInReader">Set when a card is present</param>
        /// <returns>Success or the smart card error code</returns>
        public static SCardFunctionReturnCodes IsSmartCardPresent(string readerName, ref bool isSmartCardInReader)
        {
            SCardFunctionReturnCodes scResult = SCardFunctionReturnCodes.Success;
            IntPtr hContext = IntPtr.Zero;
            SCARD_READERSTATE[] readerStates = new SCARD_READERSTATE[1];

            isSmartCardInReader = false;

            try
            {
                scResult = SCardEstablishContext(SCardScope.SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out hContext);
                if (scResult != SCardFunctionReturnCodes.Success)
                {
                    throw new SCardException("SCardEstablishContext failed", scResult);
                }

                // An unaware current state makes SCardGetStatusChange report the reader's state at once
                readerStates[0].szReader = readerName;
                readerStates[0].dwCurrentState = (uint)SCardReaderStates.SCARD_STATE_UNAWARE;
                scResult = SCardGetStatusChange(hContext, 0, readerStates, 1);
                if (scResult != SCardFunctionReturnCodes.Success)
                {
                    throw new SCardException("SCardGetStatusChange failed", scResult);
                }

                isSmartCardInReader = (readerStates[0].dwEventState & (uint)SCardReaderStates.SCARD_STATE_PRESENT) == (uint)SCardReaderStates.SCARD_STATE_PRESENT;
            }
            catch (SCardException sce)
            {
                scResult = sce.returnCode;
                _logger.Error($"Smart Card Exception occurred: {sce.Message} - {WinScardErrorString(scResult)}");
            }
            catch (Exception ex)
            {
                scResult = SCardFunctionReturnCodes.SCARD_F_INTERNAL_ERROR;
                _logger.Error($"Exception occurred: {ex.Message}");
            }
            finally
            {
                if (hContext != IntPtr.Zero)
                {
                    SCardFunctionReturnCodes resCode = SCardReleaseContext(hContext);
                    if (resCode != SCardFunctionReturnCodes.Success)
                    {
                        _logger.Error($"Failed during SCardReleaseContext - {WinScardErrorString(resCode)}");
                    }
                }
            }
            return scResult;
        }

        /// <summary>
        /// A readable text for a WinSCard code
        /// </summary>
        /// <param name="code">The code</param>
        /// <returns>The code's name</returns>
        public static string WinScardErrorString(SCardFunctionReturnCodes code)
        {
            return code.ToString();
        }
    }
}
