/*
 * xUnit tests for browsing a capture's objects as a tree. They check root objects, their children
 * and parents, and how recorded properties become child views: grouped struct views, references to
 * other objects, and array-property entries. They check that long arrays are split into nested
 * index blocks, that references die with their object or array entry, and that watched references
 * survive a project save and reload. Each test picks a frame first, because the objects and values
 * it checks depend on the current frame.
 */
using System.Collections.Generic;
using System.Linq;
using ObjectFrameDBNet;
using PVD2Model.SimpleDom;
using Xunit;

namespace PVD2Model.Tests
{
	public class BrowseTests
	{
		static string[] Names(IEnumerable<IDBObject> inObjects) { return inObjects.Select(item => item.Name).ToArray(); }
		/// <summary>
		/// Casts to DBObjectBase to read the UI children, which for a long array are the
		/// index-range blocks rather than the entries.
		/// </summary>
		static string[] Labels(IDBObject inObject) { return ((DBObjectBase)inObject).UIChildren.Select(item => item.ToString()).ToArray(); }

		[Fact]
		public void RecordedObjectsShowAsRootsWithChildrenAndParents()
		{
			using (var host = new Host())
			{
				var app = host.Open("scene.ofdb");
				app.DB.CurrentFrame = 1;
				Assert.Equal(new[] { "scene one", "box", "ball" }, Names(app.DB.AllObjects));
				IDBObject scene = app.DB.RootObjects.Single();
				// The Contacts object id gives the array object; the database children follow.
				Assert.Equal(new[] { "Contacts", "box", "ball" }, Names(scene.Children));
				IDBObject contacts = scene.Children.First();
				// At frame 1 the Contacts array has a single entry.
				Assert.Equal(-0.01f, contacts.Children.Single().GetPropertyValue("Separation"));
				Assert.Equal("Contacts", contacts.Children.Single().Parents.Single().Name);

				IDBObject box = scene.Children.ElementAt(1);
				Assert.Equal("scene one", box.Parents.Single().Name);
				Assert.Equal(new[] { "Name", "GlobalPose", "Mass", "Sleeping", "Bounds", "Scene" }, ((DBObjectBase)box).Properties);
				// Velocity.Linear and Velocity.Angular make one struct, Scene refers to the scene, Shapes is the array property.
				List<IDBObject> boxChildren = box.Children.ToList();
				Assert.Equal(3, boxChildren.Count);
				IDBObject velocity = boxChildren[0];
				// The struct view's type name is the owner's class name and the property prefix
				// joined by a dot.
				Assert.Equal(new SFullClassName("physx3", "PxRigidDynamic.Velocity"), velocity.TypeName);
				Assert.Equal(new[] { "Linear", "Angular" }, ((DBObjectBase)velocity).Properties);
				Assert.Equal("box", velocity.Parents.Single().Name);
				Assert.Equal("scene one", boxChildren[1].Name);
				Assert.Equal(new object[] { 0.5f, 0.25f }, boxChildren[2].Children.Select(item => item.GetPropertyValue("Radius")));
				Assert.Equal(new SFullClassName("physx3", "PxShape"), boxChildren[2].Children.First().TypeName);

				// Moving to frame 2 flags only the box as updated.
				app.DB.NextFrame();
				Assert.Equal(new[] { "box" }, Names(app.DB.UpdatedObjects));
				// The velocity view fetched at frame 1 returns frame 2 values, so views read the
				// current frame when asked.
				Assert.Equal(new[] { 0f, -1f, 0f }, (float[])velocity.GetPropertyValue("Linear"));
				// The Contacts array grows to two entries in frame 2.
				Assert.Equal(2, contacts.NumChildren);
			}
		}

