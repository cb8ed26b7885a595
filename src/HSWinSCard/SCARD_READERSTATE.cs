using System;
using System.Runtime.InteropServices;

namespace HSWinSCard
{
    /// <summary>
    /// The state of one reader as SCardGetStatusChange reads and writes it (Windows' layout)
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct SCARD_READERSTATE
    {
        /// <summary>Name of the reader to watch</summary>
        public string szReader;
        /// <summary>Caller's data, not used by WinSCard</summary>
        public IntPtr pvUserData;
        /// <summary>The state the caller knows of (SCardReaderStates bits)</summary>
        public uint dwCurrentState;
        /// <summary>The state WinSCard reports (SCardReaderStates bits)</summary>
        public uint dwEventState;
        /// <summary>Number of bytes in rgbAtr</summary>
        public uint cbAtr;
        /// <summary>ATR of the card in the reader</summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
        public byte[] rgbAtr;
    }
}
