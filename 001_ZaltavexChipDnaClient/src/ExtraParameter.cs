/*
 * Holds one extra parameter for a command and does not change after construction. It is built
 * either from explicit values or from a Parameter XML node, whose inner text becomes the key.
 * Description and default come from optional attributes and are null when absent. The required
 * type attribute sets whether GetInput is true or false.
 */
using System;
using System.Xml;

namespace Zaltavex.ChipDna.Client
{
    internal class ExtraParameter
    {
        public ExtraParameter(XmlNode paramNode) :
            this(paramNode.InnerText, ParseAttributeValue(paramNode, "description"), ParseAttributeValue(paramNode, "default"), ParseTypeValue(paramNode))
        {
        }

        private static string ParseAttributeValue(XmlNode param, string attributeName)
        {
            // Attributes is null for nodes that are not elements. Both that case and a missing
            // attribute give null.
            if (param.Attributes == null || param.Attributes[attributeName] == null)
            {
                return null;
            }
            return param.Attributes[attributeName].Value;
        }
        private static bool ParseTypeValue(XmlNode param)
        {
            String type = ParseAttributeValue(param, "type");
            if (type == null)
            {
                throw new InvalidOperationException("'type' attribute is not optional");
            }
            // Matching is exact and case-sensitive: "preset" gives false and "input" gives true.
            // Anything else, including "Input" or a missing attribute, throws
            // InvalidOperationException. This runs while the chained constructor's arguments are
            // evaluated, so no object is created.
            switch (type)
            {
                case "preset":
                    return false;
                case "input":
                    return true;
                default:
                    throw new InvalidOperationException("'type' attribute must be either 'preset' or 'input'");
            }
        }
        public ExtraParameter(string key, string description, string defaultValue, bool getInput)
        {
            this.key = key;
            this.description = description;
            this.defaultValue = defaultValue;
            this.getInput = getInput;
        }

        public string Key
        {
            get
            {
                return key;
            }
        }

        public string Description
        {
            get
            {
                return description;
            }
        }

        public string DefaultValue
        {
            get
            {
                return defaultValue;
            }
        }

        public bool GetInput
        {
            get
            {
                return getInput;
            }
        }

        private readonly string description;
        private readonly string key;
        private readonly string defaultValue;
        private readonly bool getInput;
    }
}
