/*
 * Gives access to a slice, from a start to an end index, of an array stored in one property of a
 * database object. Single elements become array-property entries and sub-slices become new
 * instances of this class, both carrying the same object handle and property. The array length is
 * read from the database on each access.
 */
using ObjectFrameDBNet;

namespace PVD2Model.SimpleDom
{
    class ArrayPropertyRangeObject : ArrayRangeObject
    {
        protected SPropertyHandle                           m_Property;

        public ArrayPropertyRangeObject( int inHandle, int inProperty, DBEngineBase inEngine, IObjectReference inParent, int inStartIndex, int inEndIndex )
            : base( inHandle, inEngine, inParent, inStartIndex, inEndIndex )
        {
            m_Property = new SPropertyHandle( inProperty );
        }

        public override IObjectReference ToReference()
        {
            return new CArrayPropertyRangeObjectReference(m_Parent, m_StartIndex, m_EndIndex, Handle, m_Property);
        }

        protected override IDBObject ConstructEntry( int inHandle, DBEngineBase inDB, int inIndex, IObjectReference myReference )
        {
            // The handle and engine arguments are not used; the stored handle and this object's DB
            // are used instead. A DB that is not a DBEngineBase yields null.
            DBEngineBase theEngine = DB as DBEngineBase;
            if (theEngine == null)
                return null;
            return new DBArrayPropertyObjectEntry(m_Handle, m_Property.m_Handle, theEngine, inIndex, myReference);
        }
        protected override IDBObject ConstructRangeObject( int inHandle, DBEngineBase inDB, IObjectReference inReference, int inStart, int inEnd )
        {
            DBEngineBase theEngine = DB as DBEngineBase;
            if (theEngine == null)
                return null;
            return new ArrayPropertyRangeObject(m_Handle, m_Property.m_Handle, theEngine, inReference, inStart, inEnd);
        }
        protected override int ArrayLength {
             get { return DB.DB.GetArrayPropertyLength(m_Engine.DB.HandleToPtr(Handle), m_Property); }
        }
    }
}
