/*
 * Defines timed event occurrences and the three-part identifier of an event. EventOccurance pairs
 * a time span with start and stop CPU ids and a 64-bit value. ProfileDatasetEventId stores an SDK,
 * a subsystem and a name, and compares and hashes by all three. It formats them for display and
 * exchanges them with a serializer by reference.
 */
using System;
using PVD2Model.Util;

namespace PVD2Model
{
	public struct EventOccurance
	{
		public readonly ProfileNanosecondBounds Bounds;
		/// <summary>
		/// If an event start happens in a different thread than an event stop, then their 
		/// respective cpu ids may be different.
		/// </summary>
		public readonly byte CPUIdStart;
		public readonly byte CPUIdStop;
		public readonly Int64 Value;
		public EventOccurance(ProfileNanosecondBounds b, byte cstart, byte cstop, Int64 v)
		{
			Bounds = b;
			CPUIdStart = cstart;
			CPUIdStop = cstop;
			Value = v;
		}
		/// <summary>
		/// Single-CPU form: the start and stop CPU ids are the same.
		/// </summary>
		public EventOccurance(ProfileNanosecondBounds b, byte cstart, Int64 v)
			: this(b, cstart, cstart, v)
		{
		}
	}
	public struct ProfileDatasetEventId
	{
		string mSDK;
		string mSubsystem;
		string mName;
		public string SDK { get { return mSDK; } }
		public string Subsystem { get { return mSubsystem; } }
		public string Name { get { return mName; } }
		/// <summary>
		/// Any part that fails IsMeaningful is stored as the empty string, so a value built through
		/// this constructor never holds null.
		/// </summary>
		public ProfileDatasetEventId(string sdk, string sub, string n)
		{
			mSDK = "";
			mSubsystem = "";
			mName = "";
			if (sdk.IsMeaningful())
			{
				mSDK = sdk;
			}
			if (sub.IsMeaningful())
			{
				mSubsystem = sub;
			}
			if (n.IsMeaningful())
			{
				mName = n;
			}
		}
		/// <summary>
		/// For example, subsystem "gpu" and name "draw" give "gpu.draw"; with no subsystem, only
		/// the name is used.
		/// </summary>
		public string EventName { get { if (Subsystem.IsMeaningful()) return string.Format("{0}.{1}", Subsystem, Name); else return Name; } }
		/// <summary>
		/// Puts the SDK in front with a slash, for example "sdk/gpu.draw".
		/// </summary>
		public override string ToString()
		{
			if (SDK.IsMeaningful())
				return string.Format("{0}/{1}", SDK, EventName);
			return EventName;
		}
		public override bool Equals(object obj)
		{
			if (obj is ProfileDatasetEventId)
			{
				ProfileDatasetEventId other = (ProfileDatasetEventId)obj;
				return object.Equals(this.SDK, other.SDK) && object.Equals(this.Subsystem, other.Subsystem) && object.Equals(this.Name, other.Name);
			}
			return false;
		}
		public override int GetHashCode()
		{
			// XOR of the three string hashes; equal ids give equal hashes, because Equals compares
			// the same three strings.
			return this.SDK.GetHashCode() ^ this.Subsystem.GetHashCode() ^ this.Name.GetHashCode();
		}

		/// <summary>
		/// Passes each field by ref, so the serializer can overwrite them when reading. As this is
		/// a struct, calling it on a copy changes only that copy.
		/// </summary>
		public void Serialize( IPVD2ModelSerializer inSerializer )
		{
			inSerializer.Serialize("SDK", ref mSDK);
			inSerializer.Serialize("Subsystem", ref mSubsystem);
			inSerializer.Serialize("Name", ref mName);
		}
	}
}
