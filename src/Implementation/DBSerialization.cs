/*
 * Reads and writes model objects as XML through one serializer interface. The writer emits
 * elements into an XmlWriter, and the reader fills values from an XmlElement tree. Both sides
 * share the same overload set, so an object's single Serialize(IPVD2ModelSerializer) call works in
 * both directions: the writer reads each ref argument, and the reader assigns it only when a child
 * element with that name exists. For object references, the writer opens an element with a Type
 * attribute and lets the object write its children inside it. The reader creates the object from
 * that attribute and moves its current element into the child for the object's own calls,
 * restoring it afterward through a disposable scope. Numbers are written with the invariant
 * culture, while the reader uses the thread's culture until SetVersion is given a version above 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Globalization;
using System.Threading;

using PVD2Model.Util;
using PVD2Model.SimpleDom;

namespace PVD2Model.Implementation
{

    public class PVD2ModelXmlWriterSerializer : IPVD2ModelSerializer
    {
        /// <summary>
        /// Target of all output; each Serialize call writes one element, or nothing for null
        /// references, at the writer's current position.
        /// </summary>
        XmlWriter mWriter;
        CultureInfo mCultureInfo = CultureInfo.InvariantCulture;
        //String.Format is hard to get to use the *invariant* culture, formatting issues...
        public PVD2ModelXmlWriterSerializer(XmlWriter inWriter)
        {
            mWriter = inWriter;
        }
        public void Serialize(string propName, ref DateTime inValue)
        {
            // Text comes from FormatForFileSystem, and the reader reverses it with
            // ToFileSystemDateTime, so the two must stay paired.
            mWriter.WriteElementString(propName, ExtensionMethods.FormatForFileSystem(inValue) );
        }
        public void Serialize(string propName, ref long inValue)
        {
            mWriter.WriteElementString(propName, inValue.ToString(mCultureInfo.NumberFormat));
        }
        public void Serialize(string propName, ref String inValue)
        {
            // A null string is written as an empty element, and because the parameter is by ref,
            // the caller's field is set to "" too.
            if (inValue == null)
            {
                inValue = "";
            }
            mWriter.WriteElementString(propName, inValue.ToString());
        }
        public void Serialize(string propName, ref float[] inValue)
        {
            // Values are joined with single spaces, e.g. {1.5f, -2f} gives "1.5 -2"; a null or
            // empty array writes an empty element rather than none.
            StringBuilder lBuilder = new StringBuilder();
            if (inValue != null)
            {
                bool first = true;
                foreach (float lNum in inValue)
                {
                    float cval = (float)lNum;
                    if (!first)
                    {
                        lBuilder.Append(" ");
                    }
                    lBuilder.Append(cval.ToString(mCultureInfo.NumberFormat));
                    first = false;
                }
            }
            mWriter.WriteElementString(propName, lBuilder.ToString());
        }


        public void Serialize(string propName, ref IObjectReference[] inValue)
        {
            // Null or empty arrays write no element at all, so the reader leaves the target array
            // as it was.
            if (inValue != null && inValue.Length > 0)
            {
                mWriter.WriteStartElement(propName);
                foreach (var x in inValue)
                {
                    var t = x;
                    // Each item goes through the single-reference overload as a child named
                    // ObjectReference; null items write nothing.
                    Serialize("ObjectReference", ref t);
                }
                mWriter.WriteEndElement();
            }
        }

        public void Serialize(string propName, ref IObjectReference inValue)
        {
            if (inValue != null)
            {
                mWriter.WriteStartElement(propName);
                // The Type attribute records the concrete reference type so the reader can create
                // an instance before calling its Serialize.
                mWriter.WriteAttributeString("Type", ObjectRefererenceSerialization.ReferenceTypeToXmlName(inValue));
                // The reference writes its own fields as children of the element just opened, so
                // the end element must come after this call.
                inValue.Serialize(this);
                mWriter.WriteEndElement();
            }
        }
        public void Serialize(string propName, ref int inValue)
        {
            mWriter.WriteElementString(propName, inValue.ToString(mCultureInfo.NumberFormat));
        }
        public void Serialize(string propName, ref ulong inValue)
        {
            mWriter.WriteElementString(propName, inValue.ToString(mCultureInfo.NumberFormat));
        }

    }


    public class PVD2ModelXmlReaderSerializer : IPVD2ModelSerializer
    {
        //Must construct an element.
        public class ScopedXmlReaderCurrentElement : IDisposable
        {
            /// <summary>
            /// Element to restore; Dispose writes it back into the serializer, so code inside a
            /// using block may reassign mCurrentElement freely.
            /// </summary>
            public XmlElement mCurrentElement;
            PVD2ModelXmlReaderSerializer mSerializer;
            public ScopedXmlReaderCurrentElement(XmlElement elem, PVD2ModelXmlReaderSerializer inSer)
            {
                mCurrentElement = elem;
                mSerializer = inSer;
            }
            public ScopedXmlReaderCurrentElement( PVD2ModelXmlReaderSerializer inSer )
            {
                // This overload captures the serializer's current element itself; the reader's
                // methods pass the same value explicitly to the other constructor.
                mCurrentElement = inSer.mCurrentElement;
                mSerializer = inSer;
            }
            public void Dispose()
            {
                mSerializer.mCurrentElement = mCurrentElement;
            }
        }
        /// <summary>
        /// Element whose children every lookup searches; nested reads swap it and then restore it
        /// through ScopedXmlReaderCurrentElement.
        /// </summary>
        public XmlElement mCurrentElement;

        //default culture... changed for version 2+
        public CultureInfo mCultureInfo = Thread.CurrentThread.CurrentCulture;

        public PVD2ModelXmlReaderSerializer(XmlElement inCurrentElement)
        {
            mCurrentElement = inCurrentElement;
        }

        public void SetVersion(int version)
        {
            // At version 1 or below, numbers keep parsing with the thread's culture; above 1 they
            // parse with the invariant culture the writer emits.
            if (version > 1)
            {
                //We switched the algo sometime after 1.
                mCultureInfo = CultureInfo.InvariantCulture;
            }
        }

        public XmlElement FindChildByName(string inName)
        {
            var elems = mCurrentElement.FindChildrenByName(inName);
            // When several children share the name, only the first is used.
            return elems.FirstOrDefault();
        }

        public IEnumerable<XmlElement> FindChildrenByName(string inName)
        {
            return mCurrentElement.FindChildrenByName(inName);
        }

        /// <summary>
        /// Returns false and leaves outValue as "" when no child has that name; every scalar
        /// overload below relies on this to leave its ref value untouched.
        /// </summary>
        public bool GetElementValue(string inName, out String outValue)
        {
            outValue = "";
            XmlElement lValueElem = FindChildByName(inName);
            if (lValueElem != null)
            {
                outValue = lValueElem.InnerText;
                return true;
            }
            return false;
        }

        public void Serialize(string propName, ref DateTime inValue)
        {
            String valString;
            if (GetElementValue(propName, out valString ))
            {
                inValue = valString.ToFileSystemDateTime();
            }
        }

        public void Serialize(string propName, ref long inValue)
        {
            String valString;
            if (GetElementValue(propName, out valString ))
            {
                // Parse throws on text that is not a valid number in the chosen culture; there is
                // no fallback.
                inValue = Int64.Parse(valString, mCultureInfo.NumberFormat);
            }
        }
        public void Serialize(string propName, ref String inValue)
        {
            String valString;
            if (GetElementValue(propName, out valString ))
            {
                inValue = valString;
            }
        }
        public void Serialize(string propName, ref float[] inValue)
        {
            String valString;
            if (GetElementValue(propName, out valString))
            {
                // Splits on single spaces, and pieces that IsMeaningful rejects are dropped before
                // float.Parse sees them.
                var items = valString.Split(' ');
                inValue = items.Where(item=>item.IsMeaningful()).Select(item => float.Parse(item, mCultureInfo.NumberFormat)).ToArray();
            }
        }

        IObjectReference ElemToReference(XmlElement inElem)
        {
            var referenceType = inElem.GetAttribute("Type");
            var objectRef = ObjectRefererenceSerialization.XmlNameToReferenceType(referenceType);
            // The scope restores the caller's element after the reference reads its fields, even
            // if its Serialize throws.
            using (new ScopedXmlReaderCurrentElement(mCurrentElement, this))
            {
                mCurrentElement = inElem;
                // Nested Serialize calls now resolve names relative to inElem.
                objectRef.Serialize(this);
            }
            return objectRef;
        }

        public void Serialize(string propName, ref IObjectReference[] inValue)
        {
            using (new ScopedXmlReaderCurrentElement(mCurrentElement, this))
            {
                // The named container becomes current; if it is absent, mCurrentElement is null
                // only until the scope restores it, and inValue is unchanged.
                mCurrentElement = FindChildByName(propName);
                if (mCurrentElement != null)
                {
                    // ToList materializes the child list before each ElemToReference temporarily
                    // swaps mCurrentElement.
                    inValue = FindChildrenByName("ObjectReference").ToList().Select(item => ElemToReference(item)).ToArray();
                }
            }
        }
        public void Serialize(string propName, ref IObjectReference inValue)
        {
            using (new ScopedXmlReaderCurrentElement(mCurrentElement, this))
            {
                // Only the lookup runs in this scope; ElemToReference does its own swap and
                // restore.
                var elem = FindChildByName(propName);
                if (elem != null)
                {
                    inValue = ElemToReference(elem);
                }
            }
        }

        public void Serialize(string propName, ref int inValue)
        {
            String valString;
            if (GetElementValue(propName, out valString))
            {
                inValue = Int32.Parse(valString, mCultureInfo.NumberFormat);
            }
        }
        public void Serialize(string propName, ref UInt64 inValue)
        {
            String valString;
            if (GetElementValue(propName, out valString))
            {
                inValue = UInt64.Parse(valString, mCultureInfo.NumberFormat);
            }
        }
    }

}
