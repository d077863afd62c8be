using System;

namespace Torritix_PV_Util_Helper
{
    public class UnknownXMLTagException : Exception
    {
        /// <summary>
        /// The tag name goes into Message, so it shows wherever Message is printed.
        /// </summary>
        public UnknownXMLTagException(string tagName)
            : base("Unknown XML tag: " + tagName)
        {
        }
    }
}
