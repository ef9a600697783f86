/*
 * Checks the Dataset helpers: a CSV write and read round trip, the column-wise view, filtering by
 * column name, histogram binning of mixed-type values, and how SparseDataset pads rows. Data is
 * flat and row-major, so each row's values follow one another in column order.
 */
using System;
using System.Linq;
using PVD2Model;
using PVD2Model.Implementation;
using Xunit;

namespace PVD2Model.Tests
{
	public class DatasetTests
	{
		[Fact]
		public void DatasetsRoundTripThroughCsvAndFilterByColumn()
		{
			using (var host = new Host())
			{
				var source = new BasicDataset(new[] { "Frame", "Mass", "Speed" });
				// Two rows of three columns, (1, 2.5, -0.125) and (2, 3.75, 1e-7). The equality
				// check after reading back shows that the CSV text keeps the tiny and negative
				// fractions exactly.
				source.AddData(new[] { 1, 2.5, -0.125, 2, 3.75, 1e-7 });
				string file = host.TempFile("values.csv");
				Dataset.ToCSVFile(file, source);
				IDataset read = Dataset.FromCSVFile(file);
				Assert.Equal(source.Columns, read.Columns);
				Assert.Equal(source.Data, read.Data);

				var columns = Dataset.ToColumnarRepresentation(read).ToArray();
				// Index 1 of the columnar view is Mass, which collects the second value of each
				// row.
				Assert.Equal(new[] { 2.5, 3.75 }, columns[1].Values);
				// "Missing" matches no column and is dropped. The output follows the requested
				// order, so each row becomes Speed, then Frame.
				IDataset filtered = Dataset.FilterColumns(new[] { "Speed", "Frame", "Missing" }, read);
				Assert.Equal(new[] { "Speed", "Frame" }, filtered.Columns);
				Assert.Equal(new[] { -0.125, 1, 1e-7, 2 }, filtered.Data);
			}
		}

		[Fact]
		public void HistogramHasTwentyBinsFromMinimumToMaximum()
		{
			// Range 38 over 19 steps gives bins 2 wide; mixed types are read as numbers ("0x4" is 4).
			IDataset bins = Dataset.BinValues(new object[] { 38, 2.5f, "0x4", 0, 1L, 2.0 }, "Value");
			Assert.Equal(new[] { "Value", "Count" }, bins.Columns);
			double[] data = bins.Data.ToArray();
			// Even indices hold bin centres. With a minimum of 0 and a width of 2, these are 1, 3,
			// ..., 39.
			Assert.Equal(Enumerable.Range(0, 20).Select(item => 1.0 + 2 * item), data.Where((item, idx) => idx % 2 == 0));
			double[] counts = data.Where((item, idx) => idx % 2 == 1).ToArray();
			// 0 and 1 fall in the first bin, 2.0 and 2.5 in the second, and 4 in the third. 38,
			// the maximum, lands in the last bin, index 19.
			Assert.Equal(new double[] { 2, 2, 1 }, counts.Take(3));
			Assert.Equal(1, counts[19]);
			Assert.Equal(6, counts.Sum());

			// A range under 19 gives bins narrower than one: 0 to 1.9 gives bins 0.1 wide.
			double[] narrow = Dataset.BinValues(new[] { 0, 0.52, 1.9 }, "Value").Data.ToArray();
			// The first centre is half of the 0.1 width. 0.52 falls in the sixth bin, [0.5, 0.6).
			Assert.Equal(0.05, narrow[0], 12);
			Assert.Equal(new double[] { 1, 0, 0, 0, 0, 1 }, narrow.Where((item, idx) => idx % 2 == 1).Take(6));

			// Equal values still get bins one wide, all in the first.
			Assert.Equal(new[] { 5.5, 2 }, Dataset.BinValues(new[] { 5, 5 }, "Value").Data.Take(2));
			// Empty input yields null, not an empty dataset.
			Assert.Null(Dataset.BinValues(new int[0], "Value"));
		}

		[Fact]
		public void SparseDatasetPadsColumnsMissingFromARow()
		{
			var sparse = new SparseDataset();
			sparse.Update(new[] { "A" }, new double[] { 1 });
			sparse.Update(new[] { "A", "B" }, new double[] { 2, 5 });
			// Only B gets a value (6). C gets none and never becomes a column, and A is padded
			// with 0.
			sparse.Update(new[] { "B", "C" }, new double[] { 6 });
			// A, named past the last value, gets no value and is padded.
			sparse.Update(new[] { "B", "A" }, new double[] { 7 });
			sparse.Update(new[] { "A" }, new double[] { 3 });
			Assert.Equal(new[] { "A", "B" }, sparse.Columns);
			// Rows in column order A, B. The first row is (1, 0) because B, added later, is padded
			// into earlier rows; then (2, 5), (0, 6), (0, 7) and (3, 0).
			Assert.Equal(new double[] { 1, 0, 2, 5, 0, 6, 0, 7, 3, 0 }, sparse.Data);
		}
	}
}
