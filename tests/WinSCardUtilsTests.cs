/*
 * Drives WinSCardUtils and WinSCard against a readers file that each test rewrites before it runs.
 * WriteSampleReaders describes four readers and two devices. ListReaders wraps the reader listing:
 * it records the properties handed to its callback and refuses the reader named "Refused". The
 * tests check how readers are sorted, matching a card by its ATR, handing any present card to a
 * callback, and the result for an unknown reader name.
 */
using HSUtils;
using HSWinSCard;
using HSWinSCardUtils;
using SmartCardInfo;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

// Every test rewrites the stand-in's readers file; xunit runs the tests of one class one at a time.
public class WinSCardUtilsTests
{
    /// <summary>
    /// The "Card" and "Refused" readers share this ATR, and the tests compare it in byte form.
    /// </summary>
    private const string CardATR = "3B8F8001804F0CA000000306030001000000006A";

    private static void WriteReaders(params string[] lines)
    {
        // The file path comes from the WINSCARD_STUB_READERS environment variable, or else is
        // readers.txt in the working directory; the whole file is replaced each time.
        File.WriteAllLines(Environment.GetEnvironmentVariable("WINSCARD_STUB_READERS") ?? "readers.txt", lines);
    }

    private static void WriteSampleReaders()
    {
        // A reader line gives a name, a hex ATR (empty means no card) and a device id. A device
        // line gives properties by their numeric value, so 12 is SPDRP_FRIENDLYNAME and 1 is
        // SPDRP_HARDWAREID, whose ';' list is expected back as a string[]. USB\NONE has no device
        // line.
        WriteReaders(
            $"reader=Card|{CardATR}|USB\\CARD",
            "reader=Empty||",
            "reader=Unknown device|3B00|USB\\NONE",
            $"reader=Refused|{CardATR}|USB\\REFUSED",
            "device=USB\\CARD|12=Card Reader|1=USB\\VID_1;USB\\VID_2",
            "device=USB\\REFUSED|12=Refused Reader");
    }

    private static SCardFunctionReturnCodes ListReaders(IntPtr hContext, bool withSmartCard, Dictionary<string, Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object>> seen, out List<string> active, out List<string> detected, out List<string> ignored)
    {
        // The out parameters must be assigned before they can be passed by ref.
        active = detected = ignored = null;
        return WinSCardUtils.GetListOfAttachedSmartCardReaders(hContext, withSmartCard, (name, properties) =>
        {
            // Each call overwrites the entry for that reader name, so the last listing wins.
            seen[name] = properties;
            // A refused reader drops out of active but stays in detected.
            return name != "Refused";
        }, ref active, ref detected, ref ignored);
    }

    [Fact]
    public void ListsReadersIntoActiveDetectedAndIgnored()
    {
        WriteSampleReaders();
        var seen = new Dictionary<string, Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object>>();
        Assert.Equal(SCardFunctionReturnCodes.Success, WinSCard.SCardEstablishContext(SCardScope.SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out IntPtr hContext));
        try
        {
            ListReaders(hContext, false, seen, out List<string> active, out List<string> detected, out List<string> ignored);
            // The lists are expected in the order of the readers file; "Unknown device" is ignored
            // because its device has no properties.
            Assert.Equal(new[] { "Card", "Empty" }, active);
            Assert.Equal(new[] { "Card", "Empty", "Refused" }, detected);
            Assert.Equal(new[] { "Unknown device" }, ignored);
            Assert.Equal("Card Reader", seen["Card"][HSSetupDiGetDeviceRegistryPropertyEnum.SPDRP_FRIENDLYNAME]);
            Assert.Equal(new[] { "USB\\VID_1", "USB\\VID_2" }, seen["Card"][HSSetupDiGetDeviceRegistryPropertyEnum.SPDRP_HARDWAREID]);
            // "Empty" names no device id, so its callback receives null properties.
            Assert.Null(seen["Empty"]);

            // With withSmartCard set, "Empty" drops out of active because it holds no card, while
            // detected stays the same.
            ListReaders(hContext, true, seen, out active, out detected, out ignored);
            Assert.Equal(new[] { "Card" }, active);
            Assert.Equal(new[] { "Card", "Empty", "Refused" }, detected);
        }
        finally
        {
            WinSCard.SCardReleaseContext(hContext);
        }
        // This runs after the context is released and passes a zero handle, which is expected to
        // give SCARD_E_INVALID_PARAMETER.
        Assert.Equal(SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER, ListReaders(IntPtr.Zero, false, seen, out _, out _, out _));
    }

