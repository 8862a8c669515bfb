/*
 * Provides helpers for hand-written IXmlSerializable code. WriteBooleanElement writes an element
 * whose value is a boolean in XML form, and ParseTree walks the children of the current element,
 * calls a caller-supplied delegate for each known element name, skips unknown ones, and stops at
 * the matching end tag. Each handler must read its whole element, for example with
 * ReadElementString, or the loop cannot advance.
 */
using System;
using System.Xml;
using System.Xml.Schema;

namespace Mivolix.Action
{
    #region XML Helper
    /// <summary>
    /// Takes no arguments; handlers capture the XmlReader in a closure.
    /// </summary>
    delegate void XmlElementFoundEventHandler();

    internal static class SerializationUtility
    {
        #region Internal methods

        public static void WriteBooleanElement(XmlWriter writer, string name,
                                                       bool value)
        {
            writer.WriteStartElement(name);
            writer.WriteValue(value);
            writer.WriteEndElement();
        }

        public static void SkipElement(XmlReader reader)
        {
            
            reader.Skip();

        }

        /// <summary>
        /// The reader must be positioned on the start tag of rootElementName; on return it sits
        /// after the matching end tag, or after the empty element.
        /// </summary>
        public static void ParseTree(XmlReader reader, System.Collections.Generic.Dictionary<string, XmlElementFoundEventHandler> handlers, string rootElementName)
        {
            int currentDepth = reader.Depth;
            // Captured before Read, because once the reader moves it no longer describes the root.
            bool isEmpty = reader.IsEmptyElement;
            reader.Read();
            if (isEmpty)
                return;
            while (!(currentDepth == reader.Depth &&
                                   reader.NodeType == XmlNodeType.EndElement &&
                                   reader.Name.Equals(rootElementName)))
            {
                // Text, whitespace and unknown elements go to Skip, which also moves past nodes
                // that have no children.
                if (handlers.ContainsKey(reader.Name))
                {
                    // If there's a handler for the current element, call it
                    handlers[reader.Name]();
                }
                else
                {
                    // Skip the contents of unknown elements
                    SerializationUtility.SkipElement(reader);
                }

                if (reader.EOF)
                    return;

            }
            reader.ReadEndElement();
        }

        #endregion
    }
    #endregion
}
