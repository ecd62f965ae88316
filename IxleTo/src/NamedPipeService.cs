/*
 * Defines the one-operation pipe contract and its service, which forwards each call to the owning
 * NamedPipeHost.
 */
using System;
using System.ServiceModel;

namespace IxleTo
{
    [ServiceContract]
    public interface INamedPipeService
    {
        [OperationContract]
        bool SendSeamlessArgsOnNamedPipe(string program, string args, string workingDir, string connectionName);
    }

    /// <summary>
    /// InstanceContextMode.Single is required because NamedPipeHost passes a ready-made instance to
    /// ServiceHost, and ConcurrencyMode.Single makes calls on it run one at a time.
    /// </summary>
    [ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Single, InstanceContextMode = InstanceContextMode.Single)]
    public class NamedPipeService : INamedPipeService
    {
        public NamedPipeHost PipeHost { get; internal set; }
        public NamedPipeService(NamedPipeHost pipeHost)
        {
            PipeHost = pipeHost;
        }
                
        public bool SendSeamlessArgsOnNamedPipe(string program, string args, string workingDir, string connectionName)
        {
            PipeHost.SendSeamless(program, args, workingDir, connectionName);
            // Returns true whenever SendSeamless returns without throwing.
            return true;
        }
    }
}
