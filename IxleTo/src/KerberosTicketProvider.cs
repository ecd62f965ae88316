using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace IxleTo
{
    /// <summary>
    /// Kerberos tickets of the logged-on user, asked of Windows' Kerberos package through the LSA
    /// and returned as Base64 of the encoded ticket.
    /// </summary>
    static class KerberosTicketProvider
    {
        // KERB_PROTOCOL_MESSAGE_TYPE
        const int KerbRetrieveTicketMessage = 4;
        const int KerbRetrieveEncodedTicketMessage = 8;
        const string MICROSOFT_KERBEROS_NAME_A = "Kerberos";

        [StructLayout(LayoutKind.Sequential)]
        struct LSA_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            [MarshalAs(UnmanagedType.LPStr)]
            public string Buffer;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct UNICODE_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct LUID
        {
            public uint LowPart;
            public int HighPart;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct SecHandle
        {
            public IntPtr dwLower;
            public IntPtr dwUpper;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct KERB_QUERY_TKT_CACHE_REQUEST
        {
            public int MessageType;
            public LUID LogonId;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct KERB_RETRIEVE_TKT_REQUEST
        {
            public int MessageType;
            public LUID LogonId;
            public UNICODE_STRING TargetName;
            public uint TicketFlags;
            public uint CacheOptions;
            public int EncryptionType;
            public SecHandle CredentialsHandle;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct KERB_CRYPTO_KEY
        {
            public int KeyType;
            public int Length;
            public IntPtr Value;
        }

        /// <summary>
        /// KERB_RETRIEVE_TKT_RESPONSE holds just this.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct KERB_EXTERNAL_TICKET
        {
            public IntPtr ServiceName;
            public IntPtr TargetName;
            public IntPtr ClientName;
            public UNICODE_STRING DomainName;
            public UNICODE_STRING TargetDomainName;
            public UNICODE_STRING AltTargetDomainName;
            public KERB_CRYPTO_KEY SessionKey;
            public uint TicketFlags;
            public uint Flags;
            public long KeyExpirationTime;
            public long StartTime;
            public long EndTime;
            public long RenewUntil;
            public long TimeSkew;
            public int EncodedTicketSize;
            public IntPtr EncodedTicket;
        }

        [DllImport("secur32.dll")]
        static extern int LsaConnectUntrusted(out IntPtr LsaHandle);

        [DllImport("secur32.dll")]
        static extern int LsaLookupAuthenticationPackage(IntPtr LsaHandle, ref LSA_STRING PackageName, out uint AuthenticationPackage);

        [DllImport("secur32.dll")]
        static extern int LsaCallAuthenticationPackage(IntPtr LsaHandle, uint AuthenticationPackage, IntPtr ProtocolSubmitBuffer, int SubmitBufferLength,
            out IntPtr ProtocolReturnBuffer, out int ReturnBufferLength, out int ProtocolStatus);

        [DllImport("secur32.dll")]
        static extern int LsaFreeReturnBuffer(IntPtr Buffer);

        [DllImport("secur32.dll")]
        static extern int LsaDeregisterLogonProcess(IntPtr LsaHandle);

        [DllImport("advapi32.dll")]
        static extern int LsaNtStatusToWinError(int Status);

        /// <summary>
        /// A service ticket for the SPN (e.g. "HOST/server"), from the cache or asked of the KDC.
        /// </summary>
        internal static string GetTicketAsBase64(string spn)
        {
            int requestSize = Marshal.SizeOf(typeof(KERB_RETRIEVE_TKT_REQUEST));
            int nameSize = spn.Length * 2;
            IntPtr buffer = Marshal.AllocHGlobal(requestSize + nameSize);
            try
            {
                // The target name has to lie in the submitted buffer, so it follows the request.
                IntPtr name = buffer + requestSize;
                Marshal.Copy(spn.ToCharArray(), 0, name, spn.Length);
                var request = new KERB_RETRIEVE_TKT_REQUEST
                {
                    MessageType = KerbRetrieveEncodedTicketMessage,
                    TargetName = new UNICODE_STRING { Length = (ushort)nameSize, MaximumLength = (ushort)nameSize, Buffer = name },
                };
                Marshal.StructureToPtr(request, buffer, false);
                return CallKerberos(buffer, requestSize + nameSize);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// The ticket-granting ticket of the logon session.
        /// </summary>
        internal static string GetTgtAsBase64()
        {
            int requestSize = Marshal.SizeOf(typeof(KERB_QUERY_TKT_CACHE_REQUEST));
            IntPtr buffer = Marshal.AllocHGlobal(requestSize);
            try
            {
                Marshal.StructureToPtr(new KERB_QUERY_TKT_CACHE_REQUEST { MessageType = KerbRetrieveTicketMessage }, buffer, false);
                return CallKerberos(buffer, requestSize);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        static string CallKerberos(IntPtr request, int requestSize)
        {
            IntPtr lsa;
            Check(LsaConnectUntrusted(out lsa));
            try
            {
                var packageName = new LSA_STRING
                {
                    Length = (ushort)MICROSOFT_KERBEROS_NAME_A.Length,
                    MaximumLength = (ushort)(MICROSOFT_KERBEROS_NAME_A.Length + 1),
                    Buffer = MICROSOFT_KERBEROS_NAME_A
                };
                uint package;
                Check(LsaLookupAuthenticationPackage(lsa, ref packageName, out package));

                IntPtr response;
                int responseSize, protocolStatus;
                Check(LsaCallAuthenticationPackage(lsa, package, request, requestSize, out response, out responseSize, out protocolStatus));
                try
                {
                    Check(protocolStatus);
                    var ticket = (KERB_EXTERNAL_TICKET)Marshal.PtrToStructure(response, typeof(KERB_EXTERNAL_TICKET));
                    var encoded = new byte[ticket.EncodedTicketSize];
                    Marshal.Copy(ticket.EncodedTicket, encoded, 0, encoded.Length);
                    return Convert.ToBase64String(encoded);
                }
                finally
                {
                    if (response != IntPtr.Zero)
                    {
                        LsaFreeReturnBuffer(response);
                    }
                }
            }
            finally
            {
                LsaDeregisterLogonProcess(lsa);
            }
        }

        static void Check(int ntStatus)
        {
            if (ntStatus != 0)
            {
                throw new Win32Exception(LsaNtStatusToWinError(ntStatus));
            }
        }
    }
}
