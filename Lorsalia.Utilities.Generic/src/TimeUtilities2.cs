using System;
using System.Management;

namespace Lorsalia.Utilities.Generic
{
    // .Net's DateTime.Now and DateTimeOffset.Now have issues when reporting local time (not UTC) when it's midnight and the time
    // zone uses daylight savings time.  DateTime just lumps 2am Berlin time and 1am Berlin time together so you can't tell if you're
    // unfortunate enough to be running between 2:00:00am and 2:00:00:59am Berlin time.  As of .Net 4.7.2, DateTimeOffset is better
    // because it does tell you which of the two ambiguous hours it is, but .Net's DateTimeOffset doesn't know enough about time zone
    // rules to always return the correct value.
    public static class TimeUtilities2
    {
        [Obsolete("Use TimeUtilites.NowChecked")]
        public static DateTime Now
        {
            get
            {
                return DateTime.Now;
            }
        }

        /// <summary>
        /// Same value as Now, but without the obsolete warning, for callers that want plain local
        /// time.
        /// </summary>
        public static DateTime NowLocal
        {
            get
            {
                return DateTime.Now;
            }
        }
    }
}
