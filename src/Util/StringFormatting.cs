using System;
using System.Collections.Generic;
using System.Text;
using System.Web;

namespace PVD2Model.Util
{
	public static class StringFormatting
	{
		/// <summary>
		/// Keeps letters anywhere and digits except in first position and turns every other
		/// character into an underscore, so the length is unchanged: "3d model" becomes "_d_model",
		/// and empty input gives empty output.
		/// </summary>
		public static string Sanitize(this string inVal)
		{
			StringBuilder builder = new StringBuilder();
			bool firstChar = true;
			foreach (char c in inVal)
			{
				if (char.IsLetter(c) || (char.IsDigit(c) && !firstChar))
				{
					builder.Append(c);
				}
				else
				{
					builder.Append('_');
				}
				firstChar = false;
			}
			return builder.ToString();
		}

		public static string FormatVector(float v1, float v2, float v3)
		{
			return string.Format("{0} {1} {2}", FormatFloat(v1), FormatFloat(v2), FormatFloat(v3));
		}

		public static string FormatFloat(float inValue)
		{
			// float.MinValue and float.MaxValue print as infinity signs; anything else uses up to
			// four significant digits, so 3.14159 prints as 3.142.
			if (inValue == float.MinValue)
				return "-∞";
			if (inValue == float.MaxValue)
				return "∞";
			return string.Format("{0:G4}", inValue);
		}

		public static string FormatDouble(double inValue)
		{
			// Same rule as FormatFloat but with eight significant digits.
			if (inValue == double.MinValue)
				return "-∞";
			if (inValue == double.MaxValue)
				return "∞";
			return string.Format("{0:G8}", inValue);
		}

		public static string FormatLong(long inValue)
		{
			return string.Format("0x{0:x}", inValue);
		}

		public static string FormatHexU32(System.Int32 inValue)
		{
			// Pads to eight hex digits, so 255 gives 0x000000ff, while FormatLong gives 0xff with
			// no padding.
			return string.Format("0x{0:x8}", inValue);
		}

		public static string ToSafeString(object inVal)
		{
			return inVal is string ? inVal as string : "";
		}

		/// <summary>
		/// Joins with a comma and space and adds no trailing separator; an empty array gives an
		/// empty string.
		/// </summary>
		public static string CommaDelimit(string[] inValue)
		{
			String retval = "";
			bool retvalFirst = true;
			foreach (String str in inValue)
			{
				if (retvalFirst)
					retval = str;
				else
					retval += string.Format(", {0}", str);
				retvalFirst = false;
			}
			return retval;
		}

		/// <summary>
		/// Each unit is kept until the count reaches 100 of the next: 50,000 prints as 50,000B,
		/// 150,000 as 146KB (150,000 / 1024, truncated); negative counts are formatted by magnitude
		/// with a leading minus.
		/// </summary>
		public static string FormatHumanReadableBytes(long inByteCount)
		{
			if (inByteCount == 0)
				return "0";
			if (inByteCount > 0)
			{
				Int64 KB = inByteCount / 1024;
				if (KB < 100)
					return string.Format("{0:#,##0}B", inByteCount);
				Int64 MB = KB / 1024;
				if (MB < 100)
					return string.Format("{0:#,##0}KB", KB);
				Int64 GB = MB / 1024;
				if (GB < 100)
					return string.Format("{0:#,##0}MB", MB);
				return string.Format("{0:#,##0}GB", GB);
			}
			else
			{
				return string.Format("-{0}", FormatHumanReadableBytes(-inByteCount));
			}
		}

		/// <summary>
		/// Negative values are formatted by magnitude and prefixed with a minus.
		/// </summary>
		public static string FormatHumanReadableNanoseconds(long inNanosecondCount)
		{
			if (inNanosecondCount < 0)
			{
				return string.Format("-{0}", FormatHumanReadableNanoseconds((ulong)-inNanosecondCount));
			}
			return FormatHumanReadableNanoseconds((ulong)inNanosecondCount);
		}

		public static string FormatHumanReadableNanoseconds(ulong inNanosecondCount)
		{
			// Each test divides one step ahead of the unit it prints: 50,000 ns divided by 1000 is
			// 50, under 100, so it prints 50,000ns; 5,000,000 ns reaches 5 at the second test and
			// prints 5,000μs; from 100 seconds up the count becomes a TimeSpan of 100 ns ticks, so
			// 100,000,000,000 prints as 00:01:40.
			UInt64 nanoseconds = inNanosecondCount / 1000;
			if (nanoseconds < 100)
				return string.Format("{0:#,##0}ns", inNanosecondCount);
			UInt64 microseconds = nanoseconds / 1000;
			if (microseconds < 100)
				return string.Format("{0:#,##0}μs", nanoseconds);
			UInt64 milliseconds = microseconds / 1000;
			if (milliseconds < 100)
				return string.Format("{0:#,##0}ms", microseconds);
			return new TimeSpan((long)(inNanosecondCount / 100)).ToString();
		}

		public static string FormatPercent(double inPercent)
		{
			// Below 10 gives two decimals (5 prints 5.00), below 99.9 at most one (12.34 prints
			// 12.3), and from there whole numbers (99.95 prints 100).
			if (inPercent < 10.0)
				return inPercent.ToString("0.00");
			if (inPercent < 99.9)
				return inPercent.ToString("##.#");
			return inPercent.ToString("###");
		}

		public static string FormatForDirty(string inStr, bool inDirty)
		{
			if (inDirty)
				return string.Format("{0}*", inStr, inDirty);
			return inStr;
		}

		public static string GetFileUrlStr()
		{
			return "file:///";
		}

		public static string ToLoggerFile(this string inStr)
		{
			if (!inStr.StartsWith(GetFileUrlStr()))
			{
				return string.Format("{0}{1}", GetFileUrlStr(), HttpUtility.UrlEncode(inStr));
			}
			return inStr;
		}

		public static string FromLoggerFile(this string inStr)
		{
			if (inStr.StartsWith(GetFileUrlStr()))
			{
				// Removes the prefix and URL-decodes the rest, which turns the '+' that UrlEncode
				// writes for spaces back into spaces.
				return HttpUtility.UrlDecode(inStr.Substring(GetFileUrlStr().Length));
			}
			return inStr;
		}

		public static readonly char[] Whitespaces = new char[] { '\r', '\n', ' ', '\t' };
		public static IEnumerable<string> LoggerFilePartition(this string inStr)
		{
			int idxOfFile = inStr.IndexOf(GetFileUrlStr());
			if (idxOfFile == -1 || idxOfFile == inStr.Length)
			{
				yield return inStr;
				yield break;
			}
			string theRest = inStr.Substring(idxOfFile);
			// The text before the URL, which is empty when the string starts with it.
			yield return inStr.Substring(0, idxOfFile);
			inStr = theRest;
			//Now from that guaranteed start point, let's get it to the next whitespace
			int idxOfWhiteSpace = inStr.IndexOfAny(StringFormatting.Whitespaces);
			if (idxOfWhiteSpace == -1) idxOfWhiteSpace = inStr.Length;
			yield return inStr.Substring(0, idxOfWhiteSpace);
			if (idxOfWhiteSpace < inStr.Length)
			{
				string rest = inStr.Substring(idxOfWhiteSpace);
				foreach (string retval in StringFormatting.LoggerFilePartition(rest))
				{
					yield return retval;
				}
			}
		}


	}
}
