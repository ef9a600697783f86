/*
 * Unit tests for the utility layer: string formatting of numbers, sizes and durations; marshalling
 * loosely typed values to property types; averaging and smoothing helpers; the nanosecond ranges
 * used for profiling; XML child lookup; and process launching. Most cases call static helpers or
 * extension methods directly with fixed inputs, and only the launcher test needs a Host, for a
 * temporary file.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using PVD2Model;
using PVD2Model.SimpleDom;
using PVD2Model.Util;
using Xunit;

namespace PVD2Model.Tests
{
	public class UtilTests
	{
		[Fact]
		public void StringFormattingPicksUnitsAndMarksLimits()
		{
			CultureInfo theCulture = CultureInfo.CurrentCulture;
			// Formatting depends on culture, so it is pinned to the invariant culture and restored
			// in finally even when an assertion fails.
			CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
			try
			{
				// The leading digit and the hyphen each become an underscore.
				Assert.Equal("_a_b", "9a-b".Sanitize());
				// Float extremes print as infinity signs.
				Assert.Equal(new[] { "3.142", "∞", "-∞" }, new[] { StringFormatting.FormatFloat(3.14159f), StringFormatting.FormatFloat(float.MaxValue), StringFormatting.FormatDouble(double.MinValue) });
				// Bytes stay in B up to 102,399; 102,400 is exactly 100 × 1024, the first value
				// shown as KB, and 150 × 1024 × 1024 is 150MB.
				Assert.Equal(new[] { "0", "102,399B", "100KB", "-2,048B", "150MB" }, new long[] { 0, 102399, 102400, -2048, 150L * 1024 * 1024 }.Select(StringFormatting.FormatHumanReadableBytes));
				// A unit is kept while the number stays small: 99,999 ns stays in ns, 12,000,000
				// ns is 12,000μs, and 200,000,000,000 ns (200 s) switches to
				// hours:minutes:seconds.
				Assert.Equal(new[] { "99,999ns", "150μs", "12,000μs", "150ms", "00:03:20" }, new ulong[] { 99999, 150000, 12000000, 150000000, 200000000000 }.Select(StringFormatting.FormatHumanReadableNanoseconds));
				Assert.Equal("-150μs", StringFormatting.FormatHumanReadableNanoseconds(-150000L));
				// -1 as 64 bits gives sixteen f digits; 255 is padded to eight hex digits.
				Assert.Equal(new[] { "0xffffffffffffffff", "0x000000ff" }, new[] { StringFormatting.FormatLong(-1), StringFormatting.FormatHexU32(255) });
				// 5 gives 5.00, 42.5 is unchanged, and 99.95 rounds up to 100.
				Assert.Equal(new[] { "5.00", "42.5", "100" }, new[] { 5.0, 42.5, 99.95 }.Select(StringFormatting.FormatPercent));
				Assert.Equal("a, b, c", StringFormatting.CommaDelimit(new[] { "a", "b", "c" }));
				Assert.Equal(new[] { "name*", "name" }, new[] { StringFormatting.FormatForDirty("name", true), StringFormatting.FormatForDirty("name", false) });
				string url = "/tmp/my log.txt".ToLoggerFile();
				// Converting a second time changes nothing.
				Assert.Equal(url, url.ToLoggerFile());
				// The text is split around each logger-file token, keeping the plain parts between
				// them.
				Assert.Equal(new[] { "see ", url, " and ", url }, ("see " + url + " and " + url).LoggerFilePartition());
				Assert.Equal("/tmp/my log.txt", url.FromLoggerFile());
			}
			finally
			{
				CultureInfo.CurrentCulture = theCulture;
			}
		}

		[Fact]
		public void MarshallingConvertsNumbersTextAndReferences()
		{
			// A 0x prefix is read as hex, so 0x1F is 31; surrounding spaces are ignored, and
			// unparsable text gives 0.
			Assert.Equal(31L, Marshalling.MarshalToLong("0x1F"));
			Assert.Equal(-12L, Marshalling.MarshalToLong(" -12 "));
			Assert.Equal(0L, Marshalling.MarshalToLong("twelve"));
			// 4294967297 is 2^32 + 1, so keeping the low 32 bits gives 1; 2.9 truncates to 2.
			Assert.Equal(1, Marshalling.MarshalToInt(4294967297L));
			Assert.Equal(2, Marshalling.MarshalToInt(2.9));
			Assert.Equal((short)255, Marshalling.MarshalToShort("0xff"));
			Assert.Equal((byte)7, Marshalling.MarshalToByte(7.0f));
			// Hex text also converts to float.
			Assert.Equal(16.0f, Marshalling.MarshalToFloat("0x10"));
			// Any non-zero number is true.
			Assert.Equal(true, Marshalling.MarshalToBool(3));
			// Position needs three floats: the missing one is 0, and the string 2 is parsed.
			Assert.Equal(new float[] { 1, 2, 0 }, Marshalling.MarshalTo(new object[] { 1, "2" }, EExtendedPropertyType.Position, null));
			// Unparsable elements become 0 rather than being removed.
			Assert.Equal(new int[] { 4, 0 }, Marshalling.MarshalTo(new object[] { 4L, "x" }, EExtendedPropertyType.IntArray, null));
			// A lone string becomes a one-element array.
			Assert.Equal(new[] { "ab" }, Marshalling.MarshalToStringArray("ab"));
			Assert.Equal(new[] { "1", "x" }, Marshalling.MarshalToStringArray(new object[] { 1, "x" }));
			Assert.Equal(new double[] { 2.5 }, Marshalling.MarshalToDoubleArray(2.5f));
			// Ints and handles become references, and the unparsable string is skipped.
			var refs = Marshalling.MarshalToObjectReferenceEnumerable(null, new object[] { 5, "no", new ObjectFrameDBNet.SObjectHandle(6) }).ToArray();
			Assert.Equal(new[] { 5, 6 }, refs.Select(item => item.Handle.m_Handle));
		}

		[Fact]
		public void MathHelpersAverageAndSmooth()
		{
			int count;
			// Sum also reports how many values it added.
			Assert.Equal(6.0, new double[] { 1, 2, 3 }.Sum(out count));
			Assert.Equal(3, count);
			Assert.Equal(2.0, MathHelpers.Average(new double[] { 1, 2, 3 }));
			// An empty sequence averages to NaN, not 0.
			Assert.True(double.IsNaN(MathHelpers.Average(new double[0])));
			// Windows are clipped at the edges and normalised by the weights used.
			Assert.Equal(new[] { 1.5, 2, 3, 3.5 }, new double[] { 1, 2, 3, 4 }.SlidingWindowAverage(new double[] { 1, 1, 1 }));
			// An even window reaches further left: weights 1, 3 cover i-1 and i.
			Assert.Equal(new[] { 1, 2.5 }, new double[] { 1, 3 }.SlidingWindowAverage(new double[] { 1, 3 }));
			// Lerp to the midpoint of 0..255 gives 127, so 127.5 is truncated; t values of 1 and 0
			// give the ends.
			Assert.Equal(new byte[] { 127, 10, 20 }, new[] { MathHelpers.Lerp(0, 255, 0.5), MathHelpers.Lerp(10, 20, 1), MathHelpers.Lerp(10, 20, 0) });
		}

		[Fact]
		public void NanosecondBoundsZoomTranslateAndClip()
		{
			var bounds = new ProfileNanosecondBounds(100, 200);
			// Zoom scales the length about a pivot at the given fraction: with the pivot at 150,
			// length 100 becomes 200 (50..250) or 50 (125..175).
			Assert.Equal(new ProfileNanosecondBounds(50, 250), bounds.Zoom(2, 0.5));
			Assert.Equal(new ProfileNanosecondBounds(125, 175), bounds.Zoom(0.5, 0.5));
			// The start of -50 clamps to 0, while the end moves to 50.
			Assert.Equal(new ProfileNanosecondBounds(0, 50), bounds.Translate(-150));
			Assert.Equal(new ProfileNanosecondBounds(130, 230), bounds.Translate(30));
			// Bound clamps the other range into this one: an overlap is cut to 150..200, and
			// ranges wholly outside collapse to the nearer edge.
			Assert.Equal(new ProfileNanosecondBounds(150, 200), bounds.Bound(new ProfileNanosecondBounds(150, 400)));
			Assert.Equal(new ProfileNanosecondBounds(200, 200), bounds.Bound(new ProfileNanosecondBounds(300, 400)));
			Assert.Equal(new ProfileNanosecondBounds(100, 100), bounds.Bound(new ProfileNanosecondBounds(10, 20)));
			// Ends are inclusive: a range touching at 200 intersects, and one starting at 201 does
			// not.
			Assert.True(bounds.Intersects(200UL) && bounds.Intersects(new ProfileNanosecondBounds(200, 300)));
			Assert.False(bounds.Intersects(new ProfileNanosecondBounds(201, 300)));
			// 100 ns is one TimeSpan tick.
			Assert.Equal(TimeSpan.FromTicks(1), bounds.ToTimeSpan());
			Assert.Equal(0UL, ProfileNanosecondBounds.InvalidBounds().Length);
			Assert.False(new ProfileNanosecondBounds(0, 5).HasValidLength());
			// Subtract clamps at 0, while Diff and SafeSubtract give the distance, 7.
			Assert.Equal(new ulong[] { 0, 7, 7 }, new[] { ProfileNanosecondBounds.Subtract(3, 10), ProfileNanosecondBounds.Diff(3, 10), IDBObjectExtensions.SafeSubtract(3, 10) });
		}

		[Fact]
		public void XmlFindsOnlyDirectChildrenByName()
		{
			var doc = new XmlDocument();
			doc.LoadXml("<root><Clip n='1'><Clip n='deep'/></Clip>text<Other/><Clip n='2'/></root>");
			// The nested Clip, the text node and Other are skipped, which leaves the two direct
			// Clip children in document order.
			Assert.Equal(new[] { "1", "2" }, doc.DocumentElement.FindChildrenByName("Clip").Select(item => item.GetAttribute("n")));
			Assert.Equal("1", doc.DocumentElement.FindChildByName("Clip").GetAttribute("n"));
			Assert.Null(doc.DocumentElement.FindChildByName("Missing"));
		}

		[Fact]
		public void ProcessLauncherRefusesEmptyNamesAndQuotesTheFileOnce()
		{
			using (var host = new Host())
			{
				// A blank or null name returns null.
				Assert.Null(ProcessLauncher.EditFile(" ", "touch"));
				Assert.Null(ProcessLauncher.ExploreFile(null));
				Assert.Null(ProcessLauncher.RunFile(""));
				// Whitespace is not refused by RunFile: it tries to start it.
				Assert.ThrowsAny<Win32Exception>(() => ProcessLauncher.RunFile(" "));

				string file = host.TempFile("new file.txt");
				// The path is already quoted and contains a space; touch creating exactly this
				// file shows that the path was neither quoted again nor split.
				using (var editor = ProcessLauncher.EditFile("\"" + file + "\"", "touch"))
				{
					// Waits up to 10 seconds for touch to exit.
					Assert.True(editor.WaitForExit(10000));
					Assert.Equal(0, editor.ExitCode);
				}
				Assert.True(File.Exists(file));
			}
		}
	}
}
