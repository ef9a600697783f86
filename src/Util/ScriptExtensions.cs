/*
 * Script-facing helpers that inspect a PhysX capture database, pick between two PhysX naming
 * schemes, count contacts per actor, and hook commands, charts and custom properties into the app.
 * The scheme is chosen by whether the object's database has an "NxScene" type. If it does, the
 * "2.8" names are used; if not, the "3.0" names. GetPhysXVersionedName then picks the matching
 * half of each name, predicate or type pair. Contact counting finds the scene object, follows its
 * "Contacts" reference to the contact array, realizes each contact's two shape references, and
 * counts every parent that passes the actor predicate. The app passed to the constructor is shared
 * by the methods that prompt, select, query and register, and RegisterDynamicCommands wires the
 * commands and properties into it.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using PVD2Model.SimpleDom;
using ObjectFrameDBNet;
using PVD2Model.Implementation;
using PVD2Model.Util;

namespace PVD2Model.Util
{
	//simple extension methods that are made available for PVD2Scripts.
	public class ScriptExtensions
	{
		/// <summary>
		/// Used for UI input, selection, queries and registration; GetContactArray takes its own
		/// app argument instead of reading this field.
		/// </summary>
		IPVD2App app;
		public ScriptExtensions(IPVD2App _app)
		{
			app = _app;
		}
		/// <summary>
		/// A null obj also yields "2.8", because the test only reports "3.0" for a non-null object
		/// whose database lacks the NxScene type.
		/// </summary>
		public String GetPhysXObjectVersion(IDBObject obj) 
		{ 
			return (obj != null && !obj.DB.HasObjectType(new SFullClassName("", "NxScene"))) ? "3.0" : "2.8";}
		
		/// <summary>
		/// Works for any pair type: strings such as "Shape 1"/"Shape0", type names, or predicate
		/// delegates.
		/// </summary>
		public TArgType GetPhysXVersionedName<TArgType>(IDBObject obj, TArgType in28Name, TArgType in30Name)
		{
			return GetPhysXObjectVersion(obj) == "2.8" ? in28Name : in30Name;
		}
		
		/// <summary>
		/// The scheme is fixed once from obj, and the returned predicate then tests other objects
		/// by type name only. Under 3.0, dynamic, static and articulation-link bodies all count as
		/// actors.
		/// </summary>
		public SingleArgDelegateWithReturn<bool,IDBObject> GetActorPredicate(IDBObject obj)
		{
			SingleArgDelegateWithReturn<bool,IDBObject> t28IsActor = (IDBObject inActor)=>
			{
				return inActor != null && inActor.TypeName.m_Name == "NxActor";
			};
			SingleArgDelegateWithReturn<bool,IDBObject> t30IsActor = (IDBObject inActor)=>
				{
					return inActor != null && (inActor.TypeName.m_Name == "PxRigidDynamic" || inActor.TypeName.m_Name == "PxRigidStatic" || inActor.TypeName.m_Name == "PxArticulationLink");
				};
			return GetPhysXVersionedName<SingleArgDelegateWithReturn<bool, IDBObject>>(obj, t28IsActor, t30IsActor);
		}
		
		/// <summary>
		/// Read by IsActorFasterThan to find the velocity array.
		/// </summary>
		public String GetVelocityPropertyName( IDBObject obj ) { return GetPhysXVersionedName(obj, "Velocity", "LinearVelocity"); }
		public SFullClassName GetSceneTypeName ( IDBObject obj) 
		{ 
			return GetPhysXVersionedName(obj, new SFullClassName("", "NxScene"), new SFullClassName("physx3","PxScene")); 
		}
		
		/// <summary>
		/// The scene type is worked out again for each object from that object's database. Returns
		/// the first match, or null for an empty sequence or no match.
		/// </summary>
		public IDBObject FindSceneObject ( IEnumerable<IDBObject> inAllObjects )
		{
			foreach( IDBObject obj in inAllObjects )
			{
				if ( object.Equals(obj.TypeName, GetSceneTypeName(obj)) )
				{
					return obj;
				}
			}
			return null;
		}
		
		/// <summary>
		/// A null reference gives null; otherwise the reference is resolved against inDB.
		/// </summary>
		public IDBObject ReferenceToDBObject( IObjectReference inRef, IObjectFrameDB inDB)
		{
			if ( inRef != null )
				return inRef.Realize(inDB);
			return null;
		}
		
		/// <summary>
		/// If the scene's "Contacts" value is not an IObjectReference, the `as` cast yields null
		/// and so does this method.
		/// </summary>
		public IDBObject GetContactArrayFromObjectsList( IEnumerable<IDBObject> inAllObjects, IObjectFrameDB inDB )
		{
			IDBObject sceneObj = FindSceneObject (inAllObjects );
			if ( sceneObj != null )
				return ReferenceToDBObject( sceneObj.GetPropertyValue ("Contacts") as IObjectReference, inDB );
			return null;
		}
		/// <summary>
		/// Zero becomes 1.0 and any other value passes through; e.g. 0 gives 1.0, 2.5 stays 2.5.
		/// </summary>
		public double EnsureDoubleNonzero(Object inProperty)
		{
			double value = (double)Marshalling.MarshalToDouble(inProperty);
			if (value == 0.0)
				value = 1.0;
			return value;
		}
		public double GetLastFrameRealTimeBySubstep(IDBObject inScene)
		{
			// Frame time is substep size times substep count, e.g. 0.01 and 4 give 0.04. A count
			// of 0 is treated as one substep, giving 0.01.
			double stepSize = (double)Marshalling.MarshalToDouble(inScene.GetPropertyValue("Substep size"));
			double numberOfSubsteps = EnsureDoubleNonzero(Marshalling.MarshalToDouble(inScene.GetPropertyValue("Number of substeps")));
			return stepSize * numberOfSubsteps;
		}
		
		public double GetLastFrameRealTimeByTimestep(IDBObject inScene)
		{
			return (double)Marshalling.MarshalToDouble(inScene.GetPropertyValue("Time step"));
		}

		public IDBObject GetContactArray(IPVD2App app)
		{
			return GetContactArrayFromObjectsList(app.DB.AllObjects, app.DB);
		}
		
		/// <summary>
		/// OfType drops null elements, so a null item is never reported as contained. Other items
		/// are matched with default equality.
		/// </summary>
		public bool ContainsItem(IEnumerable sequence, Object item)
		{
			return sequence.OfType<Object>().Contains(item);
		}
		/// <summary>
		/// True as soon as any element equals either item under object.Equals.
		/// </summary>
		public bool ContainsEitherItem(IEnumerable sequence,Object item1, Object item2)
		{
			return sequence.OfType<Object>().Where(seqItem=>object.Equals(seqItem,item1) || object.Equals(seqItem,item2)).Any();
		}
		
		/// <summary>
		/// Counts every object yielded by DepthFirstChildren whose type name equals typename.
		/// </summary>
		public int CountChildrenOfType(IDBObject obj, SFullClassName typename)
		{
			return obj.DepthFirstChildren().Where(item=>item.TypeName.Equals(typename)).Count();
		}

		/// <summary>
		/// Lazy filter that runs each time the result is enumerated.
		/// </summary>
		public IEnumerable<IDBObject> GetObjectsOfType(IEnumerable<IDBObject> objectSequence, SFullClassName typename)
		{
			return objectSequence.Where(item => object.Equals(typename,item.TypeName));
		}

		/// <summary>
		/// Each overload indexes elements 0 to 2, so arrays shorter than three throw; e.g. {3,4,0}
		/// gives 25, and Vec3Length gives 5.
		/// </summary>
		public double Vec3LengthSquared(double[] inVec3){ return inVec3[0]*inVec3[0] + inVec3[1]*inVec3[1] + inVec3[2]*inVec3[2]; }
		public double Vec3Length(double[] inVec3) { return Math.Sqrt(Vec3LengthSquared(inVec3)); }
		/// <summary>
		/// The squares are summed in float precision; only the square root in Vec3Length is done in
		/// double.
		/// </summary>
		public float Vec3LengthSquared(float[] inVec3){ return inVec3[0]*inVec3[0] + inVec3[1]*inVec3[1] + inVec3[2]*inVec3[2]; }
		public double Vec3Length(float[] inVec3) { return Math.Sqrt(Vec3LengthSquared(inVec3)); }
		/// <summary>
		/// The velocity property must hold a float[]; any other type makes the cast throw. A speed
		/// equal to maxSpeed does not count as faster.
		/// </summary>
		public bool IsActorFasterThan(IDBObject actor, double maxSpeed)
		{
			float[] velocity = (float[])actor.GetPropertyValue(GetVelocityPropertyName(actor));
			double velocityLen = Vec3Length(velocity);
			return velocityLen > maxSpeed;
		}
		
		/// <summary>
		/// Replaces the app's selection with references marshalled from the given sequence.
		/// </summary>
		public void SetSelectedObjects(System.Collections.IEnumerable inList)
		{
			app.SelectedObjects = Marshalling.MarshalToObjectReferenceEnumerable(app.DB, inList);
		}
		
		public void AddSpecificCustomProperty( String ns, String clsName, String propName, EExtendedPropertyType propType	, SingleArgDelegateWithReturn<object,IDBObject> inDelegate )
		{
			app.AddCustomProperty(new SFullClassName(ns,clsName), propName, propType, inDelegate);
		}
		
		/// <summary>
		/// The empty namespace matches the un-namespaced 2.8 type names such as "NxScene".
		/// </summary>
		public void AddSpecificCustomPropertyNoNamespace( String clsName, String propName, EExtendedPropertyType propType, SingleArgDelegateWithReturn<object,IDBObject> getter)
		{
			AddSpecificCustomProperty("", clsName, propName, propType, getter);
		}
		
		
		/// <summary>
		/// Registers the getter without a type name, unlike the two methods above.
		/// </summary>
		public void AddGeneralCustomProperty(String propName, EExtendedPropertyType propType, SingleArgDelegateWithReturn<object,IDBObject> getter)
		{
			app.AddCustomProperty(propName,propType,getter);
		}
		
		public void SelectAllObjectsOfType()
		{
			// The typed name gets an empty namespace, so namespaced types such as "physx3" ones
			// cannot be matched; no match selects nothing.
			String typeName = app.UI.GetScriptUserInput("Type Name to Select");
			SetSelectedObjects(GetObjectsOfType( app.DB.AllObjects, new SFullClassName("", typeName)));
		}

		/// <summary>
		/// Adds one to retval for each parent of inChild that passes inPredicate. TryGetValue
		/// leaves 0 for a new key, so the first hit stores 1. A shape with two qualifying parents
		/// raises both counts.
		/// </summary>
		public void CountParentOfType(IDBObject inChild, SingleArgDelegateWithReturn<bool,IDBObject> inPredicate, Dictionary<IDBObject,int> retval)
		{
			// A shape that is not there, a null or dead reference, has no parents to count.
			if (inChild == null)
				return;
			foreach( IDBObject item in inChild.Parents)
			{
				if (inPredicate(item))
				{
					int currentValue = 0;
					retval.TryGetValue(item, out currentValue );
					++currentValue;
					retval[item] = currentValue;
				}

			}
		}
		
		/// <summary>
		/// Key maps each actor to its contact count; Value is the number of contacts walked. A
		/// contact whose two shapes share an actor adds 2 to that actor. The scheme comes from the
		/// first object, and an empty sequence falls back to the 2.8 names.
		/// </summary>
		public KeyValuePair<Dictionary<IDBObject, int>,int> CreateActorContactDictionary( IEnumerable<IDBObject> inAllObjects, IObjectFrameDB inDB )
		{
			IDBObject contactArray= GetContactArrayFromObjectsList( inAllObjects, inDB );
			Dictionary<IDBObject, int> contactCounts = new Dictionary<IDBObject, int>();
			int actualContactCount = 0;
			IDBObject firstObj = inAllObjects.FirstOrDefault();
			SingleArgDelegateWithReturn<bool,IDBObject> IsActor = GetActorPredicate ( firstObj );
			String shape1PropertyName = GetPhysXVersionedName( firstObj, "Shape 1", "Shape0" );
			String shape2PropertyName = GetPhysXVersionedName( firstObj, "Shape 2", "Shape1" );
			if ( contactArray != null )
			{
				foreach ( IDBObject item in contactArray.Children)
				{
					++actualContactCount;
					// Each shape property must be an IObjectReference or null; any other value
					// makes the cast throw.
					CountParentOfType( ReferenceToDBObject((IObjectReference)item.GetPropertyValue(shape1PropertyName), inDB), IsActor, contactCounts );	
					CountParentOfType( ReferenceToDBObject((IObjectReference)item.GetPropertyValue(shape2PropertyName), inDB), IsActor, contactCounts );
				}
			}
			return new KeyValuePair<Dictionary<IDBObject, int>, int>( contactCounts, actualContactCount);
		}
		
		public IEnumerable<IDBObject> FindAllActorsWithMoreThanNContacts()
		{
			// The typed threshold is marshalled to an int before filtering.
			int theContactCount = (int)Marshalling.MarshalToInt(app.UI.GetScriptUserInput("Select actors with more contacts than:"));
			KeyValuePair<Dictionary<IDBObject,int>, int> contactCounts = CreateActorContactDictionary( app.DB.AllObjects, app.DB);
			// Strictly more: an input of 3 leaves out actors with exactly 3 contacts.
			return contactCounts.Key.Where(item=>item.Value >theContactCount).Select(item=>item.Key);
		}

		public void FindObjectByStreamId()
		{
			// Matching uses object.Equals on boxed values, so only "Stream Id" values stored as a
			// long equal to theId are selected.
			long theId = (long)Marshalling.MarshalToLong(app.UI.GetScriptUserInput("Find object with stream id\nHex numbers must be preceeded by \"0x\":"));
			IEnumerable<IDBObject> matched = app.DB.AllObjects.Where(item=>object.Equals( item.GetPropertyValue("Stream Id"), theId));
			SetSelectedObjects(matched);

		}
		/// <summary>
		/// Splits the input on commas and drops ids of 0 or less; e.g. "3,0,7" selects handles 3
		/// and 7. Input that is not meaningful does nothing.
		/// </summary>
		public void FindObjectById()
		{
			String theIds = app.UI.GetScriptUserInput("Find objects matching ids\nExpecting CSV integers:");
			if ( theIds.IsMeaningful() )
			{
				String[] split = theIds.Split(new char[] {','});
				IEnumerable<int> ints = split.Select(item=>(int)Marshalling.MarshalToInt(item));
				IEnumerable<CDBObjectBaseReference> idSequence = ints.Where(item=>item > 0).Select(item=>new CDBObjectBaseReference( new SObjectHandle( item ) ) );
				SetSelectedObjects(idSequence);
			}



		}
		
		/// <summary>
		/// Returns actors with contacts, integer average, maximum and total contacts, in the column
		/// order GraphActorContactCharacteristics declares. E.g. counts {A:3, B:2} with 4 contacts
		/// give [2, 2, 3, 4], since 5/2 truncates to 2.
		/// </summary>
		public double[] ContactCountQuery( IEnumerable<IDBObject> inAllObjects, IObjectFrameDB inDB )
		{
			KeyValuePair<Dictionary<IDBObject, int>, int> results = CreateActorContactDictionary( inAllObjects, inDB );
			int actorWithContacts = 0;
			int maxActorContacts = 0;
			int totalContacts = 0;
			foreach ( KeyValuePair<IDBObject,int> item in results.Key )
			{
				int localContactCount = item.Value;
				++actorWithContacts;
				maxActorContacts = Math.Max(localContactCount, maxActorContacts);
				totalContacts += localContactCount;
			}
			int averageContacts = 0;
			if ( actorWithContacts > 0 )
				averageContacts = totalContacts / actorWithContacts;

			return new double[] {actorWithContacts, averageContacts, maxActorContacts, results.Value};
		}
		
		public void CreateContactCountQueryCharts(IDataset inDataset)
		{
			// Each chart takes "Frame" plus a subset of the query's columns.
			app.UI.CreateLineChart("Number Of Actors With Contacts", Dataset.FilterColumns(new String[] {"Frame","Actor Count"}, inDataset));
			app.UI.CreateLineChart("Contacts Per Actor Per Frame", Dataset.FilterColumns(new String[] {"Frame","Average Contacts","Max Contacts"}, inDataset));
			app.UI.CreateLineChart("Total Contacts", Dataset.FilterColumns(new String[] {"Frame","Total Contacts"}, inDataset) );
		}
		
		public void GraphActorContactCharacteristics()
		{
			app.DB.RunDBQuery(this.ContactCountQuery, new String[] {"Actor Count", "Average Contacts", "Max Contacts", "Total Contacts"}, this.CreateContactCountQueryCharts);
		}
		
		
		public static Object GetObjectId ( IDBObject inObj ){ return inObj.Handle.m_Handle; }
		public static Object GetChildCount ( IDBObject inObj) { return inObj.NumChildren; }
		/// <summary>
		/// Treats the first parent as the scene and counts the children of its child named
		/// "RigidStatics". Gives 0 when there is no parent or no such child.
		/// </summary>
		public static Object GetNumStaticBodies ( IDBObject inObj )
		{
			IDBObject parentPhysXScene = inObj.Parents.FirstOrDefault();
			if ( parentPhysXScene != null )
			{
				IDBObject staticBodies = parentPhysXScene.Children.Where(item=>item.Name == "RigidStatics").FirstOrDefault();
				if ( staticBodies != null )
					return GetChildCount(staticBodies);
			}
			return 0;
		}
		public static Object GetObjectTypeName ( IDBObject inObj )
		{
			// A namespaced type reads as "physx3.PxScene"; one without a namespace reads as just
			// "NxScene".
			SFullClassName clsName = inObj.TypeName;
			if ( clsName.m_Namespace.IsMeaningful() )
				return String.Format("{0}.{1}",clsName.m_Namespace,clsName.m_Name);
			else
				return clsName.m_Name;
		}
		/// <summary>
		/// Tries both capitalizations of the property and counts 4 bytes per int, so 300 ints give
		/// 1200 bytes.
		/// </summary>
		public static Object GetMeshDataSize ( IDBObject inObj )
		{
			long totalSize = 0;
			foreach( IDBObject item in inObj.Children )
			{
				Object tempVal = item.GetPropertyValue("Triangle data");
				if ( tempVal == null )
					tempVal = item.GetPropertyValue ("Triangle Data");
				int[] triangleData = tempVal as int[];
				if ( triangleData != null )
					totalSize += (triangleData.Length * sizeof(int));
			}
			return StringFormatting.FormatHumanReadableBytes(totalSize);
		}

		/// <summary>
		/// Clears and refills the caller's buffers for each frame. The first column is the frame
		/// span, followed by one column for each thread with exposed events, so the column count
		/// can differ per frame. With no profile data, both arrays are empty.
		/// </summary>
		public static FrameQueryResult GetThreadProfileTotals( IEnumerable<IDBObject> inObjects, IObjectFrameDB inDB, List<String> inColumnBuffer, List<double> inDataBuffer, IEnumerable<ProfileDatasetEventId> inHiddenIds )
		{
			inColumnBuffer.Clear();
			inDataBuffer.Clear();
			IProfileDataset frameData = inDB.GetProfileDatasetForCurrentFrame();
			if ( frameData != null )
			{
				inColumnBuffer.Add( "Frame Timespan(ms)" );
				ProfileNanosecondBounds fullFrameTime = frameData.Bounds;
				inDataBuffer.Add((fullFrameTime.Length * TimestampConversionToNanoseconds.NanosecondsToMillisecons));

				foreach (IProfileDatasetThread thread in frameData.Threads)
				{
					//this idiom checks if enumerable has any elements
					if (thread.GetExposedEvents(inHiddenIds).Any())
					{
						inColumnBuffer.Add(string.Format("Thread {0}(ms)", thread.Name));
						ulong occupiedTime = 0;
						// Sums the occupied spans clipped to the frame bounds, then converts
						// nanoseconds to milliseconds.
						foreach (ProfileNanosecondBounds bound in thread.GetOccupiedBounds(inHiddenIds, fullFrameTime))
						{
							occupiedTime += bound.Length;
						}
						inDataBuffer.Add(((double)occupiedTime * TimestampConversionToNanoseconds.NanosecondsToMillisecons));
					}
				}
			}
			// ToArray copies the buffers, so reusing them on the next frame leaves this result
			// unchanged.
			return new FrameQueryResult(inColumnBuffer.ToArray(), inDataBuffer.ToArray());
		}


		/// <summary>
		/// The buffers and the hidden-event list are built once and captured by the lambda. The
		/// hidden events are fixed at the time the query starts.
		/// </summary>
		public void RunThreadProfileTotalsQuery()
		{
			List<String> queryColumnBuffer= new List<string>();
			List<double> queryDataBuffer = new List<double>();
			List<ProfileDatasetEventId> queryHiddenIds = System.Linq.Enumerable.ToList(app.HiddenProfileEvents);
			VariableColumnQueryObject objectQuery = (inObjects, inDB) => { return GetThreadProfileTotals(inObjects, inDB, queryColumnBuffer, queryDataBuffer, queryHiddenIds); };
			QueryFinishedCallback graphCreateCallback = (inDs) => { app.UI.CreateLineChart("Thread Utilization Graph (ms)", inDs); };
			app.DB.RunDBQuery(objectQuery, "Thread Utilization Graph (ms)", graphCreateCallback);
		}

		public void RunFrameTimeQuery()
		{
			String[] columns = new String[]
			{
				"Frame",
				"Inner Frame Time",
				"Total Frame Time"
			};
			if (app.DB != null && app.DB.DB != null)
			{
				// Works on a branch seeked to the last event so frame information covers the whole
				// capture; using disposes the branch.
				IObjectFrameDBNet branch = app.DB.DB.Branch();
				using (branch)
				{
					branch.SeekToEvent(branch.EventCount);
					KeyValuePair<bool, TimestampConversionToNanoseconds> conversionResult = branch.GetTimestampConversionFactors();
					// Without conversion factors no chart is made.
					if (conversionResult.Key)
					{
						TimestampConversionToNanoseconds convertor = conversionResult.Value;
						BasicDataset dataset = new BasicDataset(columns);
						double[] datasetValue = new double[3];
						// Frames are numbered from 1 in the order GetFrameInformation yields them.
						long currentFrame = 1;
						foreach (DBFrameEntry entry in branch.GetFrameInformation())
						{
							datasetValue[0] = currentFrame;
							datasetValue[1] = convertor.Convert(entry.mInnerTimestamp);
							datasetValue[2] = convertor.Convert(entry.mOuterTimestamp);
							dataset.AddData(datasetValue);
							++currentFrame;
						}
						app.UI.CreateLineChart("Inner vs. Total Frame Time", dataset, GraphUnitType.Nanoseconds);
					}
				}
			}
		}
		
		public void RegisterDynamicCommands()
		{
			// Each command pairs a menu label and description with the handler it runs.
			app.SetDynamicCommand("Select Objects", "Select all objects of a given type", SelectAllObjectsOfType);
			app.SetDynamicCommand("Find high contact actors","Find all actors with more than N contacts",()=>{SetSelectedObjects(FindAllActorsWithMoreThanNContacts());});
			app.SetDynamicCommand("Find objects by Id","Find all objects matching ids",FindObjectById);
			app.SetDynamicCommand("Find objects by Stream Id", "Find all objects with a matching stream id", FindObjectByStreamId);
			app.SetDynamicCommand("Graph Actor Contact Characteristics","Count, Average Per Actor, Max Per Actor, Total",GraphActorContactCharacteristics);
			app.SetDynamicCommand("Graph Thread Utilization","Graph the thread utilization, requires profile data",this.RunThreadProfileTotalsQuery);
			app.SetDynamicCommand("Graph Inner And Total Frame Times", "Graph the inner (begin-end frame) vs. total (end-end) frame time.\n  Requires timing data associated with the frames.", RunFrameTimeQuery);	


			// These getters are static methods that take the object and return a boxed value.
			app.AddCustomProperty(new SFullClassName("", "Convex Meshes"), "Total Data Size", EExtendedPropertyType.String, GetMeshDataSize );
			app.AddCustomProperty(new SFullClassName("", "Triangle Meshes"), "Total Data Size", EExtendedPropertyType.String, GetMeshDataSize);
			app.AddCustomProperty( "Object Type", EExtendedPropertyType.String, GetObjectTypeName);
			app.AddCustomProperty( "Object Id", EExtendedPropertyType.Int, GetObjectId );
			app.AddCustomProperty( "Child Count", EExtendedPropertyType.Int, GetChildCount);			
		}
	}
}
