using HSUtils;
using NLog;
using System;
using System.Collections.Generic;

namespace HSWinSCard
{
    /// <summary>
    /// A reader and the card in it, as handed to the OnRequiredSmartCardDetectedDelegate callbacks
    /// </summary>
    public class SCardReaderAttribs
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        // MAX_ATR_SIZE of winscard.h
        private const int MaxATRSize = 36;

        /// <summary>Name of the reader</summary>
        public string CardReaderName { get; set; }

        /// <summary>ATR of the card in the reader, as read by UpdateSmartCardDetails</summary>
        public byte[] RawCardATR { get; set; }

        /// <summary>Device instance id of the reader, null when it names none</summary>
        public string DeviceInstanceId { get; private set; }

        /// <summary>Registry properties of the reader's device, null when there are none</summary>
        public Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object> HWProperties { get; private set; }

        /// <summary>
        /// Reads the reader's device instance id and device properties
        /// </summary>
        /// <param name="hContext">The context of the smart card operation</param>
        /// <returns>The code of IsSupportedSmartCardReader</returns>
        public SCardFunctionReturnCodes UpdateDeviceInfo(IntPtr hContext)
        {
            bool isSupported = false;
            SCardFunctionReturnCodes scResult = WinSCard.IsSupportedSmartCardReader(hContext, CardReaderName, ref isSupported, out Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object> hwProperties, out string deviceInstanceId);

            DeviceInstanceId = deviceInstanceId;
            HWProperties = hwProperties;
            return scResult;
        }

        /// <summary>
        /// Reads the ATR of the connected card into RawCardATR
        /// </summary>
        /// <param name="hCard">The connected card</param>
        /// <returns>Success, the code of SCardStatus, or SCARD_F_INTERNAL_ERROR</returns>
        public SCardFunctionReturnCodes UpdateSmartCardDetails(IntPtr hCard)
        {
            SCardFunctionReturnCodes scResult = SCardFunctionReturnCodes.Success;
            byte[] atr = new byte[MaxATRSize];
            uint atrLength = MaxATRSize;
            uint readerNamesLength = 0;

            try
            {
                scResult = WinSCard.SCardStatus(hCard, IntPtr.Zero, ref readerNamesLength, out uint state, out uint protocol, atr, ref atrLength);
                if (scResult != SCardFunctionReturnCodes.Success)
                {
                    throw new SCardException("SCardStatus failed", scResult);
                }

                RawCardATR = new byte[atrLength];
                Array.Copy(atr, RawCardATR, atrLength);
            }
            catch (SCardException sce)
            {
                scResult = sce.returnCode;
                _logger.Error($"Smart Card Exception occurred: {sce.Message} - {WinSCard.WinScardErrorString(scResult)}");
            }
            catch (Exception ex)
            {
                scResult = SCardFunctionReturnCodes.SCARD_F_INTERNAL_ERROR;
                _logger.Error($"Exception occurred: {ex.Message}");
            }
            return scResult;
        }
    }
}
