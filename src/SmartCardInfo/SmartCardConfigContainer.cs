namespace SmartCardInfo
{
    /// <summary>
    /// The configuration of a smart card, created and filled by the caller's OnRequiredSmartCardDetectedDelegate
    /// </summary>
    public class SmartCardConfigContainer
    {
        /// <summary>
        /// Set by WinSCardUtils to the SCardReaderAttribs of the reader and card it was made for
        /// </summary>
        public object tag { get; set; }
    }
}
