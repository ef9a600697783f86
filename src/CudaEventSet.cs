/*
 * Holds CUDA kernel timing records. CudaKernelOccurance is one timed occurrence, tagged with user
 * and hardware warp and block indices, user data and an event id. CudaWarpBlockSet groups a
 * sequence of such occurrences for one warp/block pair, together with the event and batch they
 * belong to.
 */
using System.Collections.Generic;
using ObjectFrameDBNet;

namespace PVD2Model
{
	public struct CudaKernelOccurance
	{
		/// <summary>
		/// Bounds is the only field that can change after construction; every other field is
		/// readonly.
		/// </summary>
		public ProfileNanosecondBounds Bounds;
		//These occurances only exist on a per warp/block basis.
		public readonly int UserWarp;
		public readonly int UserBlock;
		public readonly int HardwareWarp;
		public readonly int HardwareBlock;
		public readonly int UserData;
		public readonly ushort EventId;
		public CudaKernelOccurance(ProfileNanosecondBounds inBounds, int uw, int ub, int hw, int hb, int ud, ushort eventId)
		{
			Bounds = inBounds;
			UserWarp = uw;
			UserBlock = ub;
			HardwareWarp = hw;
			HardwareBlock = hb;
			UserData = ud;
			EventId = eventId;
		}
	}

	public class CudaWarpBlockSet
	{
		public readonly int Warp;
		public readonly int Block;
		/// <summary>
		/// The sequence is stored as passed in and is not copied into a list, so a lazy query is
		/// evaluated again each time it is enumerated.
		/// </summary>
		public readonly IEnumerable<CudaKernelOccurance> Occurances;
		public readonly ICudaEvent Event;
		public readonly ICudaBatch Batch;
		public CudaWarpBlockSet(int warp, int block, IEnumerable<CudaKernelOccurance> inOccurances, ICudaEvent inEvent, ICudaBatch batch)
		{
			Warp = warp;
			Block = block;
			Occurances = inOccurances;
			Event = inEvent;
			Batch = batch;
		}
	}
}
