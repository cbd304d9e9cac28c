/*
 * Snapshot of a terminal's health that PaymentTerminal keeps updated, marked as a data contract so
 * that it and its connection state enum can be serialized.
 */
using System;
using System.Runtime.Serialization;
using TORMEVEL.Integrations.WestPay.Protocols.Results;

namespace TORMEVEL.Integrations.WestPay.Protocols
{
    [DataContract(Name = "TerminalStatus")]
    public class TerminalStatus
    {
        /// <summary>
        /// Starts as not offline and not fatal, with server connection UNKNOWN and no card
        /// inserted; Vendor stays null until someone sets it.
        /// </summary>
        public TerminalStatus()
        {
            Offline = false;
            ServerConnection = TerminalStatus.ConnectionStatus.UNKNOWN;
            FatalError = false;
            LastUpdated = DateTime.Now.ToLocalTime();
        }

        [DataMember]
        public bool Offline { get; set; }

        [DataMember]
        public ConnectionStatus ServerConnection { get; set; }

        [DataMember]
        public bool CardInserted { get; set; }

        [DataMember]
        public bool FatalError { get; set; }

        [DataMember]
        public string Vendor { get; set; }

        [DataMember]
        public DateTime LastUpdated { get; set; }

        [DataContract(Name = "ConnectionStatus")]
        public enum ConnectionStatus
        {
            [EnumMember] UNKNOWN,
            [EnumMember] ONLINE,
            [EnumMember] OFFLINE,
        }

        /// <summary>
        /// Leaves out CardInserted and Vendor.
        /// </summary>
        public override string ToString()
        {
            return $"{GetType().Name} :: Offline: {Offline} FatalError: {FatalError} ServerConnection: {ServerConnection} LastUpdated: {LastUpdated} ";
        }
    }
}