    [Fact]
    public void MatchesTheCardByItsATR()
    {
        WriteSampleReaders();
        byte[] atr = Convert.FromHexString(CardATR);
        byte[] given = null;
        OnRequiredSmartCardDetectedDelegate create = (ATR, attribs, out container) =>
        {
            given = ATR;
            container = new SmartCardConfigContainer();
            return SCardFunctionReturnCodes.Success;
        };

        Assert.Equal(SCardFunctionReturnCodes.Success, WinSCardUtils.GetSmartCardConfigContainerForReaderWithSpeificSmartCardATR("Card", atr, out SmartCardConfigContainer found, create));
        Assert.Equal(atr, given);
        SCardReaderAttribs tag = Assert.IsType<SCardReaderAttribs>(found.tag);
        Assert.Equal("Card", tag.CardReaderName);
        Assert.Equal(atr, tag.RawCardATR);

        // A different ATR gives SCARD_E_UNKNOWN_CARD and a null container.
        Assert.Equal(SCardFunctionReturnCodes.SCARD_E_UNKNOWN_CARD, WinSCardUtils.GetSmartCardConfigContainerForReaderWithSpeificSmartCardATR("Card", new byte[] { 0x3B, 0x00 }, out found, create));
        Assert.Null(found);
        // An empty reader name is rejected as a parameter, and a reader without a card gives
        // SCARD_E_NO_SMARTCARD.
        Assert.Equal(SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER, WinSCardUtils.GetSmartCardConfigContainerForReaderWithSpeificSmartCardATR("", atr, out found, create));
        Assert.Equal(SCardFunctionReturnCodes.SCARD_E_NO_SMARTCARD, WinSCardUtils.GetSmartCardConfigContainerForReaderWithSpeificSmartCardATR("Empty", atr, out found, create));
    }

    [Fact]
    public void HandsAnyPresentCardToTheCallback()
    {
        WriteSampleReaders();
        byte[] given = null;
        // "Unknown device" is ignored by the listing, but its card still reaches this callback
        // with the ATR 3B 00.
        Assert.Equal(SCardFunctionReturnCodes.Success, WinSCardUtils.GetSmartCardConfigContainerFromSmartCardReaderWithSupportedSmartCard("Unknown device", out SmartCardConfigContainer found, (ATR, attribs, out container) =>
        {
            given = ATR;
            container = new SmartCardConfigContainer();
            return SCardFunctionReturnCodes.Success;
        }));
        Assert.Equal(new byte[] { 0x3B, 0x00 }, given);
        Assert.NotNull(found);

        // An error code from the callback is passed back, and the container the callback made is
        // dropped to null.
        Assert.Equal(SCardFunctionReturnCodes.SCARD_E_UNKNOWN_CARD, WinSCardUtils.GetSmartCardConfigContainerFromSmartCardReaderWithSupportedSmartCard("Card", out found, (ATR, attribs, out container) =>
        {
            container = new SmartCardConfigContainer();
            return SCardFunctionReturnCodes.SCARD_E_UNKNOWN_CARD;
        }));
        Assert.Null(found);
    }

    [Fact]
    public void AReaderThatWinSCardFailsOnIsNotSupported()
    {
        WriteSampleReaders();
        // Starting at true shows that the method itself sets isSupported to false.
        bool isSupported = true;
        WinSCard.SCardEstablishContext(SCardScope.SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out IntPtr hContext);
        try
        {
            // An unknown reader name makes SCardGetReaderDeviceInstanceId fail, and that code is
            // returned unchanged, with no properties.
            Assert.Equal(SCardFunctionReturnCodes.SCARD_E_UNKNOWN_READER, WinSCard.IsSupportedSmartCardReader(hContext, "No such reader", ref isSupported, out Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object> properties));
            Assert.False(isSupported);
            Assert.Null(properties);
        }
        finally
        {
            WinSCard.SCardReleaseContext(hContext);
        }
    }
}
