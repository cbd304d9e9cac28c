// Stand-in for a serial device on Linux: opens a pseudo-terminal, links its port end under a serial port name
// (e.g. /dev/ttyUSB7, a name Mono's SerialPort.GetPortNames lists; needs root) and plays the device at the other
// end. With Loopback set it sends every byte straight back, as the box switch's loop wire does while the door
// is closed; Send writes bytes as a device would (a scanner sends a code and CR). Opening the port under Mono
// needs ptyshim.so preloaded (see ptyshim.c).
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace SerialDevice
{
    public class PtySerialDevice : IDisposable
    {
        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int symlink(string target, string link);

        private const int O_RDWR = 2, O_NOCTTY = 0x100;
        private readonly int _master;
        private readonly int _slave;
        private volatile bool _disposed;

        public string PortName { get; }
        public bool Loopback { get; set; }

        public PtySerialDevice(string portName)
        {
            _master = posix_openpt(O_RDWR | O_NOCTTY);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
            {
                throw new IOException("Could not open a pseudo-terminal, errno " + Marshal.GetLastWin32Error());
            }
            var slavePath = Marshal.PtrToStringAnsi(ptsname(_master));
            // Held open so the terminal stays raw (no echo, no line editing) and reads never see a hung-up line.
            _slave = open(slavePath, O_RDWR | O_NOCTTY);
            var termios = new byte[256];
            tcgetattr(_slave, termios);
            cfmakeraw(termios);
            tcsetattr(_slave, 0, termios);
            PortName = portName;
            File.Delete(portName);
            if (symlink(slavePath, portName) != 0)
            {
                throw new IOException($"Could not link {portName} to {slavePath}, errno {Marshal.GetLastWin32Error()}");
            }
            new Thread(Run) { IsBackground = true, Name = "PtySerialDevice " + portName }.Start();
        }

        public void Send(byte[] bytes)
        {
            write(_master, bytes, (IntPtr)bytes.Length);
        }

        private void Run()
        {
            var buffer = new byte[256];
            while (!_disposed)
            {
                var count = (int)read(_master, buffer, (IntPtr)buffer.Length);
                if (count <= 0) return;
                if (Loopback)
                {
                    var echo = new byte[count];
                    Array.Copy(buffer, echo, count);
                    Send(echo);
                }
            }
        }

        public void Dispose()
        {
            _disposed = true;
            File.Delete(PortName);
            close(_slave);
            close(_master);
        }
    }
}
