/*
 * Names the uint results of the winscard.dll imports, so they can be compared by equality and
 * logged by name through ToString.
 */
namespace HSWinSCard
{
    /// <summary>
    /// Return codes of the WinSCard functions, with the values that winscard.dll returns
    /// </summary>
    public enum SCardFunctionReturnCodes : uint
    {
        /// <summary>
        /// Success is zero, and every error listed here carries the 0x8010 prefix in its high 16
        /// bits.
        /// </summary>
        Success = 0x00000000,
        SCARD_F_INTERNAL_ERROR = 0x80100001,
        SCARD_E_INVALID_HANDLE = 0x80100003,
        SCARD_E_INVALID_PARAMETER = 0x80100004,
        SCARD_E_INSUFFICIENT_BUFFER = 0x80100008,
        SCARD_E_UNKNOWN_READER = 0x80100009,
        SCARD_E_TIMEOUT = 0x8010000A,
        SCARD_E_NO_SMARTCARD = 0x8010000C,
        SCARD_E_UNKNOWN_CARD = 0x8010000D,
        SCARD_E_PROTO_MISMATCH = 0x8010000F,
        SCARD_E_INVALID_ATR = 0x80100015,
        SCARD_E_READER_UNSUPPORTED = 0x8010001A,
        SCARD_E_UNEXPECTED = 0x8010001F,
        SCARD_E_UNSUPPORTED_FEATURE = 0x80100022,
        SCARD_E_NO_READERS_AVAILABLE = 0x8010002E
    }
}
