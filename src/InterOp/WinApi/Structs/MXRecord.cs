namespace taltaTro.Hurricane.Net.InterOp.WinApi.Structs
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// A DNS_RECORD holding MX data.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MXRecord
    {
        /// <summary>
        /// The next record in the list.
        /// </summary>
        public IntPtr pNext;

        /// <summary>
        /// The owner name of the record.
        /// </summary>
        public IntPtr pName;

        /// <summary>
        /// The record type.
        /// </summary>
        public short wType;

        /// <summary>
        /// The length of the data.
        /// </summary>
        public short wDataLength;

        /// <summary>
        /// The record flags.
        /// </summary>
        public int flags;

        /// <summary>
        /// The time to live.
        /// </summary>
        public int dwTtl;

        /// <summary>
        /// Reserved.
        /// </summary>
        public int dwReserved;

        /// <summary>
        /// The mail exchange host name.
        /// </summary>
        public IntPtr pNameExchange;

        /// <summary>
        /// The preference of the mail exchange.
        /// </summary>
        public short wPreference;

        /// <summary>
        /// Padding of the data.
        /// </summary>
        public short Pad;
    }
}
