/*
 * Opens a timed section on the global timers, named after the calling member by default.
 */
namespace Lorsalia.Utilities.Generic
{
    public class Timed
    {
        public static TimedSectionHelper Block(
            [System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            return NamedTimerCollection.GlobalTimers.TimedSection(name);
        }
    }
}
