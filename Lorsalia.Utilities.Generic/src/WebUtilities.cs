/*
 * Builds WCF web bindings and switches a process-wide server certificate validation callback.
 * GetWebHttpBinding creates a default or named WebHttpBinding and turns on transport security for
 * https URLs. The Allow/Disallow pair adds or removes a handler on ServicePointManager and toggles
 * revocation-list checking, with a static flag guarding the change.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.ServiceModel;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;


namespace Lorsalia.Utilities.Generic
{
    public static class WebUtilities
    {
        public static WebHttpBinding GetWebHttpBinding(string url,string configurationName=null)
        {
            WebHttpBinding binding = null;
            if (string.IsNullOrEmpty(configurationName))
            {
                binding = new WebHttpBinding();
            }
            else
            {
                binding = new WebHttpBinding(configurationName);
            }
            if (url.StartsWith("https"))
            {
                binding.Security.Mode = WebHttpSecurityMode.Transport;
            }
            return binding;
        }

        private static bool CertificateValidationHandler(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return true;
        }

        /// <summary>
        /// Records whether the handler is currently combined into the global callback. Repeated
        /// calls therefore neither add it twice nor try to remove it when it is absent.
        /// Delegate.Remove matches the new delegate because it wraps the same static method.
        /// </summary>
        private static bool s_UntrustedSet = false;

        public static void AllowUntrustedCertificates()
        {
            if (!s_UntrustedSet)
            {
                s_UntrustedSet = true;
                ServicePointManager.ServerCertificateValidationCallback = (RemoteCertificateValidationCallback)Delegate.Combine(ServicePointManager.ServerCertificateValidationCallback, new RemoteCertificateValidationCallback(CertificateValidationHandler));
                ServicePointManager.CheckCertificateRevocationList = false;
            }
        }

        public static void DisallowUntrustedCertificates()
        {
            if (s_UntrustedSet)
            {
                s_UntrustedSet = false;
                ServicePointManager.ServerCertificateValidationCallback = (RemoteCertificateValidationCallback)Delegate.Remove(ServicePointManager.ServerCertificateValidationCallback, new RemoteCertificateValidationCallback(CertificateValidationHandler));
                ServicePointManager.CheckCertificateRevocationList = true;
            }
        }
    }
}
