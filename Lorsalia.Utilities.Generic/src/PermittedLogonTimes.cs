using System;
using System.DirectoryServices.AccountManagement;

namespace Lorsalia.Utilities.Generic
{
	/// <summary>
	/// A utility class for manipulating the PermittedLogonTimes field of an Active Directory user account.
	/// </summary>
	/// <remarks>As a bit blob, this field can lose some of the temporal resolution of a DateTime because the information is stored as a collection of "Hours" and there is no more granular information.</remarks>
	public class PermittedLogonTimes
	{
		/// <summary>
		/// Seven days of three bytes each, one bit per hour, so 168 bits cover a whole week.
		/// </summary>
		public const int LENGTH = 21;
		protected const int BYTES_PER_DAY = 3;

		/// <param name="blob">The bit blob of (7 * 3) bytes.</param>
		public PermittedLogonTimes(byte[] blob)
		{
			Blob = blob;
			// The blob may be null; any other length would make index arithmetic read the wrong
			// days.
			Debugging.AlwaysAssert(UtilityError.InvalidBlobLengthGot, Blob == null || Blob.Length == LENGTH);
		}
		/// <param name="user_principal">The user for whom to work with on their PermittedLogonTimes field.</param>
		public PermittedLogonTimes(UserPrincipal user_principal)
		{
			Debugging.AlwaysAssert(UtilityError.TheUserPrincipalArgumentCannotBeNull, user_principal != null);
			Blob = user_principal.PermittedLogonTimes;
			Debugging.AlwaysAssert(UtilityError.InvalidBlobLengthGot, Blob == null || Blob.Length == LENGTH);
		}

		public byte[] Blob { get; private set; }

		/// <returns>
		/// True if the bit blob indicates that the user is permitted to log on at the given day and hour.
		/// </returns>
		public bool IsPermitted(DayOfWeek day_of_week, uint hour)
		{
			// Null means the account has no hour restriction, so every time is permitted.
			if (Blob == null)
			{
				return true;
			}
			int shift;
			// Reads the bit at position hour modulo 8 in the day's byte for that hour.
			return ((Blob[getIndex(day_of_week, hour, out shift)] >> shift) & 1) == 1;
		}
		/// <param name="dt">
		/// The date/time in local time.
		/// If you want to check "now" then use the easy version of this method which sends TimeUtilities2.NowLocal instead.
		/// </param>
		/// <returns>
		/// True if the bit blob indicates that the user is permitted to log on at the day and time of the given date/time.
		/// </returns>
		public bool IsPermitted(DateTime dt)
		{
			// The bits are indexed by UTC day and hour, so a local time is converted first; the
			// weekday can change across midnight.
			dt = dt.ToUniversalTime();
			return IsPermitted(dt.DayOfWeek, (uint)dt.Hour);
		}
		/// <returns>
		/// True if the bit blob indicates that the user is permitted to log on right now.
		/// </returns>
		public bool IsPermitted()
		{
			return IsPermitted(TimeUtilities2.NowLocal);
		}

		/// <summary>
		/// Sets the bits in the bit blob such that logons will be permitted on the given day and hour.
		/// </summary>
		public void Allow(DayOfWeek day_of_week, uint hour)
		{
			SetPermitted(day_of_week, hour, true);
		}
		/// <summary>
		/// Sets the bits in the bit blob such that logons will be permitted on the dat and time of the given date/time.
		/// </summary>
		/// <param name="dt">The date/time in local time.</param>
		public void Allow(DateTime dt)
		{
			dt = dt.ToUniversalTime();
			SetPermitted(dt.DayOfWeek, (uint)dt.Hour, true);
		}
		/// <summary>
		/// Sets the bits in the bit blob such that logons will NOT be permitted on the given day and hour.
		/// </summary>
		public void Deny(DayOfWeek day_of_week, uint hour)
		{
			SetPermitted(day_of_week, hour, false);
		}
		/// <summary>
		/// Sets the bits in the bit blob such that logons will NOT be permitted on the dat and time of the given date/time.
		/// </summary>
		/// <param name="dt">The date/time in local time.</param>
		public void Deny(DateTime dt)
		{
			dt = dt.ToUniversalTime();
			SetPermitted(dt.DayOfWeek, (uint)dt.Hour, false);
		}

		private void SetPermitted(DayOfWeek day_of_week, uint hour, bool ? on)
		{
			// A null blob means no restriction, so the first edit starts from all hours allowed
			// before changing the one bit.
			if (Blob == null)
			{
				Blob = new byte[LENGTH];
				for (int i = 0; i < LENGTH; i++)
				{
					Blob[i] = 0xFF;
				}
			}
			int shift;
			uint index = getIndex(day_of_week, hour, out shift);
			if (on == true)
			{
				Blob[index] |= (byte) (1 << shift);
			}
			else
			{
				Blob[index] &= (byte) ~(1 << shift);
			}
		}

		/// <param name="shift">Bits must be checking with left shift by the amount returned by this parameter.</param>
		private uint getIndex(DayOfWeek day_of_week, uint hour, out int shift)
		{
			// Hours of 24 or more would land in the next day's bytes, so they are rejected here.
			Debugging.AlwaysAssert(UtilityError.InvalidHour, hour < 24);
			// Hours 0-7, 8-15 and 16-23 each fill one byte, so the bit within the byte is the hour
			// modulo 8.
			shift = (int)hour % 8;
			// Each day owns three consecutive bytes starting at day * 3, with Sunday as day 0; for
			// example Tuesday (2) at hour 17 gives byte 6 + 2 = 8 and bit 1.
			ulong index = ((uint) day_of_week * BYTES_PER_DAY);
			int index_offset;
			if (hour >= 16) index_offset = 2;
			else if (hour >= 8) index_offset = 1;
			else index_offset = 0;
			index += (uint) index_offset;
			return (uint) index;
		}
	}
}
