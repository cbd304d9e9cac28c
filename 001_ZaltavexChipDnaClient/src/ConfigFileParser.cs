/*
 * Reads client settings from an XML file through the base parser. Most values are properties that
 * query the root node on every access, so only the command parameters are cached. The constructor
 * loads the file, then gathers each Command element's Parameter children into a dictionary keyed
 * by the command's name attribute, and GetExtraParameters looks commands up there. The Server
 * value holds host and port together, and ConnectAddress and ConnectionPort split it at the first
 * colon.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Zaltavex.ChipDna.Client
{
    internal class ConfigFileParser : BaseConfigParser
    {
        private const string PARAM_TAG = "Parameter";
        private const string COMMANDS_TAG = "Command";
        private string ConfigFileName;
        private static string ConnectionParameter = "Server";
        private static string SslHostNameTag = "SslHostName";
        private static string TerminalIdTag = "TerminalId";
        private static string MerchantStreetAddressTag = "MerchantStreetAddress";
        private static string MerchantCityStateZipTag = "MerchantCityStateZip";
        private static string MerchantPhoneNumberTag = "MerchantPhoneNumber";
        private static string MerchandiseDescriptionTag = "MerchandiseDescription";
        private static string SaveReceiptTag = "SaveReceipt";
        private static string PosIdTag = "PosId";
        private static string ApiKeyTag = "ApiKey";

        /// <summary>
        /// This dictionary is created even when the file has no Command elements, so
        /// GetExtraParameters always has a dictionary to search.
        /// </summary>
        private Dictionary<string, List<ExtraParameter>> commands;

        public ConfigFileParser(string configFileName)
        {
            ConfigFileName = configFileName;
            // The file must be loaded before any node query, including the Command lookup on the
            // next line.
            LoadXmlFile(configFileName);
            XmlNodeList nodes = GetNodesByTagName(COMMANDS_TAG);
            commands = new Dictionary<string, List<ExtraParameter>>();
            if (nodes.Count > 0)
            {
                ParseParams(nodes);
            }
        }

        public string TerminalId
        {
            get
            {
                return GetElementByProperties(RootNode, TerminalIdTag);
            }
        }

        public string PosId
        {
            get
            {
                return GetElementByProperties(RootNode, PosIdTag);
            }
        }

        public string ApiKey
        {
            get
            {
                return GetElementByProperties(RootNode, ApiKeyTag);
            }
        }

        public string ConnectAddress
        {
            get
            {
                string attributeText = GetElementByProperties(RootNode, ConnectionParameter);
                // A missing Server entry gives an empty string, which ClientApp treats as unset
                // and replaces with its default.
                if (attributeText == null)
                {
                    return "";
                }
                int colonIndex = attributeText.IndexOf(":", StringComparison.Ordinal);
                return colonIndex < 0 ? attributeText : attributeText.Substring(0, colonIndex);
            }
        }

        public string ConnectionPort
        {
            get
            {
                string attributeText = GetElementByProperties(RootNode, ConnectionParameter);
                if (attributeText == null)
                {
                    return "";
                }
                return attributeText.Substring(attributeText.IndexOf(":", StringComparison.Ordinal) + 1, attributeText.Length - attributeText.IndexOf(":", StringComparison.Ordinal) - 1);
            }
        }

        public string MerchantStreetAddress
        {
            get
            {
                return GetElementByProperties(RootNode, MerchantStreetAddressTag);
            }
        }

        public string MerchantCityStateZip
        {
            get
            {
                return GetElementByProperties(RootNode, MerchantCityStateZipTag);
            }
        }

        public string MerchantPhoneNumber
        {
            get
            {
                return GetElementByProperties(RootNode, MerchantPhoneNumberTag);
            }
        }

        public string MerchandiseDescription
        {
            get
            {
                return GetElementByProperties(RootNode, MerchandiseDescriptionTag);
            }
        }

        public bool? SaveReceipt
        {
            get
            {
                // A missing tag returns null, so ClientApp applies its default. Otherwise
                // Boolean.Parse accepts true or false in any case, with surrounding whitespace,
                // and throws FormatException for anything else.
                if (GetElementByProperties(RootNode, SaveReceiptTag) == null)
                {
                    return null;
                }
                return Boolean.Parse(GetElementByProperties(RootNode, SaveReceiptTag));
            }
        }

        public string SslHostName
        {
            get
            {
                return GetElementByProperties(RootNode, SslHostNameTag);
            }
        }

        private void ParseParams(XmlNodeList nodes)
        {
            foreach (XmlElement command in nodes)
            {
                if (command.HasChildNodes)
                {
                    String name = command.Attributes.GetNamedItem("name").Value;
                    // A later Command with the same name replaces the earlier list. The capacity
                    // counts every child node, not only Parameter elements. Commands with no child
                    // nodes get no entry.
                    commands[name] = new List<ExtraParameter>(command.ChildNodes.Count);
                    foreach (XmlElement parameter in GetNodesByTagName(command, PARAM_TAG))
                    {
                        try
                        {
                            commands[name].Add(new ExtraParameter(parameter));
                        }
                        catch (InvalidOperationException e)
                        {
                            Console.Error.WriteLine("Could not parse parameter tag (" + e.Message + ")");
                        }
                    }
                }
            }
        }

        public List<ExtraParameter> GetExtraParameters(String command)
        {
            try
            {
                // Returns the stored list itself, so changes a caller makes to it persist. An
                // unknown command gets a fresh empty list on each call and is not added to the
                // dictionary.
                return commands[command];
            }
            catch (KeyNotFoundException)
            {
                return new List<ExtraParameter>();
            }
        }
    }
}
