/*
 * Turns "pseudo-URLs" into WCF objects and offers helpers for WCF web operations. The scheme
 * prefix picks the binding type. The text before the last "/" gives the base address, with a "ws."
 * prefix removed, and the part after it gives the service name. UsingServiceClient runs an action
 * against a client channel and then closes or aborts it. FileToLoad maps a request path to a file
 * under a web directory; when it rejects the path, it writes the status into the current outgoing
 * web response and returns an error stream.
 */
using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;

namespace Lorsalia.Utilities.Generic
{
    public static class WcfUtilities
    {
        /// <summary>
        /// The prefix alone picks the binding type. A bindingName loads the named configuration for
        /// that binding type. An unrecognized prefix throws a TranslationException.
        /// </summary>
        public static Binding CreateBinding(string pseudoUrl, string bindingName = null)
        {
            if (pseudoUrl.StartsWith("net.pipe:"))
            {
                if (bindingName != null)
                {
                    return new NetNamedPipeBinding(bindingName);
                }
                return new NetNamedPipeBinding();
            }
            else if (pseudoUrl.StartsWith("net.tcp:"))
            {
                if (bindingName != null)
                {
                    return new NetTcpBinding(bindingName);
                }
                return new NetTcpBinding { Security = { Mode = SecurityMode.None } };
            }
            else if (pseudoUrl.StartsWith("ws.http:"))
            {
                if (bindingName != null)
                {
                    return new WSHttpBinding(bindingName);
                }
                return new WSHttpBinding();
            }
            else if (pseudoUrl.StartsWith("http:"))
            {
                if (bindingName != null)
                {
                    return new BasicHttpBinding(bindingName);
                }
                return new BasicHttpBinding();
            }
            else
            {
                throw new TranslationException(TranslatableMessage.Create(UtilityException.UnrecognizedPsuedoUrl, pseudoUrl));
            }
        }

        public static string GetBaseAddress(string pseudoUrl)
        {
            string result = pseudoUrl.Substring(0, pseudoUrl.LastIndexOf("/"));
            if (result.StartsWith("ws."))
            {
                result = result.Substring(3);
            }
            return result;
        }

        public static string GetUrl(string pseudoUrl)
        {
            if (pseudoUrl.StartsWith("ws."))
            {
                pseudoUrl = pseudoUrl.Substring(3);
            }
            return pseudoUrl;
        }

        /// <summary>
        /// Everything after the last "/", for example "Name". With no "/" the whole string is
        /// returned.
        /// </summary>
        public static string GetServiceName(string pseudoUrl)
        {
            return pseudoUrl.Substring(pseudoUrl.LastIndexOf("/") + 1);
        }

        public static EndpointAddress CreateEndpointAddress(string pseudoUrl)
        {
            return new EndpointAddress(WcfUtilities.GetBaseAddress(pseudoUrl) + "/" + WcfUtilities.GetServiceName(pseudoUrl));
        }

        /// <summary>
        /// The client must also implement IClientChannel, which the second assertion checks. Close
        /// sits inside the try, so a failing Close is also answered with Abort. Every exception is
        /// rethrown after the abort.
        /// </summary>
        public static void UsingServiceClient<TClient>(TClient client, Action<TClient> execute) where TClient : class
        {
            DebuggingNoTranslate.AlwaysAssert(client != null);
            ICommunicationObject communicationObject = client as IClientChannel;
            Debugging.AlwaysAssert(UtilityError.NotAIClientChannel, communicationObject != null);
            try
            {
                execute(client);
                communicationObject.Close();
            }
            catch (CommunicationException)
            {
                communicationObject.Abort();
                throw;
            }
            catch (TimeoutException)
            {
                communicationObject.Abort();
                throw;
            }
            catch (Exception)
            {
                communicationObject.Abort();
                throw;
            }
        }

        /// <summary>
        /// Needs a current WebOperationContext. With text, it returns a new HTML stream rewound to
        /// position 0; without text, it returns null after setting only the status.
        /// </summary>
        private static System.IO.Stream SetResponse(HttpStatusCode code, string description, string streamText)
        {
            WebOperationContext.Current.OutgoingResponse.StatusCode = code;
            WebOperationContext.Current.OutgoingResponse.StatusDescription = description;
            if (streamText != null)
            {
                WebOperationContext.Current.OutgoingResponse.ContentType = "text/html";
                var result = new System.IO.MemoryStream();
                byte[] buffer = streamText.GetBytes();
                result.Write(buffer, 0, buffer.Length);
                result.Position = 0;
                return result;
            }
            return null;
        }

        /// <summary>
        /// Returns the file, or returns null with outErrorStream set. The path is refused with
        /// Forbidden when it is rooted, when it resolves outside webPageDirectory, when it has no
        /// extension, or when resolving it throws. A missing file gives Not Found.
        /// </summary>
        public static System.IO.FileInfo FileToLoad(string pathFromUrl, string webPageDirectory, out System.IO.Stream outErrorStream)
        {
            outErrorStream = null;
            try
            {
                if (System.IO.Path.IsPathRooted(pathFromUrl))
                {
                    outErrorStream = SetResponse(HttpStatusCode.Forbidden, "Forbidden", "Forbidden");
                    return null;
                }
                // The trailing separator keeps the prefix test from matching a sibling folder.
                // With base "C:\site\", the path "..\site2\a.html" resolves to "C:\site2\a.html",
                // which fails the test; against a base of "C:\site" it would pass.
                webPageDirectory = System.IO.Path.GetFullPath(webPageDirectory).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
                string safePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(webPageDirectory, pathFromUrl));
                // Compared case-insensitively, so differences in letter case within the same
                // directory still count as inside it.
                if (!safePath.StartsWith(webPageDirectory, StringComparison.InvariantCultureIgnoreCase))
                {
                    outErrorStream = SetResponse(HttpStatusCode.Forbidden, "Forbidden", "Forbidden");
                    return null;
                }
                if (string.IsNullOrEmpty(System.IO.Path.GetExtension(safePath)))
                {
                    outErrorStream = SetResponse(HttpStatusCode.Forbidden, "Forbidden", "Forbidden");
                    return null;
                }
                var result = new System.IO.FileInfo(safePath);
                if (!result.Exists)
                {
                    outErrorStream = SetResponse(HttpStatusCode.NotFound, "Not Found", "Not Found");
                    return null;
                }
                return result;
            }
            catch
            {
                outErrorStream = SetResponse(HttpStatusCode.Forbidden, "Forbidden", "Forbidden");
                return null;
            }
        }
    }
}
