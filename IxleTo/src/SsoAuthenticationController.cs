/*
 * Answers single sign-on requests that arrive on one virtual channel. Receive parses the incoming
 * XML and walks the comma-separated SupportedLoginTypes in order. It builds an
 * AuthenticationResponse from the first type for which the RdpController holds or can obtain
 * credentials, then sends it back on the same channel. IsValid and ChannelList let the caller
 * route only that channel's messages here.
 */
using Lorsalia.Utilities.Generic;
using System;
using System.Linq;
using System.Xml.Linq;

namespace IxleTo
{
    class SsoAuthenticationController
    {
        public RdpController RdpClient
        {
            get;
            set;
        }

        /// <summary>
        /// Name of the one channel this controller handles; the reply goes out on it too.
        /// </summary>
        private const string ChannelT = "ERICOMT";

        public string ChannelList
        {
            get { return ChannelT; }
        }

        public SsoAuthenticationController(RdpController rdpController)
        {
            RdpClient = rdpController;
        }

        /// <summary>
        /// Exact, case-sensitive match against the single channel name.
        /// </summary>
        public bool IsValid(string channelName)
        {
            return channelName == ChannelT;
        }

        public void Receive(string unicodeMessage)
        {
            try
            {
                // Single throws unless exactly one SupportedLoginTypes element exists; the catch
                // then logs the message and no reply is sent.
                string supportedLoginTypes = XDocument.Parse(unicodeMessage).Descendants("SupportedLoginTypes").Single().Value;
                // Entries are not trimmed, so "Kerberos, OAuth" yields " OAuth", which falls to
                // the default case.
                var loginTypes = supportedLoginTypes.Split(',');
                var response = new XDocument();
                foreach (var type in loginTypes)
                {
                    // The response holds one ticket: that of the first listed type the client has.
                    if (response.Root != null)
                        break;
                    switch (type)
                    {
                        case "Kerberos":
                            // Stored tickets are used only when both are present; otherwise, in
                            // Kerberos mode, tickets are requested for an SPN.
                            if ((!string.IsNullOrEmpty(RdpClient.SsoKerberosT1)) &&
                                ((!string.IsNullOrEmpty(RdpClient.SsoKerberosT2))))
                            {
                                response.Add(
                                    new XElement("AuthenticationResponse",
                                      new XElement("Kerberos",
                                        new XElement("ServiceTicket", RdpClient.SsoKerberosT1),
                                        new XElement("TGT", RdpClient.SsoKerberosT2))
                                    )
                                );
                            }
                            else if (RdpClient.KerberosMode)
                            {
                                string spn = "";
                                if (!string.IsNullOrEmpty(RdpClient.SsoKerberosSPN))
                                {
                                    spn = RdpClient.SsoKerberosSPN;
                                }
                                else if (!RdpClient.WcClient)
                                {
                                    // Used only when no SPN is configured and the client is not a
                                    // WcClient; FullAddress "srv01" gives "HOST/srv01". With
                                    // neither, no Kerberos response is added and the loop moves on
                                    // to the next type.
                                    spn = string.Format("HOST/{0}", RdpClient.FullAddress);
                                }
                                if (!string.IsNullOrEmpty(spn))
                                {
                                    Traced.Message($"Using SPN {spn}");
                                    string serviceTicket = KerberosTicketProvider.GetTicketAsBase64(spn);
                                    Traced.Message($"Got service ticket");
                                    string tgt = KerberosTicketProvider.GetTgtAsBase64();
                                    Traced.Message($"Got tgt");
                                    response.Add(
                                        new XElement("AuthenticationResponse",
                                          new XElement("Kerberos",
                                            new XElement("ServiceTicket", serviceTicket),
                                            new XElement("TGT", tgt)
                                            )
                                        )
                                    );
                                }
                            }
                            break;
                        case "OAuth":
                            if (!string.IsNullOrEmpty(RdpClient.SsoOAuthT1))
                            {
                                response.Add(new XElement("AuthenticationResponse", new XElement("OAuth", 
                                                new XElement("Ticket", RdpClient.SsoOAuthT1))));
                            }
                            else
                                Traced.Message($"Unsupported login type {type}");
                            break;
                        case "SAML":
                            if (!string.IsNullOrEmpty(RdpClient.SsoSamlT1))
                            {
                                response.Add(new XElement("AuthenticationResponse", new XElement("SAML", new XElement("ServiceTicket", RdpClient.SsoSamlT1))));
                            }
                            else
                                Traced.Message($"Unsupported login type {type}");
                            break;
                        case "UserPassword":
                            // This type never adds a response; it only logs when the user name or
                            // password is missing, and the loop continues to the next type.
                            if (string.IsNullOrEmpty(RdpClient.Username) ||
                               (string.IsNullOrEmpty(RdpClient.HtmlPassword)))
                            {
                                Traced.Message($"Unsupported login type {type}");
                            }
                            break;
                        default:
                            Traced.Message($"Unsupported login type {type}");
                            break;
                    }
                }
                // Sent even when no type matched, in which case the document carries no elements.
                RdpClient.Client7.SendOnVirtualChannel(ChannelT, response.ToString());
            }
            catch (Exception ex)
            {
                // Any parse or send failure is logged together with the raw message.
                Traced.Message($"Error in Receive {ex.Message} {unicodeMessage}");
            }
        }
    }
}
