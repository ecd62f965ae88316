using Lorsalia.Utilities.Generic;
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Principal;
using System.Text;

namespace IxleTo
{
    internal static class ESGConnection
    {
        /// <summary>
        /// Encodes an integer as "1", then its digit count, then its digits. For example, 5 becomes
        /// "115" and 14 becomes "1214". A minus sign counts as a digit.
        /// </summary>
        private static string BuildTripletString(int value)
        {
            var digitCount = value.ToString().Length;
            var tripletString = "";
            if (digitCount >= 1)
            {
                tripletString = "1";
                tripletString += digitCount.ToString();
                tripletString = tripletString + value;
            }
            return tripletString;
        }
        /// <summary>
        /// Encodes a string as the number of digits in its byte length, then the length, then the
        /// text. Length is counted in UTF-8 bytes, so "SSL" becomes "13SSL" and "é" becomes "12é".
        /// An empty string becomes "10".
        /// </summary>
        private static string BuildTripletString(string value)
        {
            int byteLength = Encoding.UTF8.GetByteCount(value);
            string tripletString = "";
            if (byteLength >= 1)
            {
                tripletString = System.Math.Floor(System.Math.Log10(byteLength) + 1).ToString();
                tripletString += byteLength;
                tripletString += value;
            }
            else if (byteLength == 0)
                tripletString = "10";
            return tripletString;
        }

        /// <summary>
        /// Returns the first interface with a non-empty physical address, or null if there is none.
        /// The caller then falls back to the machine name.
        /// </summary>
        internal static string GetMACAddress()
        {
            System.Net.NetworkInformation.NetworkInterface[] nics = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();

            foreach (System.Net.NetworkInformation.NetworkInterface adapter in nics)
            {

                System.Net.NetworkInformation.IPInterfaceProperties properties = adapter.GetIPProperties();
                string address = adapter.GetPhysicalAddress().ToString();
                if (!String.IsNullOrEmpty(address))
                {
                    return (address);
                }
            }
            return null;
        }

        /// <summary>
        /// Each parameter is written as an ID triplet followed by a value triplet. The
        /// authentication block is built separately as its own triplet string, then wrapped as a
        /// single value.
        /// </summary>
        public static byte[] ESGHandshakeMessageBuilder(string iphost, string port, string Username, string token, string authUser, string authPassword)
        {
            // ESG Handshake 

            string tripletString = "BgwS"; //Version = 1
            string windowsUserName = WindowsIdentity.GetCurrent().Name;

            tripletString += BuildTripletString(1); // 1 - Generic

            tripletString += BuildTripletString(1); // LOGIN request
            tripletString += BuildTripletString(11); // Local_user_name
            tripletString += BuildTripletString(WindowsIdentity.GetCurrent().Name);
            tripletString += BuildTripletString(1); // Client string for log
            tripletString += BuildTripletString("Lorsalia " + Assembly.GetExecutingAssembly().GetName().Name + " ver " + Assembly.GetExecutingAssembly().GetName().Version + " on " + Environment.OSVersion.ToString());

            tripletString += BuildTripletString(2); // User Name
            // An empty or null Username falls back to the current Windows account name.
            tripletString += BuildTripletString(StringUtilities.EmptyAsNull(Username) ?? windowsUserName);

            tripletString += BuildTripletString(4); // Remote Host
            tripletString += BuildTripletString(iphost);
            tripletString += BuildTripletString(5); // Remote Port
            tripletString += BuildTripletString(port);

           tripletString += BuildTripletString(6); // Session Key
            tripletString += BuildTripletString("");

            tripletString += BuildTripletString(7); // esg_status_code

            tripletString += BuildTripletString("");

            tripletString += BuildTripletString(8); // esg_status_msg
            tripletString += BuildTripletString("");

            tripletString += BuildTripletString(9); // Local_device_name
            tripletString += BuildTripletString(System.Environment.MachineName);

            tripletString += BuildTripletString(10); // Local_device_id
            tripletString += BuildTripletString(GetMACAddress() ?? System.Environment.MachineName);

            tripletString += BuildTripletString(3); // Authentication_req

            string authRequestString = BuildTripletString(1); // User name type
            // A non-empty token takes priority, and no user name or password is sent when a token
            // is used.
            if (!String.IsNullOrEmpty(token))
            {
                authRequestString += BuildTripletString(3); // Token name type
                authRequestString += BuildTripletString(4); // Token
                authRequestString += BuildTripletString(token);
            }
            else
            {
                authRequestString += BuildTripletString(1); // User name type
                authRequestString += BuildTripletString(1); // User name
                authRequestString += BuildTripletString(authUser);
                authRequestString += BuildTripletString(2); // password type
                // A null password is sent as an empty value, "10".
                authRequestString += BuildTripletString(authPassword ?? "");
            }
            tripletString += BuildTripletString(authRequestString);
           
            tripletString += BuildTripletString(12); // Client to GW Protocol
            tripletString += BuildTripletString("SSL");

            tripletString += BuildTripletString(13); // GW to Host Protocol
            tripletString += BuildTripletString("PLAINTEXT");

            tripletString += BuildTripletString(14); // Process Id for Build session ID
            tripletString += BuildTripletString(Process.GetCurrentProcess().Id.ToString());

            tripletString += BuildTripletString(16); // Source of Connection Broker
            tripletString += BuildTripletString("WebConnect"); //always "WebConnect"

            tripletString += BuildTripletString(19); // use_data_encapsulation
            tripletString += BuildTripletString("true");


            return (Encoding.UTF8.GetBytes(tripletString));
        }

        /// <summary>
        /// Walks down the chain of inner exceptions, one line each. It stops at a message that is
        /// empty or already contained in its parent's message.
        /// </summary>
        private static string Get_inner_exception_message(Exception e)
        {
            if (e.InnerException != null && !String.IsNullOrEmpty(e.InnerException.Message)
                && e.Message.IndexOf(e.InnerException.Message) == -1)
            {
                return ("\n" + e.InnerException.Message + Get_inner_exception_message(e.InnerException));
            }

            return (string.Empty);
        }

        public static string GetInnerExceptionMessage(Exception e)
        {
            if (e.InnerException != null && !String.IsNullOrEmpty(e.InnerException.Message)
                && e.Message.IndexOf(e.InnerException.Message) == -1)
            {
                return (e.InnerException.Message + Get_inner_exception_message(e.InnerException));
            }

            return (string.Empty);
        }
        /// <summary>
        /// Appends the inner exception messages under "Details:" only when there are any, so a
        /// single exception returns just its own message.
        /// </summary>
        public static string FullMessage(this Exception e)
        {
            var fullMessage = e.Message;

            var inner_exception_message = ESGConnection.GetInnerExceptionMessage(e);
            if (!String.IsNullOrEmpty(inner_exception_message))
            {
                fullMessage += "\nDetails: ";
                fullMessage += inner_exception_message;
            }

            return (fullMessage);
        }
        #region Exceptions
        public class VisitorHandshakeFailureException : Exception
        {
            public VisitorHandshakeFailureException(
                string message) :
                    base(
                        message)
            {
            }
        }
        #endregion
    }
}
