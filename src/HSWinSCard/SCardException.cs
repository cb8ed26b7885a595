using System;

namespace HSWinSCard
{
    /// <summary>
    /// An exception that carries the WinSCard code of the failure
    /// </summary>
    public class SCardException : Exception
    {
        /// <summary>
        /// The code that the failing call returned
        /// </summary>
        public SCardFunctionReturnCodes returnCode { get; private set; }

        /// <summary>
        /// Creates the exception
        /// </summary>
        /// <param name="message">What failed</param>
        /// <param name="code">The code to hand back to the caller</param>
        public SCardException(string message, SCardFunctionReturnCodes code) : base(message)
        {
            returnCode = code;
        }
    }
}
