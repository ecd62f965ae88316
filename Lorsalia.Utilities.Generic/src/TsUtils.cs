/*
 * Exchanges an XML request and reply with the RDP client of one session over a named virtual
 * channel. The two Get methods each build a fixed-shape request document and pass it to
 * VirtualChannelSendXmlAndGetReply, which opens the channel, writes the UTF-16 text, reads chunks
 * until the gathered bytes parse as XML, and closes the handle. Calls for the same session id are
 * serialized through a lock object kept per session in a shared static dictionary. Every failure
 * ends in a null return rather than an exception.
 */
using Lorsalia.Utilities;
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;

namespace Lorsalia.Utilities.Generic
{
    public static class TsUtils
    {
        /// <summary>
        /// Holds one lock object per RDP session id, created on first use; this class adds entries
        /// but does not remove them.
        /// </summary>
        private static readonly Dictionary<int, object> s_Locks = new Dictionary<int, object>();
        private static SystemInformation s_SystemInfo;

        /// <summary>
        /// Writes only when isVerbose is set, prefixing the format with "Terminal Services ".
        /// </summary>
        private static void VerboseDebugLog(bool isVerbose, string format, params object[] args)
        {
            if (isVerbose)
            {
                DebuggingNoTranslate.OutputDebugString("Terminal Services " + format, args);
            }
        }

        /// <summary>
        /// Sends a RemoteAgent element carrying the caller's version and the OS version string, and
        /// returns the parsed reply or null.
        /// </summary>
        public static XDocument GetDataFromIxleToChannel(int rdpSessionId, TerminalServerInfo tsInfo, bool verbose, string version)
        {
            var channelName = "ERICOMZ";

            var dataToSend =
                new XDocument(
                    new XElement("RemoteAgent",
                        new XElement("Version", version),
                        new XElement("OSVersion", SystemInformation.OsVersionString())));

            return VirtualChannelSendXmlAndGetReply(channelName, rdpSessionId, tsInfo, verbose, dataToSend);
        }
        
        /// <summary>
        /// Sends an AuthenticationRequest carrying a fixed originator, the version and the
        /// supported login types over a different fixed channel; the result is the parsed reply or
        /// null.
        /// </summary>
        public static XDocument GetDataFromAuthenticationChannel(int rdpSessionId, TerminalServerInfo tsInfo, bool verbose, string version, string supportedLoginTypes)
        {
            var channelName = "ERICOMT";

            var dataToSend =
                new XDocument(
                    new XElement("AuthenticationRequest",
                        new XElement("Originator", "AuthAgent"),
                        new XElement("Version", version),
                        new XElement("SupportedLoginTypes", supportedLoginTypes)));

            return VirtualChannelSendXmlAndGetReply(channelName, rdpSessionId, tsInfo, verbose, dataToSend);
        }

        public static XDocument VirtualChannelSendXmlAndGetReply(string channelName, int rdpSessionId, TerminalServerInfo tsInfo, bool verbose, XDocument docToSend)
        {
            VerboseDebugLog(verbose, $"**** Getting information from RDP client via virtual channel {channelName}");

            var virtualChannelHandle = IntPtr.Zero;

            if (s_SystemInfo == null)
            {
                s_SystemInfo = SystemInformation.GetSystemInformation(null, null, null, true);
            }

            object rdpClientLock;

            // The dictionary lock covers only lookup and creation, so concurrent callers for one
            // session get the same object while the exchange itself runs outside it and different
            // sessions can proceed in parallel.
            lock (s_Locks)
            {
                if (!s_Locks.ContainsKey(rdpSessionId))
                {
                    s_Locks[rdpSessionId] = new object();
                }
                rdpClientLock = s_Locks[rdpSessionId];
            }

            // Holding the session lock for the whole exchange keeps two callers on one session
            // from interleaving writes or reading each other's replies.
            lock (rdpClientLock)
            {
                try
                {
                    virtualChannelHandle = tsInfo.WTSVirtualChannelOpen(rdpSessionId, channelName);

                    if (virtualChannelHandle == IntPtr.Zero)
                    {
                        VerboseDebugLog(verbose, $"**** Failed opening {channelName}");
                        return null;
                    }
                    VerboseDebugLog(verbose, $"**** Succeeded opening {channelName}");

                    // Encoding.Unicode is UTF-16 little-endian, two bytes per character, so a
                    // 10-character document becomes 20 bytes; the reply is decoded the same way.
                    var valueToSend = Encoding.Unicode.GetBytes(docToSend.ToString());

                    var bytesWritten = 0;
                    if (!TerminalServerInfo.WTSVirtualChannelWrite(virtualChannelHandle, valueToSend, valueToSend.Length, ref bytesWritten))
                    {
                        VerboseDebugLog(verbose, $"**** failed writing to {channelName}");
                        return null;
                    }

                    // A short write counts as failure and is not retried.
                    if (bytesWritten != valueToSend.Length)
                    {
                        VerboseDebugLog(verbose, $"**** failed writing {valueToSend.Length} byte to {channelName}");
                        return null;
                    }


                    using (var ms = new System.IO.MemoryStream())
                    {
                        var readBuffer = new byte[2000];
                                        while (true)
                        {
                            int bytesRead = 0;
                            // A failed read, or one returning zero bytes, returns null even if
                            // part of a reply is already buffered.
                            if (!TerminalServerInfo.WTSVirtualChannelRead(
                                            virtualChannelHandle,
                                            5000,
                                            readBuffer,
                                            readBuffer.Length,
                                            ref bytesRead))
                            {
                                VerboseDebugLog(verbose, $"**** failed reading from {channelName}");
                                return null;
                            }

                            if (bytesRead == 0)
                            {
                                VerboseDebugLog(verbose, $"**** failed reading bytes from to {channelName}");
                                return null;

                            }
                            VerboseDebugLog(verbose, $"**** Read {bytesRead} bytes from {channelName}");

                            ms.Write(readBuffer, 0, bytesRead);
                            // GetBuffer can be longer than the data written, so decoding is
                            // bounded by ms.Length and covers every chunk gathered so far.
                            var readString = Encoding.Unicode.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                            VerboseDebugLog(verbose, $"**** Read Value: '{readString}'");

                            try
                            {
                                // A parse failure is taken to mean the reply is incomplete. For
                                // example, a 3000-byte reply fails to parse after the first
                                // 2000-byte read and succeeds after the next 1000.
                                return XDocument.Parse(readString, LoadOptions.None);
                            }
                            catch (Exception)
                            {
                                VerboseDebugLog(verbose, $"**** Data is partial");
                            }
                        }
                    }


                }
                catch (Exception ex)
                {
                    // Any other exception during open, write or read is logged and turned into a
                    // null result.
                    VerboseDebugLog(
                        verbose,
                        $"**** Unexpected Error occurred while trying to read from {channelName}. Reason: {ex.Message}");
                    return null;
                }
                finally
                {
                    // Runs on every exit path, including the early null returns, and closes only a
                    // handle that was actually opened.
                    if (virtualChannelHandle != IntPtr.Zero)
                    {
                        TerminalServerInfo.WTSVirtualChannelClose(virtualChannelHandle);
                    }
                }
            }
        }
    }
}
