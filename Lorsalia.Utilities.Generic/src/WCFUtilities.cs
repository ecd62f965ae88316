using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;

namespace Lorsalia.Utilities.Generic
{
    public static class WcfUtilities
    {
        public static Binding CreateBinding(string psuedoUrl, string bindingName = null)
        {
            if (psuedoUrl.StartsWith("net.pipe:"))
            {
                if (bindingName != null)
                {
                    return new NetNamedPipeBinding(bindingName);
                }
                return new NetNamedPipeBinding();
            }
            else if (psuedoUrl.StartsWith("net.tcp:"))
            {
                if (bindingName != null)
                {
                    return new NetTcpBinding(bindingName);
                }
                return new NetTcpBinding { Security = { Mode = SecurityMode.None } };
            }
            else if (psuedoUrl.StartsWith("ws.http:"))
            {
                if (bindingName != null)
                {
                    return new WSHttpBinding(bindingName);
                }
                return new WSHttpBinding();
            }
            else if (psuedoUrl.StartsWith("http:"))
            {
                if (bindingName != null)
                {
                    return new BasicHttpBinding(bindingName);
                }
                return new BasicHttpBinding();
            }
            else
            {
                throw new TranslationException(TranslatableMessage.Create(UtilityException.UnrecognizedPsuedoUrl, psuedoUrl));
            }
        }

        public static string GetBaseAddress(string psuedoUrl)
        {
            string result = psuedoUrl.Substring(0, psuedoUrl.LastIndexOf("/"));
            if (result.StartsWith("ws."))
            {
                result = result.Substring(3);
            }
            return result;
        }

        public static string GetUrl(string psuedoUrl)
        {
            if (psuedoUrl.StartsWith("ws."))
            {
                psuedoUrl = psuedoUrl.Substring(3);
            }
            return psuedoUrl;
        }

        public static string GetServiceName(string psuedoUrl)
        {
            return psuedoUrl.Substring(psuedoUrl.LastIndexOf("/") + 1);
        }

        public static EndpointAddress CreateEndpointAddress(string psuedoUrl)
        {
            return new EndpointAddress(WcfUtilities.GetBaseAddress(psuedoUrl) + "/" + WcfUtilities.GetServiceName(psuedoUrl));
        }

        public static void UsingServiceClient<TClient>(TClient client, Action<TClient> execute) where TClient : class
        {
            DebuggingNoTranslate.AlwaysAssert(client != null);
            ICommunicationObject ccc = client as IClientChannel;
            Debugging.AlwaysAssert(UtilityError.NotAIClientChannel, ccc != null);
            try
            {
                execute(client);
                ccc.Close();
            }
            catch (CommunicationException)
            {
                ccc.Abort();
                throw;
            }
            catch (TimeoutException)
            {
                ccc.Abort();
                throw;
            }
            catch (Exception)
            {
                ccc.Abort();
                throw;
            }
        }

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
                webPageDirectory = System.IO.Path.GetFullPath(webPageDirectory).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
                string safePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(webPageDirectory, pathFromUrl));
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
