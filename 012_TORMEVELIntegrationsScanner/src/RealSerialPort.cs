/*
 * Adapts the framework SerialPort to the ISerialPort interface so that scanner classes depend only
 * on the interface. Each interface member forwards straight to the inherited SerialPort member of
 * the same name. DiscardBuffers clears the receive and transmit buffers in one call.
 */
using System.IO.Ports;
using TORMEVEL.Integrations.Scanner.Interfaces;

namespace TORMEVEL.Integrations.Scanner
{
    public class RealSerialPort : SerialPort, ISerialPort
    {
        public RealSerialPort(string portName,
                              int baudRate,
                              Parity parity,
                              int dataBits,
                              StopBits stopBits)
            : base(portName, baudRate, parity, dataBits, stopBits) { }

        public void DiscardBuffers()
        {
            DiscardInBuffer();
            DiscardOutBuffer();
        }

        /// <summary>
        /// Subscriptions made through the interface go onto the inherited DataReceived event, so
        /// they fire on the same port events as direct subscriptions.
        /// </summary>
        event SerialDataReceivedEventHandler ISerialPort.DataReceived
        {
            add
            {
                this.DataReceived += value;
            }
            remove
            {
                this.DataReceived -= value;
            }
        }

        bool ISerialPort.IsOpen => this.IsOpen;

        string ISerialPort.PortName => this.PortName;

        int ISerialPort.BytesToRead => this.BytesToRead;

        /// <summary>
        /// Setting BaudRate through the interface changes the speed of the inherited port directly.
        /// </summary>
        int ISerialPort.BaudRate
        {
            get
            {
                return this.BaudRate;
            }
            set
            {
                this.BaudRate = value;
            }
        }

        void ISerialPort.Write(byte[] value, int offset, int length)
        {
            this.Write(value, offset, length);
        }

        void ISerialPort.Open()
        {
            this.Open();
        }

        int ISerialPort.Read(byte[] value, int offset, int bytesToRead)
        {
            return this.Read(value, offset, bytesToRead);
        }

        int ISerialPort.ReadByte()
        {
            return this.ReadByte();
        }

        void ISerialPort.Close()
        {
            this.Close();
        }
    }
}
