/*
 * Serial port contract with the System.IO.Ports members scanner code uses, so that code can open,
 * read, write, close and discard buffers without a concrete SerialPort.
 */
using System.IO.Ports;

namespace TORMEVEL.Integrations.Scanner.Interfaces
{
    public interface ISerialPort
    {
        event SerialDataReceivedEventHandler DataReceived;
        bool IsOpen { get; }
        string PortName { get; }
        int BytesToRead { get; }
        int BaudRate { get; set; }

        void Write(byte[] value, int offset, int length);
        void Open();
        int Read(byte[] value, int offset, int bytesToRead);
        void DiscardBuffers();
        int ReadByte();
        void Close();
    }
}
