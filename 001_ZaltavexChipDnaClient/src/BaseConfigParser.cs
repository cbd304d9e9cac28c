/*
 * Reads string settings from an XML configuration file for derived parsers. LoadXmlFile must run
 * first to fill the shared XmlDocument; the helpers then search it, or a given element, by tag or
 * attribute name, returning null when nothing matches.
 */
using System;
using System.Xml;

namespace Zaltavex.ChipDna.Client
{
    public abstract class BaseConfigParser
    {
        private const string NOT_LOADED_MESSAGE = "XML Document has not been loaded...";

        public XmlDocument XmlDocument;

        protected XmlElement RootNode
        {
            get { return XmlDocument.DocumentElement; }
        }

        /// <summary>
        /// An attribute wins over an element: for &lt;cfg
        /// port="1"&gt;&lt;port&gt;2&lt;/port&gt;&lt;/cfg&gt;, asking for port gives "1". Otherwise
        /// the first descendant at any depth with that tag gives its text.
        /// </summary>
        protected string GetElementByProperties(XmlElement rootnode, string propertyName)
        {
            try
            {
                var attribNode = rootnode.GetAttributeNode(propertyName);

                if (attribNode != null)
                {
                    return attribNode.Value;
                }

                return rootnode.GetElementsByTagName(propertyName).Count > 0
                    ? rootnode.GetElementsByTagName(propertyName)[0].InnerText
                    : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        protected void LoadXmlFile(string configFileName)
        {
            XmlDocument = new XmlDocument();
            // Clearing the resolver stops Load from fetching external resources that the file
            // refers to.
            XmlDocument.XmlResolver = null;
            XmlDocument.Load(configFileName);
        }

        protected XmlNodeList GetNodesByTagName(string tagName)
        {
            return GetNodesByTagName(XmlDocument.DocumentElement, tagName);
        }

        protected XmlNodeList GetNodesByTagName(XmlElement rootnode, string tagName)
        {
            // Before LoadXmlFile this throws InvalidOperationException instead of searching.
            if (XmlDocument != null)
            {
                return rootnode.GetElementsByTagName(tagName);
            }
            else
            {
                throw new InvalidOperationException(NOT_LOADED_MESSAGE);
            }
        }

        /// <summary>
        /// Same as GetElementByProperties but without the attribute check.
        /// </summary>
        public string GetElementByName(XmlElement rootnode, string nodeName)
        {
            try
            {
                return rootnode.GetElementsByTagName(nodeName).Count != 0
                    ? rootnode.GetElementsByTagName(nodeName)[0].InnerText
                    : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
