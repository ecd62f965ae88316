/*
 * Serializable pair of a server id string and an instance number, shown by ToString as
 * '<StandaloneServerId abc 7>'.
 */
using System;

namespace Lorsalia.Utilities.Generic
{
    [Serializable]
    [RequiresBackwardCompatibility]
    public class StandaloneServerId
    {
        public string ServerId { get; set; }

        public long InstanceId { get; set; }

        public override string ToString()
        {
            return string.Format("<StandaloneServerId {0} {1}>", ServerId, InstanceId);
        }
    }
}
