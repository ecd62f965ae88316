/*
 * Hosts the receiving side of the named pipe. ConnectToPipe opens a WCF ServiceHost around a
 * single NamedPipeService instance, whose calls come back through SendSeamless and are handed to
 * the RdpController given at construction. The constructor only stores settings, so ConnectToPipe
 * must run before any client can connect, and Shutdown closes or aborts the host.
 */
using System;
using Lorsalia.Utilities.Generic;
using System.ServiceModel;

namespace IxleTo
{
    public class NamedPipeHost
    {
        private RdpController m_RdpController;
        NetNamedPipeBinding m_Binding;
        string m_PipeUri;
        private ServiceHost m_ServiceHost;

        public void SendSeamless(string program, string args, string workingDir, string connectionName)
        {
            m_RdpController.StartNewSeamlessApplication(program, args, workingDir, connectionName);
        }

        public NamedPipeHost(string pipeName, RdpController rdpController)
        {
            m_RdpController = rdpController;

            m_PipeUri = "net.pipe://localhost/" + pipeName;
            m_Binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
        }

        public bool ConnectToPipe()
        {
            try
            {
                var service = new NamedPipeService(this);
                m_ServiceHost = new ServiceHost(service, new Uri(m_PipeUri));
                // The relative address "Seamless" joined to m_PipeUri yields the full endpoint
                // address that NamedPipeClient builds.
                m_ServiceHost.AddServiceEndpoint(typeof(INamedPipeService), new NetNamedPipeBinding(), "Seamless");
                m_ServiceHost.Open();
                Debugging.DebugMessage($"Service Host started. Available for connections");
            }
            catch (Exception ex)
            {
                // A host that failed partway through opening is aborted and cleared, so a later
                // ConnectToPipe starts fresh.
                Shutdown(true);
                Debugging.DebugMessage($"Error in ConnectToPipe: {ex}");
                return false;
            }
            return true;
        }

        internal void Shutdown(bool abort)
        {
            if (m_ServiceHost != null)
            {
                try
                {
                    if (abort)
                        m_ServiceHost.Abort();
                    else
                        m_ServiceHost.Close();
                }
                catch
                {
                }
                // Cleared even when Close or Abort threw, so repeated Shutdown calls do nothing.
                m_ServiceHost = null;
            }
        }
    }
}
