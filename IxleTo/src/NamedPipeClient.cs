/*
 * Sends one program launch request (program, arguments, working directory, connection name) over a
 * WCF named pipe to an instance already hosting INamedPipeService at the "Seamless" endpoint. The
 * constructor builds the channel factory and proxy. SendSeamlessDataOnNamedPipe makes the single
 * call and then aborts the factory, so each instance serves one request.
 */
using Lorsalia.Utilities.Generic;
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace IxleTo
{
    public class NamedPipeClient
    {
        public INamedPipeService proxy;
        private string address;
        private ChannelFactory<INamedPipeService> factory;

        public NamedPipeClient(string pipeName)
        {
            address = "net.pipe://localhost/" + pipeName + "/Seamless";
            try
            {
                factory = new ChannelFactory<INamedPipeService>(new NetNamedPipeBinding(), new EndpointAddress(address));
                proxy = factory.CreateChannel();
            }
            catch (Exception ex)
            {
                // On failure proxy stays null, so the later send throws and is caught by its
                // general handler, which returns false.
                Debugging.DebugMessage($"Error in NamedPipeClient: {ex}");
            }
        }

        public bool SendSeamlessDataOnNamedPipe(string program, string args, string workingDir, string connectionName)
        {
            try
            {
                return proxy.SendSeamlessArgsOnNamedPipe(program, args, workingDir, connectionName);
            }
            catch (EndpointNotFoundException)
            {
                Debugging.DebugMessage($"No existing IxleTo to handle session sharing request");
                return false;
            }
            catch (Exception ex)
            {
                Debugging.DebugMessage($"Error in SendSeamlessDataOnNamedPipe: {ex}");
                return false;
            }
            finally
            {
                // The client sends once; aborting the factory releases its channel and the pipe.
                factory?.Abort();
            }
        }
    }
}
