using System;

namespace HSWinSCard
{
    /// <summary>
    /// Scope of a resource manager context (dwScope of SCardEstablishContext)
    /// </summary>
    public enum SCardScope : uint
    {
        SCARD_SCOPE_SYSTEM = 2
    }

    /// <summary>
    /// How a connection shares the card with other applications (dwShareMode of SCardConnect)
    /// </summary>
    public enum SCardShareMode : uint
    {
        SCARD_SHARE_SHARED = 2
    }

    /// <summary>
    /// Card protocols, offered to and chosen by SCardConnect
    /// </summary>
    [Flags]
    public enum SCardPreferredProtocols : uint
    {
        SCARD_PROTOCOL_UNDEFINED = 0x00000000,
        SCARD_PROTOCOL_T0 = 0x00000001,
        SCARD_PROTOCOL_T1 = 0x00000002,
        SCARD_PROTOCOL_RAW = 0x00010000
    }

    /// <summary>
    /// What to do with the card on SCardDisconnect
    /// </summary>
    public enum SCardDisposition : uint
    {
        SCARD_RESET_CARD = 1
    }

    /// <summary>
    /// Bits of dwCurrentState and dwEventState in SCARD_READERSTATE
    /// </summary>
    [Flags]
    public enum SCardReaderStates : uint
    {
        SCARD_STATE_UNAWARE = 0x00000000,
        SCARD_STATE_CHANGED = 0x00000002,
        SCARD_STATE_PRESENT = 0x00000020
    }
}
