using System.Xml;

namespace Torritix_PV_Util_Helper
{
    public class XmlHelperMonkey
    {
        /// <summary>
        /// doc must own element, or Append throws; an attribute of the same name is replaced.
        /// </summary>
        public static void AddAttribute(XmlDocument doc, ref XmlElement element, string name, string value)
        {
            XmlAttribute attribute = doc.CreateAttribute(name);
            attribute.Value = value;
            element.Attributes.Append(attribute);
        }
    }
}