		[Fact]
		public void ReferencesDieWithTheirObjectOrArrayEntry()
		{
			using (var host = new Host())
			{
				var app = host.Open("scene.ofdb");
				app.DB.CurrentFrame = 2;
				// Path: the root scene, then its Contacts array, then that array's second entry.
				IObjectReference second = app.DB.RootObjects.Single().Children.First().Children.ElementAt(1).ToReference();
				IObjectReference ball = app.DB.AllObjects.Single(item => item.Name == "ball").ToReference();
				Assert.Equal("physx3.Contact[1]", second.ToDBString(true, app.DB));
				Assert.Equal("Contact[1]", second.ToDBString(false, app.DB));
				Assert.Equal(new[] { 4f, 5f, 6f }, (float[])second.Realize(app.DB).GetPropertyValue("Point"));

				// Back at frame 1, which has only one contact, the entry reference is dead and
				// Realize returns null instead of throwing.
				app.DB.CurrentFrame = 1;
				Assert.False(second.IsAlive(app.DB));
				Assert.Null(second.Realize(app.DB));
				Assert.True(ball.IsAlive(app.DB));
				app.DB.CurrentFrame = 3;
				Assert.False(ball.IsAlive(app.DB));
				// After the ball is gone, its reference can still print its type name.
				Assert.Equal("physx3.PxRigidDynamic", ball.ToDBString(true, app.DB));
			}
		}

		[Fact]
		public void LongArraysBreakIntoRangesOfPowersOfTen()
		{
			using (var host = new Host())
			{
				var app = host.Open("t2-browse.ofdb");
				app.DB.CurrentFrame = 1;
				List<IDBObject> children = app.DB.RootObjects.Single().Children.ToList();
				IDBObject items = children[1];
				Assert.Equal(123, items.NumChildren);
				// 123 entries, indices 0 to 122, split into blocks of 100 whose upper bound is
				// exclusive: 0-100 and 100-123.
				Assert.Equal(new[] { "t2.Item,0 - 100", "t2.Item,100 - 123" }, Labels(items));
				IDBObject tail = ((DBObjectBase)items).UIChildren.Last();
				// A full block of 100 splits again into ten blocks of 10.
				Assert.Equal(10, Labels(((DBObjectBase)items).UIChildren.First()).Length);
				Assert.Equal(new[] { "t2.Item,100 - 110", "t2.Item,110 - 120", "t2.Item,120 - 123" }, Labels(tail));
				// From the 100-123 block, take its last sub-block 120-123 and that block's last
				// entry, index 122.
				IDBObject last = ((DBObjectBase)((DBObjectBase)tail).UIChildren.Last()).UIChildren.Last();
				Assert.Equal(7, last.GetPropertyValue("Value"));
				Assert.Equal("t2.Item[122]", last.ToString());
				Assert.Equal(1.5f, last.Children.Single().GetPropertyValue("X"));

				IDBObject slots = children[2];
				// The array property's label starts with the property name; its 12 slots need
				// blocks of 10.
				Assert.Equal("Slots - t2.Slot,0 - 12", slots.ToString());
				Assert.Equal(new[] { "Slots - t2.Slot,0 - 10", "Slots - t2.Slot,10 - 12" }, Labels(slots));
				Assert.Equal(255, ((DBObjectBase)((DBObjectBase)slots).UIChildren.Last()).UIChildren.Last().GetPropertyValue("Mask"));

				// Pre-order: the root, its Pose struct, the array and each entry with its Pos struct,
				// the array property with each slot and its Shape struct, Deep and Deep.In, then the
				// database child and its Pos.
				List<IDBObject> depthFirst = ((DBEngineBase)app.DB).DepthFirstObjects.ToList();
				// 278 objects in all; the range blocks are UI grouping only and are not counted.
				Assert.Equal(1 + 1 + 1 + 2 * 123 + 1 + 2 * 12 + 2 + 2, depthFirst.Count);
				Assert.Equal(new[] { "t2.Root", "t2.Root.Pose", "t2.Item", "t2.Item[0]", "t2.Item[0].Pos" }, depthFirst.Take(5).Select(item => item.ToString()));
				// The database child has the same type name as the array entries, t2.Item.
				Assert.Equal(new[] { "t2.Item", "t2.Item.Pos" }, depthFirst.Skip(depthFirst.Count - 2).Select(item => item.ToString()));
			}
		}

		[Fact]
		public void NestedStructViewHasTheEnclosingViewAsParent()
		{
			using (var host = new Host())
			{
				var app = host.Open("t2-browse.ofdb");
				app.DB.CurrentFrame = 1;
				// The fourth child of the root is the Deep struct view.
				IDBObject inner = app.DB.RootObjects.Single().Children.ElementAt(3).Children.Single();
				Assert.Equal("t2.Root.Deep.In", inner.ToString());
				// Parents list the nearest enclosing view first, then the root.
				Assert.Equal(new[] { "t2.Root.Deep", "t2.Root" }, inner.Parents.Select(item => item.ToString()));
			}
		}

