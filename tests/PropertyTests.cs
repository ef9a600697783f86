/*
 * Checks how object properties read from capture data come back as typed values, as extended
 * property types and as display objects, and how custom properties computed by delegates join the
 * built-in ones. Values are read with GetPropertyValue and GetPropertyAccessor at a chosen frame,
 * and display values are read through PropertyAccessor.GetUIPropertyValue by way of UI. Custom
 * properties may apply to every object or to one class name, and they may be added on the app, on
 * its project manager or before any project opens. A failing delegate is logged and marshalled to
 * a default, unless the property was added with UnsafeAddCustomProperty.
 */
using System;
using System.Linq;
using ObjectFrameDBNet;
using PVD2Model.Implementation;
using PVD2Model.SimpleDom;
using Xunit;

namespace PVD2Model.Tests
{
	public class PropertyTests
	{
		/// <summary>
		/// Class name that aims the type-specific Height property at the box actor.
		/// </summary>
		static readonly SFullClassName RigidDynamic = new SFullClassName("physx3", "PxRigidDynamic");

		/// <summary>
		/// Swaps the argument order: the accessor takes the property name first, then the object.
		/// </summary>
		static object UI(IDBObject inObject, string inProperty) { return PropertyAccessor.GetUIPropertyValue(inProperty, inObject); }

		[Fact]
		public void PropertiesGiveTypedValuesAndDisplayValues()
		{
			using (var host = new Host())
			{
				var app = host.Open("scene.ofdb");
				app.DB.CurrentFrame = 3;
				IDBObject scene = app.DB.RootObjects.Single();
				// The box is the scene's second child.
				IDBObject box = scene.Children.ElementAt(1);
				Assert.Equal(2.5f, box.GetPropertyValue("Mass"));
				Assert.Equal(true, box.GetPropertyValue("Sleeping"));
				// GlobalPose holds seven floats; element 5 is 4 at frame 3 here and 5 at frame 1
				// in the custom Height test below.
				Assert.Equal(new[] { 0f, 0f, 0f, 1f, 0f, 4f, 0f }, (float[])box.GetPropertyValue("GlobalPose"));
				Assert.Equal(5, scene.GetPropertyValue("Flags"));
				// Object-valued properties come back as references; Scene points at handle 1.
				Assert.Equal(1, ((IObjectReference)box.GetPropertyValue("Scene")).Handle.m_Handle);
				// Flags has flag names and no semantic, so it is a bitfield; Solver has flag names too
				// but stays an enumeration.
				Assert.Equal(new[] { EExtendedPropertyType.Bitfield, EExtendedPropertyType.EnumerationValue, EExtendedPropertyType.ObjectId, EExtendedPropertyType.Direction },
					new[] { "Flags", "Solver", "Contacts", "Gravity" }.Select(item => scene.GetPropertyAccessor(item).PropertyType));
				Assert.Equal(new[] { EExtendedPropertyType.Transform, EExtendedPropertyType.Bool, EExtendedPropertyType.Single, EExtendedPropertyType.Bounds3, EExtendedPropertyType.ArrayProperty },
					new[] { "GlobalPose", "Sleeping", "Mass", "Bounds", "Shapes" }.Select(item => box.GetPropertyAccessor(item).PropertyType));

				// A bitfield shows the names of its set flags joined by " | ", while an
				// enumeration shows the single name.
				Assert.Equal("ENABLE_CCD | ENABLE_PCM", ((DBBitfield)UI(scene, "Flags")).StrValue);
				Assert.Equal("TGS", ((DBString)UI(scene, "Solver")).Value);
				// Object ids are displayed as type, name and handle, e.g. PxScene-scene one:1.
				Assert.Equal("Contact-Contacts:4", ((DBObjectId)UI(scene, "Contacts")).Value);
				Assert.Equal("PxScene-scene one:1", ((DBObjectId)UI(box, "Scene")).Value);
				Assert.Equal("0 4 0", ((DBTransform)UI(box, "GlobalPose")).FormattedValue);
				Assert.Equal("True", ((DBString)UI(box, "Sleeping")).Value);
				// An unknown property gives an empty string rather than null or an exception.
				Assert.Equal("", ((DBString)UI(box, "NoSuchProperty")).Value);
			}
		}

