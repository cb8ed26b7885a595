/*
 * Wraps the PC/SC WinSCard API for two jobs: enumerating attached smart card readers, and opening
 * one named reader to read the card inside it. The enumerator works on a context the caller
 * supplies. It parses the reader multi-string and sorts each name into three caller-owned lists:
 * active, detected and ignored. It reports each accepted reader through a caller callback. The two
 * card methods each establish their own context, poll the reader once, connect, load the card
 * details and hand them to a caller callback that builds a configuration container. Every method
 * reports its outcome as a SCardFunctionReturnCodes value rather than throwing, and releases
 * native handles in its finally block.
 */
using HSWinSCard;
using HSUtils;
using NLog;
using SmartCardInfo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace HSWinSCardUtils
{
    /// <summary>
    /// Callback invoked after a card has been connected and its details loaded. Return Success and
    /// set outSCConfigCont to accept the card; any other code is turned into an exception by the
    /// caller and becomes the method's result.
    /// </summary>
    public delegate SCardFunctionReturnCodes OnRequiredSmartCardDetectedDelegate(byte[] ATR, SCardReaderAttribs cardReaderAttribs, out SmartCardConfigContainer outSCConfigCont);

    /// <summary>
    /// Callback invoked once for each supported reader that passes the card-presence filter.
    /// Returning false keeps the reader out of the active list, but it is still recorded as
    /// detected.
    /// </summary>
    public delegate bool OnSmartCardReaderDetectedDelegate(string readerName, Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object> hwProperties);

    /// <summary>
    /// Holds no state apart from the logger. The card methods open and release their own context
    /// and card handles on every call, so calls do not depend on each other.
    /// </summary>
    public static class WinSCardUtils
    {
        /// <summary>
        /// Used only by the cleanup paths; the other log lines fetch the class logger again at the
        /// call site.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Enumerates the Smart Card readers and pass the information to caller
        /// </summary>
        /// <param name="hContext">The context of the smart card operation</param>
        /// <param name="withSmartCard">Flag to enumerate smart card readers with smart card inserted</param>
        /// <param name="onReaderDetected">Callback to "be informed" of the completion of a smart card reader detection</param>
        /// <param name="activeReaderNames">List of names of smart card readers that are active</param>
        /// <param name="detectedReaderNames">List of names of smart card readers detected</param>
        /// <param name="ignoredReaderNames">List of names of smart card readers detected but not supported</param>
        /// <returns>Success or the smart card error code</returns>
        public static SCardFunctionReturnCodes GetListOfAttachedSmartCardReaders(IntPtr hContext, bool withSmartCard, OnSmartCardReaderDetectedDelegate onReaderDetected, ref List<string> activeReaderNames, ref List<string> detectedReaderNames, ref List<string> ignoredReaderNames)
        {
            // Stays Success unless a WinSCard call or an exception changes it. It is reassigned
            // for each reader in the loop, so the returned value reflects the last call made or
            // the failure that ended the walk.
            SCardFunctionReturnCodes scardResult = SCardFunctionReturnCodes.Success;
            string readerName = string.Empty;
            IntPtr readerNameList = IntPtr.Zero;
            uint pcchReaders = 0;
            int remainingListSize = 0;
            int nameEndIndex = -1;
            // Separator and terminator of the reader multi-string: each name ends with one NUL and
            // the list ends with an extra NUL.
            char NULL = '\0';
            bool isIgnoredReader = false;

            try
            {
                // A zero context returns SCARD_E_INVALID_PARAMETER through the catch block before
                // any list is touched, so all three ref lists keep their incoming contents.
                if (hContext == IntPtr.Zero)
                {
                    throw new SCardException("Smart Card context is invalid", SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                }

                // Passing uint.MaxValue (SCARD_AUTOALLOCATE in PC/SC) makes WinSCard allocate the
                // reader buffer itself. That buffer must go back through SCardFreeMemory in the
                // finally block.
                pcchReaders = uint.MaxValue;
                // The detected list is rebuilt on every call. The active and ignored lists are
                // only created when null, so they carry over between calls.
                if (detectedReaderNames != null)
                {
                    detectedReaderNames.Clear();
                }
                else
                {
                    detectedReaderNames = new List<string>();
                }

                // A null group argument asks for readers in every group. On success readerNameList
                // points to a buffer allocated by WinSCard, and pcchReaders holds its length in
                // characters, including both terminating NULs.
                scardResult = WinSCard.SCardListReaders(hContext, null, ref readerNameList, ref pcchReaders);
                if (scardResult == SCardFunctionReturnCodes.Success)
                {
                    // Passing the explicit length keeps the embedded NULs in the managed string;
                    // without it, marshalling would stop at the first name.
                    string readerList = Marshal.PtrToStringAuto(readerNameList, (int)pcchReaders);
                    remainingListSize = (int)pcchReaders;

                    // Names already present here from an earlier call skip the support check below
                    // but are still added to the detected list.
                    if (activeReaderNames == null)
                    {
                        activeReaderNames = new List<string>();
                    }

                    readerName = null;
                    // Example: the buffer "A\0BC\0\0" has length 6. Pass one takes "A" and leaves
                    // 4 characters, "BC\0\0". Pass two takes "BC" and leaves "\0", so the loop
                    // ends on the final terminator.
                    while (readerList[0] != NULL)
                    {
                        isIgnoredReader = false;
                        nameEndIndex = readerList.IndexOf(NULL);
                        readerName = readerList.Substring(0, nameEndIndex);

                        // Subtracts the name plus its NUL so the Substring below takes exactly the
                        // rest of the buffer.
                        remainingListSize -= readerName.Length + 1;

                        // A reader already on the ignored list is skipped entirely: it is neither
                        // checked nor counted as detected.
                        if (!(ignoredReaderNames?.Count > 0 && ignoredReaderNames.Contains(readerName)))
                        {
                            if (!activeReaderNames.Contains(readerName))
                            {
                                bool isSupportedSCReader = false;
                                bool isSmartCardInReader = false;
                                Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object> readerHWProperties = null;

                                LogManager.GetCurrentClassLogger()?.Debug($"Detected presence of Smart Card Reader '{readerName}'.");
                                // Checks whether the reader is supported and returns its hardware
                                // registry properties. Those properties are passed unchanged to
                                // onReaderDetected.
                                scardResult = WinSCard.IsSupportedSmartCardReader(hContext, readerName, ref isSupportedSCReader, out readerHWProperties);

                                // A reader counts as usable only when the flag is true and the
                                // call returned one of three codes. UNSUPPORTED_FEATURE and
                                // INVALID_ATR are accepted so that a reader that is supported but
                                // holds an odd or unreadable card is not dropped.
                                if ((scardResult == SCardFunctionReturnCodes.Success || scardResult == SCardFunctionReturnCodes.SCARD_E_UNSUPPORTED_FEATURE || scardResult == SCardFunctionReturnCodes.SCARD_E_INVALID_ATR) && isSupportedSCReader)
                                {
                                    if (withSmartCard)
                                    {
                                        // A failed presence check throws and ends the whole
                                        // enumeration. Readers processed before it stay in the
                                        // lists, and the failing code is returned.
                                        scardResult = WinSCard.IsSmartCardPresent(readerName, ref isSmartCardInReader);
                                        if (scardResult != SCardFunctionReturnCodes.Success)
                                        {
                                            throw new SCardException("IsSmartCardPresent failed", scardResult);
                                        }
                                    }

                                    // When withSmartCard is false every supported reader
                                    // qualifies; otherwise only readers that currently hold a card
                                    // do.
                                    if (!withSmartCard || (withSmartCard && isSmartCardInReader))
                                    {
                                        if (onReaderDetected != null)
                                        {
                                            // The callback acts as a veto: a false return only
                                            // logs a warning, and the walk moves on to the next
                                            // name.
                                            if (!onReaderDetected(readerName, readerHWProperties))
                                            {
                                                LogManager.GetCurrentClassLogger()?.Warn($"onReaderDetected failed for reader '{readerName}'");
                                            }
                                            else
                                            {
                                                activeReaderNames.Add(readerName);
                                            }
                                        }
                                        else
                                        {
                                            activeReaderNames.Add(readerName);
                                        }
                                    }
                                }
                                else if (scardResult == SCardFunctionReturnCodes.SCARD_E_READER_UNSUPPORTED || scardResult == SCardFunctionReturnCodes.Success)
                                {
                                    if (ignoredReaderNames == null)
                                    {
                                        ignoredReaderNames = new List<string>();
                                    }
                                    // A reader reported as unsupported is remembered, so later
                                    // calls skip it at the ignored-list check above. It is also
                                    // kept out of this call's detected list.
                                    ignoredReaderNames.Add(readerName);
                                    isIgnoredReader = true;
                                }
                            }

                            // Covers supported readers, already-active readers and readers whose
                            // support check returned another error code; all of them count as
                            // detected.
                            if (!isIgnoredReader)
                            {
                                detectedReaderNames.Add(readerName);
                            }
                        }
                        // Drops the processed name and its NUL. The remaining string always starts
                        // with either the next name or the final NUL.
                        readerList = readerList.Substring(nameEndIndex + 1, remainingListSize);
                    }
                }
            }
            catch (SCardException sce)
            {
                // Failures raised deliberately above carry their own WinSCard code, and that code
                // becomes the method result.
                scardResult = sce.returnCode;
                LogManager.GetCurrentClassLogger()?.Error($"Smart Card Exception occurred: {sce.Message}");
            }
            catch (Exception ex)
            {
                // An unexpected exception keeps any error code already set; only a result that is
                // still Success is replaced with SCARD_F_INTERNAL_ERROR.
                if (scardResult == SCardFunctionReturnCodes.Success) scardResult = SCardFunctionReturnCodes.SCARD_F_INTERNAL_ERROR;
                LogManager.GetCurrentClassLogger()?.Error($"Exception occurred: {ex.Message}");
            }
            finally
            {
                // Runs on every path, including exceptions, because the reader buffer was
                // allocated by WinSCard and cannot be released by the garbage collector.
                if ((hContext != IntPtr.Zero) && (readerNameList != IntPtr.Zero))
                {
                    SCardFunctionReturnCodes freeResult = SCardFunctionReturnCodes.Success;

                    freeResult = WinSCard.SCardFreeMemory(hContext, readerNameList );
                    if (freeResult != SCardFunctionReturnCodes.Success)
                    {
                        LogManager.GetCurrentClassLogger()?.Error($"Failed during SCardFreeMemory - {WinSCard.WinScardErrorString(freeResult)}");
                        // A failure to free is returned only if nothing else failed first, so the
                        // original error is never hidden.
                        if (scardResult == SCardFunctionReturnCodes.Success)
                        {
                            scardResult = freeResult;
                        }
                    }
                }
            }
            return scardResult;
        }

        /// <summary>
        /// Checks whether readerName holds a card whose ATR equals the given bytes exactly. If it
        /// does, the callback builds the config container, and the container's tag is set to the
        /// reader attributes. Returns SCARD_E_UNKNOWN_CARD on an ATR mismatch and
        /// SCARD_E_NO_SMARTCARD when no card is seen. Any failure returns its own code, and the
        /// container stays null.
        /// </summary>
        public static SCardFunctionReturnCodes GetSmartCardConfigContainerForReaderWithSpeificSmartCardATR(string readerName, byte[] ATR, out SmartCardConfigContainer SCConfigCont, OnRequiredSmartCardDetectedDelegate onRequiredSmartCardDetected)
        {
            SCardFunctionReturnCodes scResult = SCardFunctionReturnCodes.Success;
            IntPtr hContext = IntPtr.Zero;
            SCardReaderAttribs cardReaderAttribs = null;
            uint scReaderCount = 1;
            // SCardGetStatusChange takes its timeout in milliseconds, so the reader is polled once
            // for at most 100 ms; the method does not wait for a card to be inserted.
            uint dwTimeout = 100;
            SCARD_READERSTATE[] readerStates = null;
            uint lastReaderState = 0;
            SCardPreferredProtocols ePreferredProtocols = SCardPreferredProtocols.SCARD_PROTOCOL_UNDEFINED;
            SCardPreferredProtocols eActiveProtocols = SCardPreferredProtocols.SCARD_PROTOCOL_UNDEFINED;
            IntPtr hSmartCard = IntPtr.Zero;

            SCConfigCont = null;

            try
            {

                // Only the empty name is rejected by the switch; the ATR check sits in the default
                // branch, so it runs for every other name.
                switch (readerName)
                {
                    case "":
                        throw new SCardException("Reader Name is invalid", SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                    default:
                        if (ATR == null)
                        {
                            throw new SCardException("ATR Value is invalid", SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                        }
                        else
                        {
                            break;
                        }
                }
                
                if (onRequiredSmartCardDetected == null)
                {
                    throw new SCardException("onRequiredSmartCardDetected delegate is invalid", SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                }

                readerStates = new SCARD_READERSTATE[scReaderCount];
                lastReaderState = 0;


                readerStates[0].szReader = readerName;
                // With an UNAWARE current state, SCardGetStatusChange reports the reader's present
                // state straight away instead of waiting for a change.
                readerStates[0].dwCurrentState = (uint)SCardReaderStates.SCARD_STATE_UNAWARE; // Current state is unknown
                readerStates[0].pvUserData = IntPtr.Zero;
                readerStates[0].dwEventState = 0;
                readerStates[0].cbAtr = 0;

                // Lets the card negotiate T=0, T=1 or raw. The negotiated protocol is written to
                // eActiveProtocols.
                ePreferredProtocols = SCardPreferredProtocols.SCARD_PROTOCOL_T0 | SCardPreferredProtocols.SCARD_PROTOCOL_T1 | SCardPreferredProtocols.SCARD_PROTOCOL_RAW;
                eActiveProtocols = SCardPreferredProtocols.SCARD_PROTOCOL_UNDEFINED;
                hSmartCard = IntPtr.Zero;

                // The context is owned by this call and is released in the finally block on every
                // path.
                scResult = WinSCard.SCardEstablishContext(SCardScope.SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out hContext);
                if (scResult != SCardFunctionReturnCodes.Success)
                {
                    throw new SCardException("SCardEstablishContext failed", scResult);
                }

                scResult = WinSCard.SCardGetStatusChange(hContext, dwTimeout, readerStates, scReaderCount);
                // A timeout is tolerated rather than thrown. The event state is then tested as it
                // stands, which normally leads to SCARD_E_NO_SMARTCARD.
                if (scResult != SCardFunctionReturnCodes.Success && scResult != SCardFunctionReturnCodes.SCARD_E_TIMEOUT)
                {
                    throw new SCardException("SCardGetStatusChange failed", scResult);
                }

                // lastReaderState stays 0 here, so the second test always holds and only the
                // CHANGED bit decides.
                if (((readerStates[0].dwEventState & (uint)SCardReaderStates.SCARD_STATE_CHANGED) == (uint)SCardReaderStates.SCARD_STATE_CHANGED) && ((lastReaderState & (uint)SCardReaderStates.SCARD_STATE_PRESENT) != (uint)SCardReaderStates.SCARD_STATE_PRESENT))
                {
                    // hSmartCard is still zero at this point, so the PRESENT bit of the returned
                    // event state decides whether a connect is attempted.
                    if ((hSmartCard == IntPtr.Zero) && ((readerStates[0].dwEventState & (uint)SCardReaderStates.SCARD_STATE_PRESENT) == (uint)SCardReaderStates.SCARD_STATE_PRESENT))
                    {
                        //Connect to smart card in reader
                        scResult = WinSCard.SCardConnect(hContext, readerName, SCardShareMode.SCARD_SHARE_SHARED, ePreferredProtocols, out hSmartCard, out eActiveProtocols);
                        // After a failed connect hSmartCard is normally still zero, so the finally
                        // block skips the disconnect.
                        if (scResult != SCardFunctionReturnCodes.Success)
                        {
                            throw new SCardException("SCardConnect failed", scResult);
                        }

                        // A fresh attribute object is made for each call. It is filled from the
                        // context and the card handle, then passed to the callback and attached to
                        // the container.
                        cardReaderAttribs = new SCardReaderAttribs
                        {
                            CardReaderName = readerName
                        };
                        cardReaderAttribs.UpdateDeviceInfo(hContext);

                        scResult = cardReaderAttribs.UpdateSmartCardDetails(hSmartCard);
                        if (scResult != SCardFunctionReturnCodes.Success)
                        {
                            // SCARD_F_INTERNAL_ERROR gets its own message because the text points
                            // to the ATR registry needing setup; both branches still return the
                            // same code.
                            if (scResult == SCardFunctionReturnCodes.SCARD_F_INTERNAL_ERROR)
                            {
                                throw new SCardException("UpdateATRAndSCardInfo failed. Has the ATR Registry for Smart Card information been initialized?", scResult);
                            }
                            else
                            {
                                throw new SCardException("UpdateATRAndScardInfo failed.", scResult);
                            }
                        }

                        // Is this the smart card we need
                        if (ATR.SequenceEqual(cardReaderAttribs.RawCardATR))
                        {
                            // call the onRequiredSmartCardDetected action to let it test the smart card
                            scResult = onRequiredSmartCardDetected(ATR, cardReaderAttribs, out SCConfigCont);

                            // Clearing the container first means a failed callback never leaves a
                            // partly built object in the out parameter.
                            if (scResult != SCardFunctionReturnCodes.Success)
                            {
                                SCConfigCont = null;
                                throw new SCardException("onRequiredATRDetected failed", scResult);
                            }
                            else
                            {
                                // The tag links the returned container to the reader and card it
                                // was built from.
                                SCConfigCont.tag = cardReaderAttribs;
                            }
                        }
                        else
                        {
                            // A different card is in the reader; the callback is not invoked and
                            // the container stays null.
                            scResult = SCardFunctionReturnCodes.SCARD_E_UNKNOWN_CARD;
                        }
                    }
                    else
                    {
                        // The state changed but the PRESENT bit is clear, so the reader is empty.
                        scResult = SCardFunctionReturnCodes.SCARD_E_NO_SMARTCARD;
                    }
                }
                else
                {
                    // Without the CHANGED bit there is no fresh state to trust, so the result is
                    // treated as no card.
                    scResult = SCardFunctionReturnCodes.SCARD_E_NO_SMARTCARD;
                }
            }
            catch (Exception ex)
            {
                string excpStr = null;

                // An exact type comparison: only SCardException itself supplies its code here,
                // while a derived exception type takes the generic branch.
                if (ex.GetType() == typeof(SCardException))
                {
                    scResult = (ex as SCardException).returnCode;
                    excpStr = $"SCard Exception Occurred - {ex.Message}";
                }
                else
                {
                    // A code already set is kept, so a NullReferenceException at SCConfigCont.tag still
                    // yields UNEXPECTED, because scResult was Success there.
                    if (scResult == SCardFunctionReturnCodes.Success) scResult = SCardFunctionReturnCodes.SCARD_E_UNEXPECTED;
                    excpStr = $"Exception Occurred - {ex.Message}.";
                }

                LogManager.GetCurrentClassLogger()?.Error(excpStr);
            }
            finally
            {
                SCardFunctionReturnCodes resCode = SCardFunctionReturnCodes.Success;

                // Resets the card on disconnect. Failures are only logged, so cleanup never
                // changes the returned code.
                if (hSmartCard != IntPtr.Zero)
                {
                    resCode = WinSCard.SCardDisconnect(hSmartCard, SCardDisposition.SCARD_RESET_CARD);
                    if (resCode != SCardFunctionReturnCodes.Success)
                    {
                        _logger.Error($"Failed during SCardDisconnect- 0x{resCode.ToString("X")} - {WinSCard.WinScardErrorString(resCode)}");
                    }
                    hSmartCard = IntPtr.Zero;
                }

                // Released after the card handle is disconnected, because that handle belongs to
                // this context.
                if (hContext != IntPtr.Zero)
                {
                    resCode = WinSCard.SCardReleaseContext(hContext);
                    if (resCode != SCardFunctionReturnCodes.Success)
                    {
                        _logger.Error($"Failed during SCardReleaseContext- 0x{resCode.ToString("X")} - {WinSCard.WinScardErrorString(resCode)}");
                    }
                    hContext = IntPtr.Zero;
                }
            }
            // Success is returned only when the ATR matched and the callback accepted the card.
            return scResult;
        }

        /// <summary>
        /// Like the ATR-matching method, but it accepts any card. The card's own ATR and attributes
        /// go to the callback, which decides whether the card is supported and builds the
        /// container. Success is returned only when the callback returns Success.
        /// </summary>
        public static SCardFunctionReturnCodes GetSmartCardConfigContainerFromSmartCardReaderWithSupportedSmartCard(string readerName, out SmartCardConfigContainer SCConfigCont, OnRequiredSmartCardDetectedDelegate onRequiredSmartCardDetected)
        {
            SCardFunctionReturnCodes scResult = SCardFunctionReturnCodes.Success;
            IntPtr hContext = IntPtr.Zero;
            SCardReaderAttribs cardReaderAttribs = null;
            uint scReaderCount = 1;
            uint dwTimeout = 100;
            SCARD_READERSTATE[] readerStates = null;
            uint lastReaderState = 0;
            SCardPreferredProtocols ePreferredProtocols = SCardPreferredProtocols.SCARD_PROTOCOL_UNDEFINED;
            SCardPreferredProtocols eActiveProtocols = SCardPreferredProtocols.SCARD_PROTOCOL_UNDEFINED;
            IntPtr hSmartCard = IntPtr.Zero;

            SCConfigCont = null;

            try
            {
                // The delegate check sits inside the default branch; the empty reader name is
                // rejected first.
                switch (readerName)
                {
                    case "":
                        throw new SCardException("Reader Name is invalid", SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                    default:
                        if (onRequiredSmartCardDetected == null)
                        {
                            throw new SCardException("onRequiredSmartCardDetected delegate is invalid", SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                        }
                        else
                        {
                            break;
                        }
                }

                readerStates = new SCARD_READERSTATE[scReaderCount];
                lastReaderState = 0;
                readerStates[0].szReader = readerName;
                readerStates[0].dwCurrentState = (uint)SCardReaderStates.SCARD_STATE_UNAWARE; // Current state is unknown
                readerStates[0].pvUserData = IntPtr.Zero;
                readerStates[0].dwEventState = 0;
                readerStates[0].cbAtr = 0;

                ePreferredProtocols = SCardPreferredProtocols.SCARD_PROTOCOL_T0 | SCardPreferredProtocols.SCARD_PROTOCOL_T1 | SCardPreferredProtocols.SCARD_PROTOCOL_RAW;
                eActiveProtocols = SCardPreferredProtocols.SCARD_PROTOCOL_UNDEFINED;
                hSmartCard = IntPtr.Zero;

                scResult = WinSCard.SCardEstablishContext(SCardScope.SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out hContext);
                if (scResult != SCardFunctionReturnCodes.Success)
                {
                    throw new SCardException("SCardEstablishContext failed", scResult);
                }

                // Same single 100 ms poll as the ATR variant; a timeout falls through to the state
                // test.
                scResult = WinSCard.SCardGetStatusChange(hContext, dwTimeout, readerStates, scReaderCount);
                if (scResult != SCardFunctionReturnCodes.Success && scResult != SCardFunctionReturnCodes.SCARD_E_TIMEOUT)
                {
                    throw new SCardException("SCardGetStatusChange failed", scResult);
                }

                // lastReaderState is also fixed at 0 here, so this test depends only on the
                // CHANGED bit.
                if (((readerStates[0].dwEventState & (uint)SCardReaderStates.SCARD_STATE_CHANGED) == (uint)SCardReaderStates.SCARD_STATE_CHANGED) && ((lastReaderState & (uint)SCardReaderStates.SCARD_STATE_PRESENT) != (uint)SCardReaderStates.SCARD_STATE_PRESENT))
                {

                    // A connect is attempted only when the reported state includes a present card.
                    if ((hSmartCard == IntPtr.Zero) && ((readerStates[0].dwEventState & (uint)SCardReaderStates.SCARD_STATE_PRESENT) == (uint)SCardReaderStates.SCARD_STATE_PRESENT))
                    {
                        //Connect to smart card in reader
                        scResult = WinSCard.SCardConnect(hContext, readerName, SCardShareMode.SCARD_SHARE_SHARED, ePreferredProtocols, out hSmartCard, out eActiveProtocols);
                        if (scResult != SCardFunctionReturnCodes.Success)
                        {
                            throw new SCardException("SCardConnect failed", scResult);
                        }

                        cardReaderAttribs = new SCardReaderAttribs
                        {
                            CardReaderName = readerName
                        };
                        cardReaderAttribs.UpdateDeviceInfo(hContext);

                        scResult = cardReaderAttribs.UpdateSmartCardDetails(hSmartCard);
                        if (scResult != SCardFunctionReturnCodes.Success)
                        {
                            if (scResult == SCardFunctionReturnCodes.SCARD_F_INTERNAL_ERROR)
                            {
                                throw new SCardException("UpdateATRAndSCardInfo failed. Has the ATR Registry for Smart Card information been initialized?", scResult);
                            }
                            else
                            {
                                throw new SCardException("UpdateATRAndScardInfo failed.", scResult);
                            }
                        }

                        // call the onRequiredSmartCardDetected action to let it test which smart card is in there
                        scResult = onRequiredSmartCardDetected(cardReaderAttribs.RawCardATR, cardReaderAttribs, out SCConfigCont);

                        // Unlike the ATR variant, the container is not cleared here; the catch
                        // block below clears it on every exception.
                        if (scResult != SCardFunctionReturnCodes.Success)
                        {
                            throw new SCardException("onRequiredSmartCardDetected failed", scResult);
                        }
                    }
                    else
                    {
                        scResult = SCardFunctionReturnCodes.SCARD_E_NO_SMARTCARD;
                    }
                }
                else
                {
                    scResult = SCardFunctionReturnCodes.SCARD_E_NO_SMARTCARD;
                }
            }
            catch (Exception ex)
            {
                string excpStr = null;

                // Any exception, including a callback failure, leaves the out container null, so a
                // caller never gets a container with an error code.
                SCConfigCont = null;

                if (ex.GetType() == typeof(SCardException))
                {
                    scResult = (ex as SCardException).returnCode;
                    excpStr = $"SCard Exception Occurred - {ex.Message}";
                }
                else
                {
                    // Unlike the ATR variant, an unexpected exception always maps to
                    // SCARD_E_UNEXPECTED, replacing any code set earlier.
                    scResult = SCardFunctionReturnCodes.SCARD_E_UNEXPECTED;
                    excpStr = $"Exception Occurred - {ex.Message}.";
                }

                LogManager.GetCurrentClassLogger()?.Error(excpStr);
            }
            finally
            {
                SCardFunctionReturnCodes resCode = SCardFunctionReturnCodes.Success;

                if (hSmartCard != IntPtr.Zero)
                {
                    // Same cleanup order as above: the card handle is disconnected with a card
                    // reset before the context is released.
                    resCode = WinSCard.SCardDisconnect(hSmartCard, SCardDisposition.SCARD_RESET_CARD);
                    if (resCode != SCardFunctionReturnCodes.Success)
                    {
                        _logger.Error($"Failed during SCardDisconnect- 0x{resCode.ToString("X")} - {WinSCard.WinScardErrorString(resCode)}");
                    }
                    hSmartCard = IntPtr.Zero;
                }

                if (hContext != IntPtr.Zero)
                {
                    // Release failures are logged only, so the result from the try or catch block
                    // is returned unchanged.
                    resCode = WinSCard.SCardReleaseContext(hContext);
                    if (resCode != SCardFunctionReturnCodes.Success)
                    {
                        _logger.Error($"Failed during SCardReleaseContext- 0x{resCode.ToString("X")} - {WinSCard.WinScardErrorString(resCode)}");
                    }
                    hContext = IntPtr.Zero;
                }
            }
            // SCARD_E_NO_SMARTCARD means the poll saw no card; any other failure code comes from
            // the step that threw.
            return scResult;
        }
    }
}
