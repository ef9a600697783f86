/*
 * Represents a nanosecond time span with unsigned start and stop values, plus the arithmetic a
 * timeline needs. This covers growing to include timestamps, intersection tests, clamping one span
 * into another, zooming about a relative point and shifting. The invalid value has Start at
 * UInt64.MaxValue and Stop at 0, so the first update on it sets both ends. Static Subtract clamps
 * at zero instead of wrapping. A comparer orders spans by start time only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace PVD2Model
{
	/// <summary>
	/// Sequential layout fixes the field order as Start, then Stop, for marshalling.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct ProfileNanosecondBounds
	{
		public UInt64 Start;
		public UInt64 Stop;

		public static ProfileNanosecondBounds InvalidBounds()
		{
			return new ProfileNanosecondBounds(UInt64.MaxValue, 0);
		}
		public ProfileNanosecondBounds(UInt64 start, UInt64 stop)
		{
			Start = start;
			Stop = stop;
		}
		public override bool Equals(object obj)
		{
			if (obj is ProfileNanosecondBounds)
			{
				ProfileNanosecondBounds other = (ProfileNanosecondBounds)obj;
				return this.Start == other.Start && this.Stop == other.Stop;
			}
			return false;
		}
		public override int GetHashCode()
		{
			return this.Start.GetHashCode() ^ this.Stop.GetHashCode();
		}
		public bool IsValid()
		{
			// A span is invalid when Start is the maximum value or Stop is zero, which covers the
			// InvalidBounds value.
			return this.Start != UInt64.MaxValue && this.Stop != 0;
		}
		public bool HasValidLength()
		{
			// Also rules out a Start of zero and a Stop of the maximum value.
			return this.IsValid() && this.Start != 0 && this.Stop != UInt64.MaxValue;
		}

		/// <summary>
		/// For example, starting from InvalidBounds, update(10) then update(4) gives (4, 10).
		/// </summary>
		public void update(UInt64 inTimestamp)
		{
			Start = Math.Min(Start, inTimestamp);
			Stop = Math.Max(Stop, inTimestamp);
		}

		public void update(ProfileNanosecondBounds inBounds)
		{
			Start = Math.Min(Start, inBounds.Start);
			Stop = Math.Max(Stop, inBounds.Stop);
		}

		public UInt64 Length
		{
			get
			{
				if (IsValid())
				{
					return Stop - Start;
				}
				return 0;
			}
		}


		public bool Intersects(ProfileNanosecondBounds inOther)
		{
			if (!IsValid() || !inOther.IsValid())
			{
				return false;
			}
			// A span is rejected only when it lies wholly before or wholly after this one;
			// touching ends, such as (0,5) and (5,9), count as intersecting.
			if (inOther.Start < this.Start && inOther.Stop < this.Start)
			{
				return false;
			}
			if (inOther.Start > this.Stop && inOther.Stop > this.Stop)
			{
				return false;
			}
			return true;
		}
		public bool Intersects(UInt64 inTime)
		{
			// Inclusive at both ends; unlike the span overload, this does not check validity.
			return inTime >= Start && !(inTime > Stop);
		}
		public System.TimeSpan ToTimeSpan()
		{
			// A TimeSpan tick is 100 ns, so the length is divided by 100 and any remainder is
			// dropped; for example, 250 ns gives 2 ticks.
			UInt64 theTimeInTicks = (Length / 100);
			return System.TimeSpan.FromTicks((long)theTimeInTicks);
		}

		public static UInt64 Subtract(UInt64 lhs, UInt64 rhs)
		{
			if (lhs < rhs)
			{
				return 0;
			}
			return lhs - rhs;
		}
		public static UInt64 Diff(UInt64 lhs, UInt64 rhs)
		{
			return System.Math.Max(lhs, rhs) - System.Math.Min(lhs, rhs);
		}
		public static UInt64 Add(UInt64 lhs, UInt64 rhs)
		{
			return lhs + rhs;
		}
		public static UInt64 Lerp(UInt64 amount, double relative)
		{
			// The product is truncated; for example, 10 with 0.25 gives 2.
			return (UInt64)(amount * relative);
		}

		/// <summary>
		/// A scale factor above 1 widens the span and one below 1 narrows it. The change in length
		/// is split so that the fraction inRelativePoint goes to the start side and the rest to the
		/// stop side. For example, (100,200) zoomed by 2 at 0.25 has a new length of 200 and a
		/// difference of 100, so start moves 25 and stop 75, giving (75,275).
		/// </summary>
		public ProfileNanosecondBounds Zoom(double inScaleFactor, double inRelativePoint)
		{
			ProfileNanosecondBounds theRetval = this;
			double theResult = inScaleFactor;
			UInt64 theScaledAmount = (UInt64)(theRetval.Length * theResult);
			double theRelativePoint = inRelativePoint;
			UInt64 theDifferenceInLength = Diff(theScaledAmount, theRetval.Length);
			UInt64 theTimeStartDifference = Lerp(theDifferenceInLength, theRelativePoint);
			UInt64 theTimeEndDifference = Lerp(theDifferenceInLength, 1.0 - theRelativePoint);
			if (theScaledAmount > theRetval.Length)
			{
				return new ProfileNanosecondBounds(Subtract(theRetval.Start, theTimeStartDifference), Add(theRetval.Stop, theTimeEndDifference));
			}
			else
			{
				return new ProfileNanosecondBounds(Add(theRetval.Start, theTimeStartDifference), Subtract(theRetval.Stop, theTimeEndDifference));
			}
		}


		/// <summary>
		/// Negative amounts shift left, with Subtract clamping each end at zero, so (10,30) shifted
		/// by -20 gives (0,10).
		/// </summary>
		public ProfileNanosecondBounds Translate(Int64 inAmount)
		{
			UInt64 theTranslateAmount;
			if (inAmount < 0)
			{
				theTranslateAmount = (UInt64)(-inAmount);
				return new ProfileNanosecondBounds(Subtract(Start, theTranslateAmount), Subtract(Stop, theTranslateAmount));
			}
			else
			{
				theTranslateAmount = (UInt64)(inAmount);
				return new ProfileNanosecondBounds(Add(Start, theTranslateAmount), Add(Stop, theTranslateAmount));
			}
		}
		/// <summary>
		/// Clamps this span into inOther. Overlapping spans give the overlap, so (0,10) bound by
		/// (5,20) gives (5,10). A span wholly to the right collapses to its own Start, and one
		/// wholly to the left collapses to its own Stop.
		/// </summary>
		public ProfileNanosecondBounds Bound(ProfileNanosecondBounds inOther)
		{
			if (Intersects(inOther))
			{
				return new ProfileNanosecondBounds(System.Math.Max(Start, inOther.Start), System.Math.Min(Stop, inOther.Stop));
			}
			else
			{
				//If this has a length,we must not have any intersection.
				//If this is entirely to the left of inOther then my entire length lies to the left of inOthers start.
				//If this is entirely to the right of inOther then my entire length lies to the right of inOthers end.
				//So if inOther.Stop < Start then we know we are to the right of inOther.
				if (inOther.Stop < Start)
				{
					return new ProfileNanosecondBounds(Start, Start);
				}
				else
				{
					return new ProfileNanosecondBounds(Stop, Stop);
				}
			}
		}
	}
	public class ProfileNanosecondBoundsStartTimeComparer : IComparer<ProfileNanosecondBounds>
	{
		/// <summary>
		/// Stop is ignored, so spans with equal starts compare as equal.
		/// </summary>
		public int Compare(ProfileNanosecondBounds lhs, ProfileNanosecondBounds rhs)
		{
			return lhs.Start.CompareTo(rhs.Start);
		}
	}
}
