using System;
using System.Collections.Generic;
using System.Linq;
using ObjectFrameDBNet;

namespace PVD2Model.SimpleDom
{
	/// <summary>
	/// This object is pretty ok, but it is assumed you create these through the DB itself at this point.
	/// </summary>
	public class DBObject : DBDataObject
	{
		public DBObject(int inHandle, DBEngineBase inEngine, IObjectReference inParent)
                : base(inHandle, inEngine, inParent)
		{

		}
		public DBObject(SSimpleObjectInfo inInfo, DBEngineBase inEngine, IObjectReference inParent)
			: base(inInfo, inEngine, inParent)
		{
		}
		public override IEnumerable<IDBObject> Children 
		{ 
			get
			{
				IObjectReference theRef = ToReference();
				// Adds database-level children to the base ones, giving each the reference of this
				// object as parent.
				return base.Children.Concat(Convert(DBImpl.GetChildren(ObjPtr), theRef)); 
			} 
		}
		public override IEnumerable<IDBObject> Parents
		{
			get
			{
				return base.Parents.Concat(Convert(DBImpl.GetParents(ObjPtr)));
			}
		}
	}
}