		[Fact]
		public void StructInAnArrayPropertyEntryReadsTheEntrysFields()
		{
			using (var host = new Host())
			{
				var app = host.Open("t2-browse.ofdb");
				app.DB.CurrentFrame = 1;
				// Path: the Slots array property, then its last slot, then that slot's Shape
				// struct.
				IDBObject shape = app.DB.RootObjects.Single().Children.ElementAt(2).Children.Last().Children.Single();
				Assert.Equal(new[] { "Radius" }, ((DBObjectBase)shape).Properties);
				Assert.Equal(2.5f, shape.GetPropertyValue("Radius"));
			}
		}

		[Fact]
		public void ArrayPropertyEntryNamesDropOnlyTheNamespace()
		{
			using (var host = new Host())
			{
				var app = host.Open("t2-browse.ofdb");
				app.DB.CurrentFrame = 1;
				IDBObject slot = app.DB.RootObjects.Single().Children.ElementAt(2).Children.Last();
				// Without the namespace the property-name prefix stays and only the "t2." part is
				// dropped.
				Assert.Equal("Slots - Slot[11]", slot.ToReference().ToDBString(false, app.DB));
				Assert.Equal("Slots - Slot[11].Shape", slot.Children.Single().ToReference().ToDBString(false, app.DB));
				// The first index of a block lies in that block.
				var slots = (CArrayPropertyRangeObjectReference)app.DB.RootObjects.Single().Children.ElementAt(2).ToReference();
				// Index 10 lies on the boundary between 0-10 and 10-12 and must resolve to the
				// later block.
				var tenth = (CArrayPropertyEntryReference)slots.NavigateTo(app.DB, 10);
				Assert.Equal("Slots - Slot,10 - 12", tenth.Parent.ToDBString(false, app.DB));
			}
		}

		[Fact]
		public void WatchedReferencesSurviveTheProjectFile()
		{
			using (var host = new Host())
			{
				var app = host.Open("t2-browse.ofdb");
				app.DB.CurrentFrame = 1;
				List<IDBObject> children = app.DB.RootObjects.Single().Children.ToList();
				IDBObject range = ((DBObjectBase)children[1]).UIChildren.Last();
				IDBObject entry = range.Children.Last();
				IDBObject slot = children[2].Children.Last();
				// One reference of each kind: array, range block, entry, entry struct, root
				// struct, array property, slot and slot struct.
				IObjectReference[] watched = new[] { children[1], range, entry, entry.Children.Single(), children[0], children[2], slot, slot.Children.Single() }
					.Select(item => item.ToReference()).ToArray();
				app.WatchedObjects = watched;
				// After reopening, the watch list is compared only once this annotation has been
				// activated.
				app.CreateAnnotation("watch", "");
				string file = host.TempFile("browse.pvd2");
				app.Save(file);

				app.OpenProject(file, "saved", "saved");
				app.ActivateAnnotation(app.Annotations.Single());
				IObjectReference[] restored = app.WatchedObjects.ToArray();
				// The restored references must compare equal to the ones that were saved.
				Assert.Equal(watched, restored);
				Assert.Equal(new[] { "t2.Item", "t2.Item,100 - 123", "t2.Item[122]", "t2.Item[122].Pos", "t2.Root.Pose",
					"Slots - t2.Slot,0 - 12", "Slots - t2.Slot[11]", "Slots - t2.Slot[11].Shape" }, restored.Select(item => item.ToDBString(true, app.DB)));
				// The parent chain and the array's name come back too.
				IDBObject restoredEntry = restored[2].Realize(app.DB);
				Assert.Equal(7, restoredEntry.GetPropertyValue("Value"));
				// Going up from the entry reaches its range block and then the array object, whose
				// name comes back as Items.
				Assert.Equal("Items", restoredEntry.Parents.Single().Parents.Single().Name);
				Assert.Equal(255, restored[6].Realize(app.DB).GetPropertyValue("Mask"));
			}
		}
	}
}
