// Stands in for the BTR device, the far end of COM1: a pseudo-terminal whose terminal side is
// linked as COM1 in the working directory, echoing back each line that the library sends, as the
// BTR echoes each block while the control reads it. It is not the device, only what lets the
// library's own code run through System.IO.Ports.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace BtrStandIn
{
    public class BtrDevice
    {
        private const uint B9600 = 13;
        private const uint B38400 = 15;
        private const int F_SETFL = 4;
        private const int O_NONBLOCK = 0x800;
        private const int TCSANOW = 0;

        [DllImport("libc.so.6")] private static extern int openpty(out int master, out int terminal, IntPtr name, IntPtr termp, IntPtr winp);
        [DllImport("libc.so.6")] private static extern IntPtr ttyname(int fd);
        [DllImport("libc.so.6")] private static extern int fcntl(int fd, int cmd, int arg);
        [DllImport("libc.so.6")] private static extern nint read(int fd, byte[] buffer, nint count);
        [DllImport("libc.so.6")] private static extern nint write(int fd, byte[] buffer, nint count);
        [DllImport("libc.so.6")] private static extern int close(int fd);
        // termios is handled as an opaque buffer, so no struct layout is written here.
        [DllImport("libc.so.6")] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc.so.6")] private static extern uint cfgetospeed(byte[] termios);
        [DllImport("libc.so.6")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc.so.6")] private static extern int cfsetspeed(byte[] termios, uint speed);
        [DllImport("libc.so.6")] private static extern int tcsetattr(int fd, int action, byte[] termios);

        private int _Master;
        private int _Terminal;
        private Thread _Thread;
        private volatile bool _Running;

        /// <summary>
        /// Opens the pseudo-terminal, links COM1 to its terminal side and starts echoing; returns
        /// the terminal side's path.
        /// </summary>
        public string Start()
        {
            if (openpty(out _Master, out _Terminal, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
                throw new IOException("openpty failed");
            fcntl(_Master, F_SETFL, O_NONBLOCK);
            // A serial line, not a terminal: no echo or line editing before the library opens it.
            byte[] termios = new byte[64];
            tcgetattr(_Terminal, termios);
            cfmakeraw(termios);
            tcsetattr(_Terminal, TCSANOW, termios);
            string terminalPath = Marshal.PtrToStringAnsi(ttyname(_Terminal));
            File.Delete("COM1"); //a stale link of an earlier run
            File.CreateSymbolicLink("COM1", terminalPath);
            _Running = true;
            _Thread = new Thread(Run);
            _Thread.IsBackground = true;
            _Thread.Start();
            return terminalPath;
        }

        public void Stop()
        {
            _Running = false;
            _Thread.Join();
            close(_Master);
            close(_Terminal);
            File.Delete("COM1");
        }

        private void Run()
        {
            byte[] termios = new byte[64];
            byte[] buffer = new byte[4096];
            List<byte> pending = new List<byte>();
            long lastInput = 0;
            long lastLine = 0;
            while (_Running)
            {
                // Every open sets 9600, and a pty refuses a 7E2 open that changes nothing else, so
                // the speed goes back to 38400 for the next open.
                if (tcgetattr(_Terminal, termios) == 0 && cfgetospeed(termios) == B9600)
                {
                    cfsetspeed(termios, B38400);
                    tcsetattr(_Terminal, TCSANOW, termios);
                }
                long now = Environment.TickCount64;
                int count = (int)read(_Master, buffer, buffer.Length);
                if (count > 0)
                {
                    pending.AddRange(new ArraySegment<byte>(buffer, 0, count));
                    lastInput = now;
                }
                // As the control reads what was loaded: once the input has been quiet for ~50 ms,
                // one line at a time, up to and including its LF, ~40 ms apart, then what is left
                // without a LF.
                if (pending.Count > 0 && now - lastInput >= 50 && now - lastLine >= 40)
                {
                    int lineEnd = pending.IndexOf((byte)'\n');
                    byte[] line = pending.GetRange(0, lineEnd >= 0 ? lineEnd + 1 : pending.Count).ToArray();
                    int written = (int)write(_Master, line, line.Length);
                    if (written > 0)
                    {
                        pending.RemoveRange(0, written);
                        lastLine = now;
                        Console.WriteLine("echo: " + Encoding.ASCII.GetString(line, 0, written).TrimEnd('\r', '\n'));
                    }
                }
                Thread.Sleep(1);
            }
        }

        public static void Main()
        {
            BtrDevice device = new BtrDevice();
            Console.WriteLine("COM1 -> " + device.Start());
            // Runs until the process is ended, then removes the COM1 link.
            ManualResetEvent ended = new ManualResetEvent(false);
            Action<PosixSignalContext> end = context => { context.Cancel = true; ended.Set(); };
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, end))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, end))
                ended.WaitOne();
            device.Stop();
        }
    }
}
