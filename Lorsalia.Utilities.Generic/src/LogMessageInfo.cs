/*
 * Serializable record of one log message's purpose, parameter text and descriptor name, settable
 * only within its assembly; ToString prints all three in angle brackets.
 */
using System;

namespace Lorsalia.Utilities.Generic
{
    [Serializable]
    [RequiresBackwardCompatibility]
    public class LogMessageInfo
    {
        public LogMessageDescriptorType Purpose { get; internal set; }
        public string Parameters { get; internal set; }
        public string DescriptorName { get; internal set; }
        public override string ToString()
        {
            return $"<LogMessageInfo '{DescriptorName}', '{Parameters}', '{Purpose}'>";
        }
    }
}
