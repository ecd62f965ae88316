using System;
using System.Linq;
using Lorsalia.Utilities.Generic;
using Xunit;

namespace IxleTo.Tests
{
    public class PermittedLogonTimesTests
    {
        [Fact]
        public void DenyAndAllowOneHourOfTheWeek()
        {
            // A null blob starts with every hour of the week permitted.
            var times = new PermittedLogonTimes((byte[])null);
            Assert.True(times.IsPermitted(DayOfWeek.Tuesday, 17));

            times.Deny(DayOfWeek.Tuesday, 17);
            // Tuesday's bytes start at 2 * 3; hour 17 is bit 1 of the third.
            Assert.Equal(0xFD, times.Blob[8]);
            // Only that one bit is cleared, and every other byte is still 0xFF.
            Assert.Equal(PermittedLogonTimes.LENGTH - 1, times.Blob.Count(b => b == 0xFF));
            Assert.False(times.IsPermitted(DayOfWeek.Tuesday, 17));
            // The hour before and the same hour on the next day keep their bits.
            Assert.True(times.IsPermitted(DayOfWeek.Tuesday, 16));
            Assert.True(times.IsPermitted(DayOfWeek.Wednesday, 17));

            times.Allow(DayOfWeek.Tuesday, 17);
            Assert.True(times.Blob.All(b => b == 0xFF));
        }

        /// <summary>
        /// The bits hold UTC hours. Under a UTC clock local and UTC agree, and these cases check
        /// the ends of the week only.
        /// </summary>
        [Theory]
        [InlineData(6, 23)]
        [InlineData(7, 0)]
        public void LocalTimesAreKeptAsTheirUtcHour(int day, int hour)
        {
            var local = new DateTime(2024, 1, day, hour, 30, 0, DateTimeKind.Local);
            var utc = local.ToUniversalTime();
            // The blob starts all zero, so the single bit counted below can only come from Allow.
            var times = new PermittedLogonTimes(Enumerable.Repeat((byte)0, PermittedLogonTimes.LENGTH).ToArray());

            times.Allow(local);
            Assert.True(times.IsPermitted(utc.DayOfWeek, (uint)utc.Hour));
            Assert.True(times.IsPermitted(utc));
            // Counts the set bits over the whole blob. A local time sets exactly one bit.
            Assert.Equal(1, times.Blob.Sum(b => Convert.ToString(b, 2).Count(c => c == '1')));

            // A local time that converts back to the same UTC hour clears that bit again.
            times.Deny(utc.ToLocalTime());
            Assert.False(times.IsPermitted(local));
        }

        [Fact]
        public void RejectsAnHourPastTheDayAndABlobOfAnotherLength()
        {
            // Hours run 0 to 23. A blob that is not LENGTH bytes long is refused when it is
            // constructed.
            Assert.Throws<TranslationException>(() => new PermittedLogonTimes((byte[])null).Deny(DayOfWeek.Monday, 24));
            Assert.Throws<TranslationException>(() => new PermittedLogonTimes(new byte[20]));
        }
    }
}