		[Fact]
		public void FramesPlanesBoundsArraysHexAndProfileStreamsHaveTheirOwnDisplay()
		{
			using (var host = new Host())
			{
				var app = host.Open("t2-browse.ofdb");
				app.DB.CurrentFrame = 1;
				IDBObject root = app.DB.RootObjects.Single();
				Assert.Equal("1 2 3", ((DBFloat3)UI(root.Children.First(), "P")).StrValue);
				Assert.Equal("4 5 6", ((DBFrame)UI(root, "Local")).StrValue);
				Assert.Equal("0 1 0 2", ((DBPlane)UI(root, "Clip")).StrValue);
				Assert.Equal("<4 5 6>..<1 2 3>", ((DBBounds3)UI(root, "Box")).FormattedValue);
				// Arrays are summarised by length and byte size rather than listed: 5 elements
				// using 20B.
				Assert.Equal("Array Length: 5, using 20B", ((DBString)UI(root, "Verts")).Value);
				// Mask shows as eight hex digits.
				Assert.Equal("0x000000ff", ((DBString)UI(root.Children.ElementAt(2).Children.Last(), "Mask")).Value);

				// Opening another file makes it the active database, so the frame is set again on
				// it.
				host.Open("t2-profile.ofdb");
				app.DB.CurrentFrame = 1;
				IDBObject sdk = app.DB.AllObjects.First();
				// Profile data displays its block size rather than its contents.
				Assert.Equal("{Profile Data, current block size: 165}", UI(sdk, "ProfileData").ToString());
			}
		}

		[Fact]
		public void CustomPropertiesReachEveryObjectOrOneType()
		{
			using (var host = new Host())
			{
				// Registered before the project opens: the new engine takes it from the manager.
				host.App.AddCustomProperty("Child Count", EExtendedPropertyType.Int, item => item.Children.Count());
				var app = host.Open("scene.ofdb");
				app.DB.CurrentFrame = 1;
				// Added after the project opens, through the project manager; it reads element 5
				// of GlobalPose, which is 5 at frame 1.
				app.ProjectManager.AddCustomProperty(RigidDynamic, "Height", EExtendedPropertyType.Single, item => ((float[])item.GetPropertyValue("GlobalPose"))[5]);
				IDBObject scene = app.DB.RootObjects.Single();
				IDBObject box = scene.Children.ElementAt(1);
				// The scene has three children.
				Assert.Equal(3, scene.GetPropertyValue("Child Count"));
				Assert.Equal(5f, box.GetPropertyValue("Height"));
				// A type-specific property is absent on other types: the accessor is null.
				Assert.Null(scene.GetPropertyAccessor("Height"));
				// Custom properties are listed ahead of the object's own ones, here the general
				// one, then the specific one, then Name.
				Assert.Equal(new[] { "Child Count", "Height", "Name" }, ((DBObjectBase)box).Properties.Take(3));
				Assert.Equal(new[] { "Child Count" }, app.DB.GeneralCustomProperties.Select(item => item.Key));
				Assert.Equal(new[] { "Height" }, app.DB.GetSpecificCustomProperties(RigidDynamic).Select(item => item.Key));
			}
		}

		[Fact]
		public void TypeSpecificWinsAndAThrowingDelegateIsLoggedAndMarshalled()
		{
			using (var host = new Host())
			{
				var app = host.Open("scene.ofdb");
				app.DB.CurrentFrame = 1;
				// A PxScene-specific Kind and a general Kind are both registered; the specific one
				// answers for the scene and the general one for the box.
				app.AddCustomProperty(new SFullClassName("physx3", "PxScene"), "Kind", EExtendedPropertyType.String, item => "scene");
				app.AddCustomProperty("Kind", EExtendedPropertyType.String, item => "object");
				app.AddCustomProperty("Broken", EExtendedPropertyType.Position, item => { throw new InvalidOperationException("boom"); });
				app.AddCustomProperty("Whole", EExtendedPropertyType.Int, item => 2.9);
				app.UnsafeAddCustomProperty("Raw", EExtendedPropertyType.Int, item => { throw new InvalidOperationException("raw"); });
				IDBObject scene = app.DB.RootObjects.Single();
				IDBObject box = scene.Children.ElementAt(1);
				Assert.Equal("scene", scene.GetPropertyValue("Kind"));
				Assert.Equal("object", box.GetPropertyValue("Kind"));

				// The throwing delegate is caught, the value falls back to a zeroed three-float
				// array for the Position type, and an error is logged.
				Assert.Equal(new float[3], box.GetPropertyValue("Broken"));
				Assert.Contains(host.Messages, item => item.Level == AppLogMessageLevel.Error && item.Message == "Error getting property Broken");
				Assert.Equal("0 0 0", ((DBFloat3)UI(box, "Broken")).StrValue);
				// 2.9 returned for an Int property is marshalled to 2, truncated as MarshalToInt
				// does.
				Assert.Equal(2, box.GetPropertyValue("Whole"));
				// The unsafe registration lets the delegate's exception reach the caller.
				Assert.Throws<InvalidOperationException>(() => box.GetPropertyValue("Raw"));
			}
		}
	}
}
