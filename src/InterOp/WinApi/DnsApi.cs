namespace taltaTro.Hurricane.Net.InterOp.WinApi
{
    using System;
    using System.Runtime.InteropServices;
    using Enumerations;

    /// <summary>
    /// Calls into the Windows DNS API (dnsapi.dll).
    /// </summary>
    public static class DnsApi
    {
        /// <summary>
        /// Queries the DNS records of the specified type for a name.
        /// </summary>
        /// <param name="name">The name to query.</param>
        /// <param name="type">The record type.</param>
        /// <param name="options">The query options.</param>
        /// <param name="servers">The DNS servers to ask, 0 for the system's.</param>
        /// <param name="queryResults">Receives the list of records.</param>
        /// <param name="reserved">Reserved, 0.</param>
        /// <returns>The status, 0 on success.</returns>
        [DllImport("dnsapi", EntryPoint = "DnsQuery_W", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
        public static extern int DnsQuery([MarshalAs(UnmanagedType.VBByRefStr)] ref string name, QueryTypes type,
                                          QueryOptions options, int servers, ref IntPtr queryResults, int reserved);

        /// <summary>
        /// Frees a list of records returned by <see cref="DnsQuery" />.
        /// </summary>
        /// <param name="recordList">The list of records.</param>
        /// <param name="freeType">The free type.</param>
        [DllImport("dnsapi", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern void DnsRecordListFree(IntPtr recordList, int freeType);
    }
}
