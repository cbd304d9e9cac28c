/*
 * Holds the client's editable settings, reading them from client.config.xml when constructed and
 * writing changes back in SaveSettings. Each setting has a current field and a baseline field.
 * Loading fills both, and the validating setters change only the current field and record or clear
 * an error under a per-property key. SaveSettings queues each element whose current value differs
 * from its baseline, moves that baseline, and hands the queue to ChangeElement before saving.
 * Without a readable file the built-in baselines become the current values and the first save
 * builds a new document.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Schema;

namespace com.Zaltavex.ChipDnaClientGui.DataObjects
{
    public class UserSettings : DataObjectBase
    {
        /// <summary>
        /// Terminal ID that IsChipDnaLiteTerminalId and SaveSettings compare against; only while
        /// TerminalId equals it is the EmailAddress element written, otherwise that element is
        /// removed.
        /// </summary>
        private const string ChipDnaLiteTerminalId = "99992000";

        /// <summary>
        /// Current values edited through the properties; each has a baseline twin in the
        /// DefaultValue region, and SaveSettings writes an element only where the two differ.
        /// </summary>
        private string _terminalId;
        private string _ServerAddress;
        private int _serverPort;
        private string _receiptLocation;
        private int _maxLogSize;
        private int _chipDnaTimeout;
        private bool _refundsEnabled;
        private double _defaultAmount;
        private string _merchantStreetAddress;
        private string _merchantCityStateZip;
        private string _merchantPhoneNumber;
        private string _merchandiseDescription;

        /// <summary>
        /// Element names in the XML file, written as children of the ChipDnaClient root; apart from
        /// RootTag they equal property names, so several setters also use them as PropertyChanged
        /// names and error keys.
        /// </summary>
        private const string RootTag = "ChipDnaClient";
        private const string TerminalIdTag = "TerminalId";
        private const string ServerAddressTag = "ServerAddress";
        private const string ServerPortTag = "ServerPort";
        private const string ReceiptLocationTag = "ReceiptLocation";
        private const string MaxLogSizeTag = "MaxLogSize";
        private const string ChipDnaTimeoutTag = "ChipDnaTimeout";
        private const string RefundsEnabledTag = "RefundsEnabled";
        private const string DefaultAmountTag = "DefaultAmount";
        private const string IntergatorEmailAddressTag = "EmailAddress";
        private const string MerchantStreetAddressTag = "MerchantStreetAddress";
        private const string MerchantCityStateZipTag = "MerchantCityStateZip";
        private const string MerchantPhoneNumberTag = "MerchantPhoneNumber";
        private const string MerchandiseDescriptionTag = "MerchandiseDescription";

        /// <summary>
        /// A relative name, so File.Exists, Load and Save resolve it against the process's current
        /// directory.
        /// </summary>
        private const string FileName = "client.config.xml";
        /// <summary>
        /// Null until LoadFile succeeds or ChangeElement builds a new document; SaveSettings takes
        /// its full-write branch while XmlDocument is null.
        /// </summary>
        private XmlElement RootNode;
        private XmlDocument XmlDocument;
        /// <summary>
        /// False for a null or empty TerminalId; otherwise an exact, case-sensitive match with the
        /// constant. The TerminalId setter trims, so surrounding spaces typed by the user do not
        /// prevent a match.
        /// </summary>
        public bool IsChipDnaLiteTerminalId
        {
            get
            {
                if (string.IsNullOrEmpty(TerminalId))
                {
                    return false;
                }
                return TerminalId.Equals(ChipDnaLiteTerminalId);
            }
        }
        #region DefaultValue

        /// <summary>
        /// emailAddress holds the live email text and has no baseline. The fields after it are
        /// baselines: they start as built-in defaults, LoadFile overwrites most with the file's
        /// values, and SaveSettings overwrites each one it finds changed, so they track what was
        /// last read or queued for writing rather than fixed defaults.
        /// </summary>
        private string emailAddress = "";
        private string terminalIdDefault = "";
        private string serverAddressDefault = "127.0.0.1";
        private int serverPortDefault = 1869;
        private int maxLogSizeDefault = ConfigurationHelper.DefaultMaxStatusLogSize;
        private string receiptLocationDefault = "";
        private string merchantStreetAddressDefault = "";
        private string merchantCityStateZipDefault = "";
        private string merchantPhoneNumberDefault = "";
        private string merchandiseDescriptionDefault = "";
        private int chipDnaTimeoutDefault = 90;
        /// <summary>
        /// Also used as the current amount when the file has no DefaultAmount element.
        /// </summary>
        private double amountDefault = 0.25;
        private bool refundEnabledDefault = true;

        #endregion

        #region Constructors

        /// <summary>
        /// The file is read only here; no later call re-reads it, so edits made on disk afterwards
        /// are not seen by this instance.
        /// </summary>
        public UserSettings()
        {
            GetProperties();
        }

        #endregion

        #region DefaultMethod
        private void GetProperties()
        {
            // A missing file is not an error: the baselines become current values and XmlDocument
            // stays null, so the first SaveSettings takes its full-write branch.
            if (File.Exists(FileName))
            {
                try
                {
                    LoadFile();
                }
                catch (Exception)
                {
                    // LoadFile may already have assigned some fields and XmlDocument before it
                    // failed; this call resets the settings fields, and XmlDocument and RootNode
                    // are cleared so the next save builds a new document.
                    XmlDocument = null;
                    RootNode = null;
                    GetDefaultProperties();
                }
            }
            else
            {
                GetDefaultProperties();
            }
        }

        /// <summary>
        /// Copies each baseline into its current field so the two compare equal and SaveSettings
        /// finds nothing to queue for a setting until it is edited; emailAddress is left as it is.
        /// </summary>
        private void GetDefaultProperties()
        {
            _terminalId = terminalIdDefault;
            _ServerAddress = serverAddressDefault;
            _receiptLocation = receiptLocationDefault;
            _serverPort = serverPortDefault;
            _maxLogSize = maxLogSizeDefault;
            _chipDnaTimeout = chipDnaTimeoutDefault;
            _refundsEnabled = refundEnabledDefault;
            _defaultAmount = amountDefault;
            _merchantStreetAddress = merchantStreetAddressDefault;
            _merchantCityStateZip = merchantCityStateZipDefault;
            _merchantPhoneNumber = merchantPhoneNumberDefault;
            _merchandiseDescription = merchandiseDescriptionDefault;
        }

        /// <summary>
        /// The setter silently ignores zero and negative values, raising no error and no
        /// notification; e.g. setting -1 keeps the previous amount.
        /// </summary>
        public double DefaultAmount
        {
            get
            {
                return _defaultAmount;
            }
            set
            {
                if (value > 0)
                {
                    _defaultAmount = value;
                }
            }
        }

        public string EmailAddress
        {
            get
            {
                return emailAddress;
            }
            set
            {
                try
                {
                    // The text is stored before validation, so a rejected address is still
                    // returned by the getter and re-checked by CanSaveEmailAddress.
                    emailAddress = value;
                    if (string.IsNullOrEmpty(value))
                    {
                        throw new ArgumentException("Email address cannot be empty");
                    }

                    if (!IsEmailAddressValid(value))
                    {
                        throw new ArgumentException("Email address doesn't appear to be valid");
                    }

                    ClearErrorInfo(IntergatorEmailAddressTag);
                    OnPropertyChanged(IntergatorEmailAddressTag);
                }
                catch (Exception ex)
                {
                    SetErrorInfo(IntergatorEmailAddressTag, new ErrorInfo(value, ex.Message));
                }
                finally
                {
                    // Raised on success and failure alike so bindings re-evaluate
                    // CanSaveEmailAddress.
                    OnPropertyChanged("CanSaveEmailAddress");
                }
            }
        }

        public string TerminalId
        {
            get { return _terminalId; }
            set
            {
                try
                {
                    // Null or empty text is rejected, leaving the stored ID unchanged and
                    // recording an error under the TerminalId key. Other text is trimmed, e.g. "
                    // T1 " becomes "T1"; whitespace-only text passes this check and is stored as
                    // empty.
                    if (string.IsNullOrEmpty(value))
                    {
                        throw new ArgumentException("A Terminal ID must be specified.");
                    }

                    _terminalId = value.Trim();
                    ClearErrorInfo(TerminalIdTag);
                    OnPropertyChanged(TerminalIdTag);
                }

                catch (Exception ex)
                {
                    SetErrorInfo(TerminalIdTag, new ErrorInfo(value, ex.Message));
                }
                finally
                {
                    // Raised in every case so CanSaveSettings is re-read after each edit.
                    OnPropertyChanged("CanSaveSettings");
                }
            }
        }

        /// <summary>
        /// Fills the current fields and their baselines from the file. XmlDocument.Load throws on
        /// malformed XML, and any exception here ends the load early for GetProperties to handle.
        /// </summary>
        private void LoadFile()
        {
            XmlDocument = new XmlDocument();
            XmlDocument.Load(FileName);
            RootNode = XmlDocument.DocumentElement;

            // GetElementByProperties yields empty text for an absent element, so a missing
            // TerminalId or ServerAddress loads as empty.
            _terminalId = GetElementByProperties(RootNode, TerminalIdTag);
            terminalIdDefault = _terminalId;
            _ServerAddress = GetElementByProperties(RootNode, ServerAddressTag);
            serverAddressDefault = _ServerAddress;

            // On a failed parse TryParse sets _serverPort to 0 and the baseline keeps its previous
            // value.
            if (int.TryParse(GetElementByProperties(RootNode, ServerPortTag), out _serverPort))
            {
                serverPortDefault = _serverPort;
            }
            _receiptLocation = GetElementByProperties(RootNode, ReceiptLocationTag);
            receiptLocationDefault = _receiptLocation;

            if (!string.IsNullOrEmpty(GetElementByProperties(RootNode, MaxLogSizeTag)))
            {
                int.TryParse(GetElementByProperties(RootNode, MaxLogSizeTag), out _maxLogSize);
            }
            // The baseline is copied from _maxLogSize whether or not the element was present, so
            // the two compare equal after loading.
            maxLogSizeDefault = _maxLogSize;

            // Goes through the validating setter: empty, non-numeric or non-positive text records
            // an error under ChipDnaTimeout and leaves the field as it was.
            ChipDnaTimeout = GetElementByProperties(RootNode, ChipDnaTimeoutTag);
            if (string.IsNullOrEmpty(ChipDnaTimeout))
            {
                int.TryParse(ChipDnaTimeout, out chipDnaTimeoutDefault);
            }

            // bool.TryParse accepts "True" and "False" in any letter case, matching the
            // bool.ToString text SaveSettings writes; other text yields false.
            var refunds = GetElementByProperties(RootNode, RefundsEnabledTag);
            if (!string.IsNullOrEmpty(refunds))
            {
                bool.TryParse(refunds, out _refundsEnabled);
                refundEnabledDefault = _refundsEnabled;
            }

            var defaultAmmount = GetElementByProperties(RootNode, DefaultAmountTag);
            if (!string.IsNullOrEmpty(defaultAmmount))
            {
                // Parsing uses the invariant culture, matching the invariant-culture text written on save.
                double.TryParse(defaultAmmount, NumberStyles.Float, CultureInfo.InvariantCulture, out _defaultAmount);
                double.TryParse(defaultAmmount, NumberStyles.Float, CultureInfo.InvariantCulture, out amountDefault);
            }
            else
            {
                // With no element, the current amount takes the baseline, 0.25 unless changed.
                _defaultAmount = amountDefault;
            }

            // Set through the EmailAddress setter, so an absent element stores empty text and
            // records an error under the EmailAddress key.
            EmailAddress = GetElementByProperties(RootNode, IntergatorEmailAddressTag);
        }

        public string ServerAddress
        {
            get { return _ServerAddress; }
            set
            {
                try
                {
                    // Same rules as TerminalId: null or empty is rejected with the old value kept,
                    // and other text is trimmed before storing.
                    if (string.IsNullOrEmpty(value))
                    {
                        throw new ArgumentException("A Server Address must be specified.");
                    }

                    _ServerAddress = value.Trim();
                    ClearErrorInfo(ServerAddressTag);
                    OnPropertyChanged(ServerAddressTag);
                }
                catch (Exception ex)
                {
                    SetErrorInfo(ServerAddressTag, new ErrorInfo(value, ex.Message));
                }
                finally
                {
                    OnPropertyChanged("CanSaveSettings");
                }
            }
        }

        public string ServerPortString
        {
            get { return _serverPort.ToString(CultureInfo.InvariantCulture); }

            // Checks run in order: empty, not an integer, then outside 0 to 65535; the first
            // failing check supplies the message, e.g. "70000" gets the range message.
            set
            {
                try
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        throw new ArgumentException("Server Port must be specified");
                    }
                    int port;
                    if (!(int.TryParse(value, out port)))
                    {
                        throw new ArgumentException("Server Port must be a number");
                    }

                    if ((port < 0) || (port > ushort.MaxValue))
                    {
                        throw new ArgumentException(String.Format("Port must be between 0 and {0}",
                                                                  ushort.MaxValue.ToString(
                                                                      CultureInfo.InvariantCulture)));
                    }

                    ServerPort = port;
                    // The error key is ServerPortString, the bound property's name, while the
                    // change notification names ServerPort.
                    ClearErrorInfo("ServerPortString");
                    OnPropertyChanged(ServerPortTag);
                }
                catch (Exception ex)
                {
                    SetErrorInfo("ServerPortString", new ErrorInfo(value, ex.Message));
                }
                finally
                {
                    OnPropertyChanged("CanSaveSettings");
                }
            }
        }

        /// <summary>
        /// Accepts any int with no validation or notification; ServerPortString is the checked
        /// path.
        /// </summary>
        public int ServerPort
        {
            get { return _serverPort; }
            set
            {
                _serverPort = value;
            }
        }

        /// <summary>
        /// The merchant properties are plain pass-throughs with no validation or notification;
        /// SaveSettings detects their edits by comparing with the baselines.
        /// </summary>
        public string MerchantStreetAddress
        {
            get { return _merchantStreetAddress; }
            set
            {
                _merchantStreetAddress = value;
            }
        }

        public string MerchantCityStateZip
        {
            get { return _merchantCityStateZip; }
            set
            {
                _merchantCityStateZip = value;
            }
        }

        public string MerchantPhoneNumber
        {
            get { return _merchantPhoneNumber; }
            set
            {
                _merchantPhoneNumber = value;
            }
        }

        public string MerchandiseDescription
        {
            get { return _merchandiseDescription; }
            set
            {
                _merchandiseDescription = value;
            }
        }

        public string ReceiptLocation
        {
            get { return _receiptLocation; }
            set
            {
                // Notification is raised only when the text actually changes.
                if (value != _receiptLocation)
                {
                    _receiptLocation = value;
                    OnPropertyChanged(ReceiptLocationTag);
                }
            }
        }

        /// <summary>
        /// Exchanged as text for binding; an accepted value must parse as an integer no smaller
        /// than ConfigurationHelper.MinStatusLogSize.
        /// </summary>
        public string MaxLogSize
        {
            get { return _maxLogSize.ToString(CultureInfo.InvariantCulture); }
            set
            {
                try
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        throw new ArgumentException("A Log Size must be specified.");
                    }
                    var size = 0;
                    if (!int.TryParse(value, out size))
                    {
                        throw new ArgumentException("Invalid Log Size specified.");
                    }
                    if (size < ConfigurationHelper.MinStatusLogSize)
                    {
                        throw new ArgumentException(string.Format("The Log Size must be a minimum of {0}",
                                                                  ConfigurationHelper.MinStatusLogSize));
                    }
                    _maxLogSize = size;
                    // Set on every accepted value, even one equal to the current size; this class
                    // only ever sets the flag to true.
                    MaxLogSizeChanged = true;
                    ClearErrorInfo(MaxLogSizeTag);
                    OnPropertyChanged(MaxLogSizeTag);
                }
                catch (Exception ex)
                {
                    SetErrorInfo(MaxLogSizeTag, new ErrorInfo(value, ex.Message));
                }
                finally
                {
                    OnPropertyChanged("CanSaveSettings");
                }
            }
        }

        /// <summary>
        /// Must parse as a positive integer; zero, negative or non-numeric text records an error
        /// and keeps the previous timeout.
        /// </summary>
        public string ChipDnaTimeout
        {
            get { return _chipDnaTimeout.ToString(CultureInfo.InvariantCulture); }
            set
            {
                try
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        throw new ArgumentException("A Timeout must be specified.");
                    }
                    var timeout = 0;
                    if (!int.TryParse(value, out timeout))
                    {
                        throw new ArgumentException("Invalid Timeout specified.");
                    }
                    if (timeout <= 0)
                    {
                        throw new ArgumentException("The Timeout must be a greater than 0");
                    }
                    _chipDnaTimeout = timeout;
                    ClearErrorInfo(ChipDnaTimeoutTag);
                    OnPropertyChanged(ChipDnaTimeoutTag);
                }
                catch (Exception ex)
                {
                    SetErrorInfo(ChipDnaTimeoutTag, new ErrorInfo(value, ex.Message));
                }
                finally
                {
                    OnPropertyChanged("CanSaveSettings");
                }
            }
        }


        public bool RefundsEnabled
        {
            get { return _refundsEnabled; }
            set
            {
                // Only a real change updates the field, sets RefundsEnabledChanged and raises
                // notification.
                if (_refundsEnabled != value)
                {
                    _refundsEnabled = value;
                    RefundsEnabledChanged = true;
                    OnPropertyChanged(RefundsEnabledTag);
                }
            }

        }

        public bool CanSaveEmailAddress
        {
            // Re-validates the stored text, which may hold a rejected address because the setter
            // stores before checking.
            get { return IsEmailAddressValid(EmailAddress);}
        }

        public bool CanSaveSettings
        {
            get
            {
                // True only when the base-class indexer gives null or empty text for all six keys;
                // five of them are the keys the setters pass to SetErrorInfo and ClearErrorInfo.
                if (string.IsNullOrEmpty(this[TerminalIdTag]) && string.IsNullOrEmpty(this[ServerAddressTag])
                    && string.IsNullOrEmpty(this["ServerPortString"]) && string.IsNullOrEmpty(this["ServerUrl"])
                    && string.IsNullOrEmpty(this[MaxLogSizeTag]) && string.IsNullOrEmpty(this[ChipDnaTimeoutTag]))
                {
                return true;
                }
                return false;
            }

        }

        /// <summary>
        /// These flags are set only to true by this class, in the setters or SaveSettings, and
        /// never cleared here, so they report whether a change happened at any time since
        /// construction.
        /// </summary>
        public bool ClientReloadRequired { get; private set; }
        public bool MaxLogSizeChanged { get; private set; }
        public bool RefundsEnabledChanged { get; private set; }

        /// <summary>
        /// Builds parallel lists of element names and new text, then applies them in order. A name
        /// may appear twice, and the later value wins because the later replacement is applied
        /// last. Returns false when writing fails.
        /// </summary>
        public bool SaveSettings()
        {
            // Parallel lists: entry i of elementname is written with text i of newvalueName.
            var elementname = new System.Collections.Generic.List<string>();
            var newvalueName = new System.Collections.Generic.List<string>();
            // With no loaded document every core setting is queued so the new file is complete.
            // This always queues at least eleven entries, so ChangeElement builds the document
            // before XmlDocument.Save runs below.
            if (XmlDocument == null)
            {
                elementname.Add(TerminalIdTag);
                newvalueName.Add(terminalIdDefault);
                elementname.Add(ServerAddressTag);
                newvalueName.Add(serverAddressDefault);
                elementname.Add(ServerPortTag);
                newvalueName.Add(serverPortDefault.ToString(CultureInfo.InvariantCulture));
                elementname.Add(MaxLogSizeTag);
                newvalueName.Add(maxLogSizeDefault.ToString(CultureInfo.InvariantCulture));
                elementname.Add(RefundsEnabledTag);
                newvalueName.Add(refundEnabledDefault.ToString());
                elementname.Add(DefaultAmountTag);
                newvalueName.Add(amountDefault.ToString(CultureInfo.InvariantCulture));
                elementname.Add(ChipDnaTimeoutTag);
                newvalueName.Add(_chipDnaTimeout.ToString(CultureInfo.InvariantCulture));

                elementname.Add(MerchantStreetAddressTag);
                newvalueName.Add(_merchantStreetAddress);
                elementname.Add(MerchantCityStateZipTag);
                newvalueName.Add(_merchantCityStateZip);
                elementname.Add(MerchantPhoneNumberTag);
                newvalueName.Add(_merchantPhoneNumber);
                elementname.Add(MerchandiseDescriptionTag);
                newvalueName.Add(_merchandiseDescription);

                // Receipt location and email are queued only when non-empty; the receipt entry
                // carries the baseline text, and a differing current text is queued again below
                // and wins.
                if (!string.IsNullOrEmpty(ReceiptLocation))
                {
                    elementname.Add(ReceiptLocationTag);
                    newvalueName.Add(receiptLocationDefault);
                }
                if (!string.IsNullOrEmpty(emailAddress))
                {
                    elementname.Add(IntergatorEmailAddressTag);
                    newvalueName.Add(EmailAddress);

                }
            }


            #region Compare UI value to xml vaule

            // Each comparison below queues a changed setting and moves its baseline to the current
            // value; text uses a case-sensitive invariant-culture comparison. E.g. with no file
            // and TerminalId set to "T1", the branch above queued TerminalId with empty text and
            // this one queues "T1", which ChangeElement applies last.
            if (String.Compare(terminalIdDefault, TerminalId, CultureInfo.InvariantCulture, CompareOptions.None) != 0)
            {
                // A changed terminal ID, server address or port sets ClientReloadRequired.
                ClientReloadRequired = true;
                terminalIdDefault = TerminalId;
                elementname.Add(TerminalIdTag);
                newvalueName.Add(terminalIdDefault);
            }

            if (String.Compare(serverAddressDefault, ServerAddress, CultureInfo.InvariantCulture, CompareOptions.None) != 0)
            {
                ClientReloadRequired = true;
                serverAddressDefault = ServerAddress;
                elementname.Add(ServerAddressTag);
                newvalueName.Add(serverAddressDefault);
            }

            if (serverPortDefault != _serverPort)
            {
                ClientReloadRequired = true;
                serverPortDefault = _serverPort;
                elementname.Add(ServerPortTag);
                newvalueName.Add(serverPortDefault.ToString(CultureInfo.InvariantCulture));
            }

            // A changed log size also sets MaxLogSizeChanged, as the setter does.
            if (maxLogSizeDefault != _maxLogSize)
            {
                MaxLogSizeChanged = true;
                maxLogSizeDefault = _maxLogSize;
                elementname.Add(MaxLogSizeTag);
                newvalueName.Add(maxLogSizeDefault.ToString(CultureInfo.InvariantCulture));
            }

            if (refundEnabledDefault != _refundsEnabled)
            {
                RefundsEnabledChanged = true;
                refundEnabledDefault = _refundsEnabled;
                elementname.Add(RefundsEnabledTag);
                newvalueName.Add(refundEnabledDefault.ToString());
            }

            // CompareTo tests exact equality, so any difference in the double queues
            // DefaultAmount, written in invariant-culture form to match how LoadFile parses it.
            if (amountDefault.CompareTo(_defaultAmount) != 0)
            {
                amountDefault = _defaultAmount;
                elementname.Add(DefaultAmountTag);
                newvalueName.Add(amountDefault.ToString(CultureInfo.InvariantCulture));
            }

            if (chipDnaTimeoutDefault != _chipDnaTimeout)
            {
                chipDnaTimeoutDefault = _chipDnaTimeout;
                elementname.Add(ChipDnaTimeoutTag);
                newvalueName.Add(_chipDnaTimeout.ToString(CultureInfo.InvariantCulture));
            }

            if (receiptLocationDefault != _receiptLocation)
            {
                receiptLocationDefault = _receiptLocation;
                elementname.Add(ReceiptLocationTag);
                newvalueName.Add(receiptLocationDefault);
            }

            if (merchantStreetAddressDefault != _merchantStreetAddress)
            {
                merchantStreetAddressDefault = _merchantStreetAddress;
                elementname.Add(MerchantStreetAddressTag);
                newvalueName.Add(_merchantStreetAddress);
            }

            if (merchantCityStateZipDefault != _merchantCityStateZip)
            {
                merchantCityStateZipDefault = _merchantCityStateZip;
                elementname.Add(MerchantCityStateZipTag);
                newvalueName.Add(_merchantCityStateZip);
            }

            if (merchantPhoneNumberDefault != _merchantPhoneNumber)
            {
                merchantPhoneNumberDefault = _merchantPhoneNumber;
                elementname.Add(MerchantPhoneNumberTag);
                newvalueName.Add(_merchantPhoneNumber);
            }

            if (merchandiseDescriptionDefault != _merchandiseDescription)
            {
                merchandiseDescriptionDefault = _merchandiseDescription;
                elementname.Add(MerchandiseDescriptionTag);
                newvalueName.Add(_merchandiseDescription);
            }

            // The email element is written only for the constant terminal ID with non-empty text;
            // otherwise an EmailAddress child of the root is removed from the document in memory,
            // and the save below carries the removal to the file.
            if (!string.IsNullOrEmpty(EmailAddress) && _terminalId.Equals(ChipDnaLiteTerminalId))
            {
                elementname.Add(IntergatorEmailAddressTag);
                newvalueName.Add(EmailAddress);
            }
            else
            {
                if (RootNode != null)
                {
                    var email = RootNode.SelectSingleNode(IntergatorEmailAddressTag);
                    if (email != null)
                    {
                        RootNode.RemoveChild(email);
                    }
                }
            }
            #endregion

            // Any exception from ChangeElement or XmlDocument.Save, such as an I/O error, returns
            // false; the baselines updated above keep their new values either way.
            try
            {
                ChangeElement(elementname, newvalueName);
                XmlDocument.Save(FileName);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Applies the queued pairs in list order. If no document exists, the first pair creates
        /// one with an XML declaration and an empty ChipDnaClient root; empty lists change nothing
        /// and create no document.
        /// </summary>
        protected void ChangeElement(System.Collections.Generic.List<string> elementName,
                                               System.Collections.Generic.List<string> newValuename)
        {

            for (var i = 0; i < elementName.Count; i++)
            {
                if (XmlDocument == null)
                {
                    XmlDocument = new XmlDocument();

                    var dec = XmlDocument.CreateXmlDeclaration("1.0", "utf-8", null);

                    RootNode = XmlDocument.CreateElement(RootTag); // root element
                    XmlDocument.AppendChild(dec);
                    XmlDocument.AppendChild(RootNode);
                }

                XmlElement extraTag = XmlDocument.CreateElement(elementName[i]);
                extraTag.InnerText = newValuename[i];
                // Looks up the first element of that name anywhere under the root; the XmlNodeList
                // indexer returns null when there is none, and then the new element is appended.
                var copynode = RootNode.GetElementsByTagName(elementName[i])[0];

                if (copynode == null)
                {
                    RootNode.AppendChild(extraTag);
                }
                else
                {
                    extraTag.InnerText = newValuename[i];
                    // Otherwise the existing element is swapped for the new one, so a name queued
                    // twice ends with the later text.
                    RootNode.ReplaceChild(extraTag, copynode);
                }
            }

        }


        /// <summary>
        /// Returns the text of the first element with the given name anywhere below rootnode, empty
        /// text when there is none, and null if the lookup throws, such as for a null rootnode.
        /// </summary>
        private static string GetElementByProperties(XmlElement rootnode, string propertyName)
        {
            try
            {
                return rootnode.GetElementsByTagName(propertyName).Count > 0
                    ? rootnode.GetElementsByTagName(propertyName)[0].InnerText
                    : "";
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static bool IsEmailAddressValid(string emailAddress)
        {
            if (string.IsNullOrEmpty(emailAddress))
            {
                return false;
            }

            return Regex.IsMatch(emailAddress,
                @"\A(?:[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\Z",
                RegexOptions.IgnoreCase);
        }

        #endregion
    }
}
