/*
 * Sorts the attached smart card readers into active, detected and ignored lists, then reports the
 * card in each active reader. GetListOfAttachedSmartCardReaders runs inside one system-scope
 * context and calls back once per reader to print the reader's device registry properties. The
 * context is released before the per-reader loop, because the card calls there take only a reader
 * name. In that loop, each callback records or ignores the ATR it is given and answers with an
 * empty SmartCardConfigContainer. If an ATR argument is given, the same reader is also asked for a
 * card with exactly that ATR.
 */
using HSUtils;
using HSWinSCard;
using HSWinSCardUtils;
using SmartCardInfo;
using System;
using System.Collections.Generic;
using System.Linq;

// Lists the attached readers and reads the card in each active one.
// Arguments: [--with-card] [ATR in hex, to look for a card with that ATR]
bool withSmartCard = args.Contains("--with-card");
// The first argument that does not start with "--" is taken as the ATR, and null skips the ATR
// lookup; Convert.FromHexString throws on an odd length or a non-hex character.
string atrHex = args.FirstOrDefault(a => !a.StartsWith("--"));
List<string> active = new List<string>(), detected = new List<string>(), ignored = new List<string>();

WinSCard.SCardEstablishContext(SCardScope.SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out IntPtr hContext);
SCardFunctionReturnCodes code = WinSCardUtils.GetListOfAttachedSmartCardReaders(hContext, withSmartCard, (readerName, hwProperties) =>
{
    Console.WriteLine($"Reader '{readerName}'");
    // Properties are null for a reader that names no device, and the empty dictionary then prints
    // nothing.
    foreach (KeyValuePair<HSSetupDiGetDeviceRegistryPropertyEnum, object> property in hwProperties ?? new Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object>())
    {
        // REG_MULTI_SZ values come back as string[] and are joined with ", "; REG_SZ values print
        // as they are.
        Console.WriteLine($"  {property.Key}: {(property.Value is string[] values ? string.Join(", ", values) : property.Value)}");
    }
    // Returning true accepts every reader, so only the library's own checks keep a reader out of
    // the active list.
    return true;
}, ref active, ref detected, ref ignored);
WinSCard.SCardReleaseContext(hContext);

Console.WriteLine($"GetListOfAttachedSmartCardReaders: {code}");
Console.WriteLine($"Active: {string.Join(", ", active)}");
Console.WriteLine($"Detected: {string.Join(", ", detected)}");
Console.WriteLine($"Ignored: {string.Join(", ", ignored)}");

foreach (string readerName in active)
{
    byte[] cardATR = null;
    code = WinSCardUtils.GetSmartCardConfigContainerFromSmartCardReaderWithSupportedSmartCard(readerName, out SmartCardConfigContainer container, (ATR, attribs, out newContainer) =>
    {
        cardATR = ATR;
        newContainer = new SmartCardConfigContainer();
        return SCardFunctionReturnCodes.Success;
    });
    Console.WriteLine($"'{readerName}': {code}, ATR {(cardATR == null ? "none" : Convert.ToHexString(cardATR))}");

    if (atrHex != null)
    {
        code = WinSCardUtils.GetSmartCardConfigContainerForReaderWithSpeificSmartCardATR(readerName, Convert.FromHexString(atrHex), out container, (ATR, attribs, out newContainer) =>
        {
            newContainer = new SmartCardConfigContainer();
            return SCardFunctionReturnCodes.Success;
        });
        // The container and its tag are null when no card matched, and the line is then printed
        // without the tag part.
        SCardReaderAttribs tag = container?.tag as SCardReaderAttribs;
        Console.WriteLine($"'{readerName}' with ATR {atrHex}: {code}{(tag == null ? "" : $", tag: '{tag.CardReaderName}' ATR {Convert.ToHexString(tag.RawCardATR)}")}");
    }
}
