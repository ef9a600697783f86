/*
 * Finds XML elements among an element's direct children only, matching on the qualified Name. The
 * search is lazy, and FindChildByName returns null when nothing matches.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using PVD2Model.SimpleDom;
namespace PVD2Model.Util
{
    public static class XmlExtensions
    {
        public static XmlElement FindChildByName(this XmlElement inElem, string inName)
        {
            return inElem.FindChildrenByName(inName).FirstOrDefault();
        }
        public static IEnumerable<XmlElement> FindChildrenByName(this XmlElement inElem, string inName)
        {
            // Walking the siblings this way skips text, comments and other non-element nodes.
            XmlNode elem = inElem.FirstChild;
            while ( elem != null ) {
                XmlElement realElem = elem as XmlElement;
                if ( realElem != null && realElem.Name == inName )
                    yield return realElem;
                elem = elem.NextSibling;
            }
        }
    }
}
