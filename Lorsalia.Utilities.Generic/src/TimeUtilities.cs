/*
 * Helpers for time stamps, rounding and time zones. The formatting methods turn DateTime values
 * into a short local clock stamp, or into a round-trip UTC string and back. The comparison,
 * rounding and week-start helpers work directly on ticks and days. The time-zone part inverts a
 * fixed Windows-to-IANA table once, when the type loads. GetTimeZoneForUse resolves a name by
 * trying that reverse table, then the name as a system ID, then a default or the local zone, and
 * GetTimeZoneIdForUse returns the ID of that result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Lorsalia.Utilities.Generic
{
    public static class TimeUtilities
    {
        public static string TmStamp
        {
            get
            {
                // The custom H:mm:ss format gives a 24-hour clock with no leading zero on the
                // hour, such as 9:05:03 or 21:05:03. The colons take the current culture's time
                // separator, and the trailing space lets callers put the stamp straight in front
                // of a message.
                return TimeUtilities2.NowLocal.ToString("H:mm:ss") + " ";
            }
        }

        public static string ToUtcString(this DateTime dateTime)
        {
            // ToUniversalTime treats an Unspecified value as local and leaves a Utc value
            // unchanged. The result has Utc kind, so the round-trip "o" pattern ends in Z and
            // keeps seven fractional digits, which FromUtcString reads back to the same instant.
            return dateTime.ToUniversalTime().ToString("o");
        }

        public static DateTime FromUtcString(this string dateTime)
        {
            // Text with Z or an offset parses to local time, and text with neither parses as
            // Unspecified and is then treated as local, so both end as a Utc value; unparseable
            // text throws FormatException.
            return DateTime.Parse(dateTime, CultureInfo.InvariantCulture).ToUniversalTime();
        }

        public static bool TimesWithinMsOrNull(DateTime? t1, DateTime? t2, int ms)
        {
            // Nullable equality holds when both are null or both have the same ticks, ignoring
            // Kind, so two nulls, or identical values, pass even with a negative ms.
            if (t1 == t2)
                return true;
            // Exactly one null never matches, whatever the tolerance.
            if (t1 == null || t2 == null)
                return false;
            // The bound is inclusive and symmetric: 10:00:00.000 and 10:00:00.250 give |-250| <=
            // 250, true for ms 250 and false for 249; Kind is ignored here as well.
            return Math.Abs((t1.Value - t2.Value).TotalMilliseconds) <= ms;
        }
        /// <summary>
        /// Rounds to the nearest multiple of interval counted from tick zero, with exact halves going up;
        /// for 10:07:30 and 15 minutes the remainder is exactly half, so the result is 10:15:00.
        /// </summary>
        public static DateTime Round(this DateTime dt, TimeSpan interval)
        {
            // A zero-length interval throws DivideByZeroException here.
            var delta = dt.Ticks % interval.Ticks;
            long roundUp = 0;
            // Half or more of the interval rounds up: with 15 minutes, a remainder of 7m29s gives
            // about 0.499 and stays at 10:00, while 7m30s gives exactly 0.5. For a positive
            // interval the ratio lies in [0, 1).
            if ((double)delta / interval.Ticks >= 0.5)
                roundUp = 1;
            // Integer division drops the remainder to reach the lower multiple and roundUp adds
            // one step; the new value has Unspecified kind whatever dt had, and rounding up past
            // DateTime.MaxValue throws ArgumentOutOfRangeException.
            return new DateTime((dt.Ticks / interval.Ticks + roundUp) * interval.Ticks);
        }
        public static DateTime StartOfWeek(this DateTime dt, DayOfWeek startOfWeek)
        {
            // DayOfWeek runs from Sunday = 0 to Saturday = 6, so this is how many days dt lies
            // after the start day, possibly negative.
            int diff = dt.DayOfWeek - startOfWeek;
            if (diff < 0)
            {
                // Wrapping by 7 keeps the result in the past week: a Sunday with Monday as start
                // gives 0 - 1 = -1, then 6, so the Monday six days earlier.
                diff += 7;
            }

            // Date clears the time of day and keeps the Kind; when dt already falls on the start
            // day, diff is 0 and only the time is cleared.
            return dt.AddDays(-1 * diff).Date;
        }

        /// <summary>
        /// Keys are Windows time zone IDs, and each value lists IANA names separated by single
        /// spaces. Each IANA name may appear in only one value, because the reverse table is built
        /// with Add. This field must stay declared above s_IanaToWindows, since static initializers
        /// run in textual order and the inversion reads this dictionary.
        /// </summary>
        static Dictionary<string, string> s_WindowsToIana = new Dictionary<string, string>
        {
            { "Dateline Standard Time", "Etc/GMT+12" },
            { "UTC-11", "Etc/GMT+11 Pacific/Pago_Pago Pacific/Niue Pacific/Midway" },
            { "Hawaiian Standard Time", "Pacific/Honolulu Pacific/Rarotonga Pacific/Tahiti Pacific/Johnston Etc/GMT+10" },
            { "Alaskan Standard Time", "America/Anchorage America/Juneau America/Metlakatla America/Nome America/Sitka America/Yakutat" },
            { "Pacific Standard Time", "America/Los_Angeles America/Vancouver America/Dawson America/Whitehorse America/Tijuana America/Santa_Isabel PST8PDT" },
            { "US Mountain Standard Time", "America/Phoenix America/Dawson_Creek America/Creston America/Fort_Nelson America/Hermosillo Etc/GMT+7" },
            { "Mountain Standard Time (Mexico)", "America/Chihuahua America/Mazatlan" },
            { "Mountain Standard Time", "America/Denver America/Edmonton America/Cambridge_Bay America/Inuvik America/Yellowknife America/Ojinaga America/Boise MST7MDT" },
            { "Central America Standard Time", "America/Guatemala America/Belize America/Costa_Rica Pacific/Galapagos America/Tegucigalpa America/Managua America/El_Salvador Etc/GMT+6" },
            { "Central Standard Time", "America/Chicago America/Winnipeg America/Rainy_River America/Rankin_Inlet America/Resolute America/Matamoros America/Indiana/Knox America/Indiana/Tell_City America/Menominee America/North_Dakota/Beulah America/North_Dakota/Center America/North_Dakota/New_Salem CST6CDT" },
            { "Central Standard Time (Mexico)", "America/Mexico_City America/Bahia_Banderas America/Merida America/Monterrey" },
            { "Canada Central Standard Time", "America/Regina America/Swift_Current" },
            { "SA Pacific Standard Time", "America/Bogota America/Rio_Branco America/Eirunepe America/Coral_Harbour Pacific/Easter America/Guayaquil America/Port-au-Prince America/Jamaica America/Cayman America/Panama America/Lima Etc/GMT+5" },
            { "Eastern Standard Time (Mexico)", "America/Cancun" },
            { "Eastern Standard Time", "America/New_York America/Nassau America/Toronto America/Iqaluit America/Montreal America/Nipigon America/Pangnirtung America/Thunder_Bay America/Havana America/Detroit America/Indiana/Petersburg America/Indiana/Vincennes America/Indiana/Winamac America/Kentucky/Monticello America/Louisville EST5EDT" },
            { "US Eastern Standard Time", "America/Indianapolis America/Indiana/Marengo America/Indiana/Vevay" },
            { "Venezuela Standard Time", "America/Caracas" },
            { "Paraguay Standard Time", "America/Asuncion" },
            { "Atlantic Standard Time", "America/Halifax Atlantic/Bermuda America/Glace_Bay America/Goose_Bay America/Moncton America/Thule" },
            { "Central Brazilian Standard Time", "America/Cuiaba America/Campo_Grande" },
            { "SA Western Standard Time", "America/La_Paz America/Antigua America/Anguilla America/Aruba America/Barbados America/St_Barthelemy America/Kralendijk America/Manaus America/Boa_Vista America/Porto_Velho America/Blanc-Sablon America/Curacao America/Dominica America/Santo_Domingo America/Grenada America/Guadeloupe America/Guyana America/St_Kitts America/St_Lucia America/Marigot America/Martinique America/Montserrat America/Puerto_Rico America/Lower_Princes America/Grand_Turk America/Port_of_Spain America/St_Vincent America/Tortola America/St_Thomas Etc/GMT+4" },
            { "Newfoundland Standard Time", "America/St_Johns" },
            { "E. South America Standard Time", "America/Sao_Paulo" },
            { "SA Eastern Standard Time", "America/Cayenne Antarctica/Rothera America/Fortaleza America/Araguaina America/Belem America/Maceio America/Recife America/Santarem Atlantic/Stanley America/Paramaribo Etc/GMT+3" },
            { "Argentina Standard Time", "America/Buenos_Aires America/Argentina/La_Rioja America/Argentina/Rio_Gallegos America/Argentina/Salta America/Argentina/San_Juan America/Argentina/San_Luis America/Argentina/Tucuman America/Argentina/Ushuaia America/Catamarca America/Cordoba America/Jujuy America/Mendoza" },
            { "Greenland Standard Time", "America/Godthab" },
            { "Montevideo Standard Time", "America/Montevideo" },
            { "Bahia Standard Time", "America/Bahia" },
            { "Pacific SA Standard Time", "America/Santiago Antarctica/Palmer" },
            { "UTC-02", "Etc/GMT+2 America/Noronha Atlantic/South_Georgia" },
            { "Azores Standard Time", "Atlantic/Azores America/Scoresbysund" },
            { "Cape Verde Standard Time", "Atlantic/Cape_Verde Etc/GMT+1" },
            { "Morocco Standard Time", "Africa/Casablanca Africa/El_Aaiun" },
            { "UTC", "Etc/GMT America/Danmarkshavn" },
            { "GMT Standard Time", "Europe/London Atlantic/Canary Atlantic/Faeroe Europe/Guernsey Europe/Dublin Europe/Isle_of_Man Europe/Jersey Europe/Lisbon Atlantic/Madeira" },
            { "Greenwich Standard Time", "Atlantic/Reykjavik Africa/Ouagadougou Africa/Abidjan Africa/Accra Africa/Banjul Africa/Conakry Africa/Bissau Africa/Monrovia Africa/Bamako Africa/Nouakchott Atlantic/St_Helena Africa/Freetown Africa/Dakar Africa/Sao_Tome Africa/Lome" },
            { "W. Europe Standard Time", "Europe/Berlin Europe/Andorra Europe/Vienna Europe/Zurich Europe/Busingen Europe/Gibraltar Europe/Rome Europe/Vaduz Europe/Luxembourg Europe/Monaco Europe/Malta Europe/Amsterdam Europe/Oslo Europe/Stockholm Arctic/Longyearbyen Europe/San_Marino Europe/Vatican" },
            { "Central Europe Standard Time", "Europe/Budapest Europe/Tirane Europe/Prague Europe/Podgorica Europe/Belgrade Europe/Ljubljana Europe/Bratislava" },
            { "Romance Standard Time", "Europe/Paris Europe/Brussels Europe/Copenhagen Europe/Madrid Africa/Ceuta" },
            { "Central European Standard Time", "Europe/Warsaw Europe/Sarajevo Europe/Zagreb Europe/Skopje" },
            { "W. Central Africa Standard Time", "Africa/Lagos Africa/Luanda Africa/Porto-Novo Africa/Kinshasa Africa/Bangui Africa/Brazzaville Africa/Douala Africa/Algiers Africa/Libreville Africa/Malabo Africa/Niamey Africa/Ndjamena Africa/Tunis Etc/GMT-1" },
            { "Namibia Standard Time", "Africa/Windhoek" },
            { "Jordan Standard Time", "Asia/Amman" },
            { "GTB Standard Time", "Europe/Bucharest Asia/Nicosia Europe/Athens" },
            { "Middle East Standard Time", "Asia/Beirut" },
            { "Egypt Standard Time", "Africa/Cairo" },
            { "Syria Standard Time", "Asia/Damascus" },
            { "E. Europe Standard Time", "Europe/Chisinau" },
            { "South Africa Standard Time", "Africa/Johannesburg Africa/Bujumbura Africa/Gaborone Africa/Lubumbashi Africa/Maseru Africa/Blantyre Africa/Maputo Africa/Kigali Africa/Mbabane Africa/Lusaka Africa/Harare Etc/GMT-2" },
            { "FLE Standard Time", "Europe/Kiev Europe/Mariehamn Europe/Sofia Europe/Tallinn Europe/Helsinki Europe/Vilnius Europe/Riga Europe/Uzhgorod Europe/Zaporozhye" },
            { "Turkey Standard Time", "Europe/Istanbul" },
            { "Israel Standard Time", "Asia/Jerusalem" },
            { "Kaliningrad Standard Time", "Europe/Kaliningrad" },
            { "Libya Standard Time", "Africa/Tripoli" },
            { "Arabic Standard Time", "Asia/Baghdad" },
            { "Arab Standard Time", "Asia/Riyadh Asia/Bahrain Asia/Kuwait Asia/Qatar Asia/Aden" },
            { "Belarus Standard Time", "Europe/Minsk" },
            { "Russian Standard Time", "Europe/Moscow Europe/Kirov Europe/Simferopol Europe/Volgograd" },
            { "E. Africa Standard Time", "Africa/Nairobi Antarctica/Syowa Africa/Djibouti Africa/Asmera Africa/Addis_Ababa Indian/Comoro Indian/Antananarivo Africa/Khartoum Africa/Mogadishu Africa/Juba Africa/Dar_es_Salaam Africa/Kampala Indian/Mayotte Etc/GMT-3" },
            { "Astrakhan Standard Time", "Europe/Astrakhan Europe/Ulyanovsk" },
            { "Iran Standard Time", "Asia/Tehran" },
            { "Arabian Standard Time", "Asia/Dubai Asia/Muscat Etc/GMT-4" },
            { "Azerbaijan Standard Time", "Asia/Baku" },
            { "Russia Time Zone 3", "Europe/Samara" },
            { "Mauritius Standard Time", "Indian/Mauritius Indian/Reunion Indian/Mahe" },
            { "Georgian Standard Time", "Asia/Tbilisi" },
            { "Caucasus Standard Time", "Asia/Yerevan" },
            { "Afghanistan Standard Time", "Asia/Kabul" },
            { "West Asia Standard Time", "Asia/Tashkent Antarctica/Mawson Asia/Oral Asia/Aqtau Asia/Aqtobe Indian/Maldives Indian/Kerguelen Asia/Dushanbe Asia/Ashgabat Asia/Samarkand Etc/GMT-5" },
            { "Ekaterinburg Standard Time", "Asia/Yekaterinburg" },
            { "Pakistan Standard Time", "Asia/Karachi" },
            { "India Standard Time", "Asia/Calcutta" },
            { "Sri Lanka Standard Time", "Asia/Colombo" },
            { "Nepal Standard Time", "Asia/Katmandu" },
            { "Central Asia Standard Time", "Asia/Almaty Antarctica/Vostok Asia/Urumqi Indian/Chagos Asia/Bishkek Asia/Qyzylorda Etc/GMT-6" },
            { "Bangladesh Standard Time", "Asia/Dhaka Asia/Thimphu" },
            { "N. Central Asia Standard Time", "Asia/Novosibirsk Asia/Omsk" },
            { "Altai Standard Time", "Asia/Barnaul Asia/Tomsk" },
            { "Myanmar Standard Time", "Asia/Rangoon Indian/Cocos" },
            { "SE Asia Standard Time", "Asia/Bangkok Antarctica/Davis Indian/Christmas Asia/Jakarta Asia/Pontianak Asia/Phnom_Penh Asia/Vientiane Asia/Saigon Etc/GMT-7" },
            { "North Asia Standard Time", "Asia/Krasnoyarsk Asia/Novokuznetsk" },
            { "China Standard Time", "Asia/Shanghai Asia/Hong_Kong Asia/Macau" },
            { "North Asia East Standard Time", "Asia/Irkutsk" },
            { "Singapore Standard Time", "Asia/Singapore Asia/Brunei Asia/Makassar Asia/Kuala_Lumpur Asia/Kuching Asia/Manila Etc/GMT-8" },
            { "W. Australia Standard Time", "Australia/Perth Antarctica/Casey" },
            { "Taipei Standard Time", "Asia/Taipei" },
            { "Ulaanbaatar Standard Time", "Asia/Ulaanbaatar Asia/Choibalsan" },
            { "Transbaikal Standard Time", "Asia/Chita" },
            { "North Korea Standard Time", "Asia/Pyongyang" },
            { "Tokyo Standard Time", "Asia/Tokyo Asia/Jayapura Pacific/Palau Asia/Dili Etc/GMT-9" },
            { "Korea Standard Time", "Asia/Seoul" },
            { "Yakutsk Standard Time", "Asia/Yakutsk Asia/Khandyga" },
            { "Cen. Australia Standard Time", "Australia/Adelaide Australia/Broken_Hill" },
            { "AUS Central Standard Time", "Australia/Darwin" },
            { "E. Australia Standard Time", "Australia/Brisbane Australia/Lindeman" },
            { "AUS Eastern Standard Time", "Australia/Sydney Australia/Melbourne" },
            { "West Pacific Standard Time", "Pacific/Port_Moresby Antarctica/DumontDUrville Pacific/Truk Pacific/Guam Pacific/Saipan Etc/GMT-10" },
            { "Tasmania Standard Time", "Australia/Hobart Australia/Currie" },
            { "Magadan Standard Time", "Asia/Magadan" },
            { "Vladivostok Standard Time", "Asia/Vladivostok Asia/Ust-Nera" },
            { "Sakhalin Standard Time", "Asia/Sakhalin" },
            { "Russia Time Zone 10", "Asia/Srednekolymsk" },
            { "Central Pacific Standard Time", "Pacific/Guadalcanal Antarctica/Macquarie Pacific/Ponape Pacific/Kosrae Pacific/Noumea Pacific/Norfolk Pacific/Bougainville Pacific/Efate Etc/GMT-11" },
            { "Russia Time Zone 11", "Asia/Kamchatka Asia/Anadyr" },
            { "New Zealand Standard Time", "Pacific/Auckland Antarctica/McMurdo" },
            { "UTC+12", "Etc/GMT-12 Pacific/Tarawa Pacific/Majuro Pacific/Kwajalein Pacific/Nauru Pacific/Funafuti Pacific/Wake Pacific/Wallis" },
            { "Fiji Standard Time", "Pacific/Fiji" },
            { "Tonga Standard Time", "Pacific/Tongatapu Pacific/Enderbury Pacific/Fakaofo Etc/GMT-13" },
            { "Samoa Standard Time", "Pacific/Apia" },
            { "Line Islands Standard Time", "Pacific/Kiritimati Etc/GMT-14" }
        };

        // TZ will be IANA(= Linux standard)
        static Dictionary<string, string> s_IanaToWindows = InitIanaToWindows();
        /// <summary>
        /// Maps every space-separated IANA name back to its Windows key; it runs once from the
        /// static initializer, and nothing else in this class changes either dictionary.
        /// </summary>
        static Dictionary<string, string> InitIanaToWindows()
        {
            var ianaToWindows = new Dictionary<string, string>();
            foreach (var kv in s_WindowsToIana)
            {
                foreach (var iana in kv.Value.Split(' '))
                {
                    // Rejects empty or padded tokens, which a doubled, leading or trailing space
                    // in a table value would produce.
                    DebuggingNoTranslate.AlwaysAssert(!string.IsNullOrWhiteSpace(iana) && iana == iana.Trim(), "Cannot parse {0}", kv.Value);
                    // A repeated IANA name makes Add throw ArgumentException during type
                    // initialization, which surfaces as a TypeInitializationException on first use
                    // of any TimeUtilities member.
                    ianaToWindows.Add(iana, kv.Key);
                }
            }
            return ianaToWindows;
        }
        public static TimeZoneInfo IanaTimeZoneToTimeZoneInfo(string iana)
        {
            TimeZoneInfo info = null;
            // The lookup is ordinal and case-sensitive, so "europe/berlin" misses; a null iana
            // would throw ArgumentNullException, which GetTimeZoneForUse avoids by checking first.
            if (s_IanaToWindows.TryGetValue(iana, out var windows))
            {
                try
                {
                    // The mapped ID may be missing or invalid on the running system; both
                    // exceptions are swallowed, leaving a null result for the caller to handle.
                    info = TimeZoneInfo.FindSystemTimeZoneById(windows);
                }
                catch (TimeZoneNotFoundException)
                {
                }
                catch (InvalidTimeZoneException)
                {
                }
            }
            return info;
        }

        public static TimeZoneInfo GetTimeZoneForUse(string ianaOrMicrosoft = null, TimeZoneInfo defaultTimeZone = null)
        {
            TimeZoneInfo tzi = null;
            if (ianaOrMicrosoft != null)
            {
                // The IANA table is tried first: "Europe/Berlin" resolves through "W. Europe
                // Standard Time", while "Pacific Standard Time" misses the table and goes to the
                // direct lookup below.
                tzi = IanaTimeZoneToTimeZoneInfo(ianaOrMicrosoft);
                if (tzi == null)
                {
                    try
                    {
                        // Every exception here is discarded, so an unknown name falls through to
                        // the default instead of failing.
                        tzi = TimeZoneInfo.FindSystemTimeZoneById(ianaOrMicrosoft);
                    }
                    catch
                    {
                    }
                }
            }
            if (tzi == null)
            {
                // A null or unresolvable name gives defaultTimeZone, or TimeZoneInfo.Local without
                // one, so the method never returns null.
                tzi = defaultTimeZone ?? TimeZoneInfo.Local;
            }
            return tzi;

        }
        public static string GetTimeZoneIdForUse(string ianaOrMicrosoft = null, TimeZoneInfo defaultTimeZone = null)
        {
            // This returns the resolved zone's ID, not the input: "Europe/Berlin" yields "W.
            // Europe Standard Time" when the system has that zone.
            return GetTimeZoneForUse(ianaOrMicrosoft, defaultTimeZone).Id;
        }
    }
}
