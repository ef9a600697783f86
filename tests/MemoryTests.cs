using System;
using System.Linq;
using PVD2Model;
using PVD2Model.Implementation;
using Xunit;

namespace PVD2Model.Tests
{
	/// <summary>
	/// t3-profile.ofdb: sites Foo (totals index 0), Bar (an allocator name, index 1) and Baz (index
	/// past the totals array 100 250); frame 1's memory chunk allocates for Foo and for Qux, a site
	/// only the events name.
	/// </summary>
	public class MemoryTests
	{
		static MemoryAllocationData Site(MemoryProfileDatasetImpl inData, string inType, string inFile, uint inLine)
		{
			MemoryAllocationData retval;
			Assert.True(inData.FindAllocationData(new MemoryEntryId(inType, inFile, inLine), out retval));
			return retval;
		}

		[Fact]
		public void CurrentFrameMemoryTotalsPerSite()
		{
			using (var host = new Host())
			{
				var app = host.Open("t3-profile.ofdb");
				app.DB.CurrentFrame = 0;
				Assert.Null(app.DB.GetMemoryDatasetForCurrentFrame());
				app.DB.CurrentFrame = 1;
				var mem = (MemoryProfileDatasetImpl)app.DB.GetMemoryDatasetForCurrentFrame();

				Assert.Equal(4, mem.Entries.Count());
				Assert.Equal(250L, Site(mem, "Bar", "b.cpp", 20).TotalOutstandingAllocations.Value);
				Assert.False(Site(mem, "Baz", "c.cpp", 30).TotalOutstandingAllocations.Exists());
				Assert.Equal(128UL, Site(mem, "Qux", "d.cpp", 40).BytesAllocated);
				Assert.Equal(new long[] { 250, 100, 350 }, new[] { mem.MaxTotalAllocation, mem.MinTotalAllocation, mem.TotalOutstandingAllocations });
				// Foo, 0x1000: 64 (then 16 again while live: skipped), freed with size 0 (charged 64), 8
				// after the free; 0x2000: 32; a free of an address never allocated is ignored.
				Assert.Equal(new ulong[] { 232, 64, 4, 1, 168, 296 }, new[] { mem.TotalAllocatedThisFrame, mem.TotalDeallocatedThisFrame,
					mem.TotalAllocationOperationsThisFrame, mem.TotalDeallocationOperationsThisFrame, mem.MaxChurn, mem.TotalChurnThisFrame });

				var changed = (MemoryProfileDatasetImpl)mem.RemoveUnchangedEntries();
				Assert.Equal(new[] { "Foo", "Qux" }, changed.Entries.Select(item => item.Key.Type).OrderBy(item => item));
				Assert.Equal(new long[] { 100, 100, 100 }, new[] { changed.MaxTotalAllocation, changed.MinTotalAllocation, changed.TotalOutstandingAllocations });
				Assert.Equal(4, mem.Entries.Count());
			}
		}
	}
}
