/*
 * Looks up a domain's mail exchanger host names through the native Windows DNS query and returns
 * them as strings. QueryMx asks for MX records, walks the native record list that the call returns
 * by following each record's next pointer, and keeps names only from records typed MX. The native
 * list is released in a finally block, so it is freed whether the walk succeeds or throws.
 */
namespace taltaTro.Hurricane.Net
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using InterOp.WinApi;
    using InterOp.WinApi.Enumerations;
    using InterOp.WinApi.Structs;

    /// <summary>
    /// Provides access to the Windows DNS API.
    /// </summary>
    [SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
    public class DnsClient
    {
        /// <summary>
        /// Queries the MX records for the specified domain.
        /// </summary>
        /// <param name="domain">The domain.</param>
        /// <returns>A list of MX hosts.</returns>
        [SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
        public static List<string> QueryMx(string domain)
        {
            var queryResultsRef = IntPtr.Zero;
            // Non-NT platforms fail here, before any native call, so there is nothing to free yet.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                throw new NotSupportedException("No NT kernel.");
            }

            var mxHosts = new List<string>();
            try
            {
                var error = DnsApi.DnsQuery(ref domain, QueryTypes.MX, QueryOptions.StandardQuery, 0,
                                            ref queryResultsRef, 0);
                if (error != 0)
                {
                    // Only this status becomes a message-less InvalidOperationException; every
                    // other non-zero status becomes a Win32Exception carrying that code.
                    if (error == 9003)
                    {
                        throw new InvalidOperationException();
                    }
                    throw new Win32Exception(error);
                }
                var queryResultsRecord = queryResultsRef;
                // The walk ends at a null next pointer.
                while (!queryResultsRecord.Equals(IntPtr.Zero))
                {
                    var queryResultsRec =
                        (MXRecord)
                        Marshal.PtrToStructure(queryResultsRecord, typeof(MXRecord));
                    // Records of other types are skipped, but their next pointers are still
                    // followed.
                    if (queryResultsRec.wType == (short)QueryTypes.MX)
                    {
                        var mxHost = Marshal.PtrToStringAuto(queryResultsRec.pNameExchange);
                        mxHosts.Add(mxHost);
                    }
                    queryResultsRecord = queryResultsRec.pNext;
                }
            }
            finally
            {
                DnsApi.DnsRecordListFree(queryResultsRef, 0);
            }
            // The caller gets a fresh copy of the collected names.
            return new List<string>(mxHosts);
        }
    }
}
