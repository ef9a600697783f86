/*
 * Represents the index range from start up to but not including end of an array object in the
 * database, so a large array can be shown as a tree of nested ranges rather than one flat list.
 * Children yields one entry per index in the range, while UIChildren either does the same or
 * splits the range into sub-ranges whose width DBArrayObject.BreakdownArray chooses, each again an
 * ArrayRangeObject. The end index is clamped to the array's current length each time it is read.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace PVD2Model.SimpleDom
{
	class ArrayRangeObject : DBObjectBase, IEnumerable<IDBObject>
	{
		//How many array items to put into a range object.
		//Any number lower than this and we start trying to chunk them into
		//power-of-10 ranges.
		public const int ArrayBreakdownSize = 10;
		protected int m_StartIndex;
		protected int m_EndIndex;

		public ArrayRangeObject(int inHandle, DBEngineBase inEngine, IObjectReference inParent, int inStartIndex, int inEndIndex)
			: base(inHandle, inEngine, inParent)
		{
			m_StartIndex = inStartIndex;
			m_EndIndex = inEndIndex;
		}

		public virtual int EndIndex
		{
			// Clamped on every read, so a range created as 100 to 200 over an array now 150 long
			// ends at 150 and NumChildren gives 50; the start index is not clamped.
			get { return Math.Min(m_EndIndex, ArrayLength); }
		}

		public override IObjectReference ToReference()
		{
			// The reference stores the unclamped end index, not EndIndex.
			return new CArrayRangeObjectReference(m_Parent, m_StartIndex, m_EndIndex, Handle);
		}

		public override IEnumerable<IDBObject> Children
		{
			get
			{
				// Yields nothing when DB is not a DBEngineBase.
				DBEngineBase engine = DB as DBEngineBase;
				if (engine != null)
				{
					Int32 endIndex = EndIndex;
					IObjectReference myReference = ToReference();
					for (int idx = m_StartIndex; idx < endIndex; ++idx)
					{
						yield return ConstructEntry(m_Handle, engine, idx, myReference);
					}
				}
			}
		}

		public override Int32 NumChildren
		{
			get { return EndIndex - m_StartIndex; }
		}

		public override IEnumerable<IDBObject> UIChildren
		{
			get
			{
				DBEngineBase engine = DB as DBEngineBase;
				if (engine == null) yield break;
				Int32 endIndex = EndIndex;
				Int32 myLength = endIndex - m_StartIndex;
				Int32 newDelta;
				// When BreakdownArray returns true the range is listed index by index; otherwise
				// newDelta is the chunk width, so 0 to 250 with a width of 100 gives 0 to 100, 100
				// to 200 and 200 to 250, the last cut at endIndex.
				if (DBArrayObject.BreakdownArray(myLength, out newDelta))
				{
					foreach (var item in Children)
						yield return item;
					yield break;
				}
				IObjectReference myReference = ToReference();
				for (int idx = m_StartIndex; idx < endIndex; idx += newDelta)
				{
					yield return ConstructRangeObject(m_Handle, engine, myReference, idx, Math.Min(idx + newDelta, endIndex));
				}
			}
		}



		public override IEnumerable<IDBObject> Parents
		{
			get
			{
				yield return m_Parent.Realize(DB);
			}
		}

		/// <summary>
		/// Enumerating the object itself yields single entries, never sub-ranges.
		/// </summary>
		public IEnumerator<IDBObject> GetEnumerator()
		{
			foreach (var child in Children)
				yield return child;
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		virtual protected IDBObject ConstructEntry(int inHandle, DBEngineBase inDB, int inIndex, IObjectReference myReference)
		{
			DBEngineBase engine = DB as DBEngineBase;
			if (engine == null)
				return null;
			return new DBArrayObjectEntry(m_Handle, engine, inIndex, myReference);
		}

		protected virtual IDBObject ConstructRangeObject(int inHandle, DBEngineBase inDB, IObjectReference inReference, int inStart, int inEnd)
		{
			return new ArrayRangeObject(m_Handle, inDB, inReference, inStart, inEnd);
		}

		virtual protected int ArrayLength
		{
			// Asks the database for the length each time, which is what lets EndIndex follow an
			// array that changes size.
			get { return DB.DB.GetArrayObjectLength(m_Engine.DB.HandleToPtr(Handle)); }
		}
	}
}
