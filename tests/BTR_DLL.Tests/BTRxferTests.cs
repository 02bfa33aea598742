using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using BtrStandIn;
using Xunit;

// BTRxfer is all static, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BTR_DLL.Tests
{
    /// <summary>
    /// Drives BTRxfer as a caller does, over COM1 to a fresh BTR stand-in in the working directory.
    /// </summary>
    public class BTRxferTests : IDisposable
    {
        private const string LogPath = @"C:\Temp\BTR_Log.log";
        private const string OldLogPath = @"C:\Temp\BTR_Log_1.log";
        private readonly BtrDevice _Device = new BtrDevice();

        static BTRxferTests()
        {
            // The tests block while they wait, and BTRxfer's receive handler runs on the thread
            // pool, which the test host keeps busy: give the pool room for the handler.
            ThreadPool.SetMinThreads(16, 16);
        }

        public BTRxferTests()
        {
            _Device.Start();
            BTRxfer.ReturnedStrings.Clear();
        }

        public void Dispose()
        {
            // A line left pending would join the next test's first line, so it is ended here.
            if (Pending() != null)
            {
                IntPtr lineEnd = Marshal.StringToHGlobalUni("");
                BTRxfer.SendStringPtr(lineEnd);
                Marshal.FreeHGlobal(lineEnd);
                WaitFor(() => Pending() == null);
            }
            BTRxfer.CloseSP();
            BTRxfer.CloseSPExec();
            _Device.Stop();
        }

        [Fact]
        public void TextPortOpensAndClosesTwiceOnOneLine()
        {
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(0, BTRxfer.OpenBTRCom());
                Assert.Equal(0, BTRxfer.CloseSP());
            }

            File.Delete("COM1");
            File.Delete(LogPath);
            Assert.Equal(1, BTRxfer.OpenBTRCom());
            Assert.Contains("ERROR = ", File.ReadAllText(LogPath));
        }

        [Fact]
        public void SendProgFileSendsTheNocFileLineByLine()
        {
            string program = WriteProgram();
            Assert.Equal(0, BTRxfer.OpenBTRCom());
            Assert.Equal(0, WithPath(program, BTRxfer.SendProgFile));
            WaitFor(() => BTRxfer.ReturnedStrings.Count == 3);
            Assert.Equal(new[] { "N10G0X1\n", "N20G1Y2\r\n", "N30M30\n" }, BTRxfer.ReturnedStrings);
            Assert.Equal(3, BTRxfer.GetLineNum());

            // Lines echoed while the port is closed come in one read with the next echo, and still
            // count one each.
            Assert.Equal(0, WithPath(program, BTRxfer.SendProgFile));
            BTRxfer.CloseSP();
            Thread.Sleep(500);
            Assert.Equal(0, BTRxfer.OpenBTRCom());
            IntPtr command = Marshal.StringToHGlobalUni("G0");
            Assert.Equal(0, BTRxfer.SendStringPtr(command));
            Marshal.FreeHGlobal(command);
            WaitFor(() => BTRxfer.ReturnedStrings.Count == 7);
            Assert.Equal(4, BTRxfer.GetLineNum());

            Assert.Equal(3, WithPath(Path.GetFullPath("missing.pun"), BTRxfer.SendProgFile));
            BTRxfer.CloseSP();
            Assert.Equal(2, WithPath(program, BTRxfer.SendProgFile));
        }

        [Fact]
        public void SendProgramSegmentResumesAfterALine()
        {
            string program = WriteProgram();
            Assert.Equal(0, BTRxfer.OpenBTRCom());
            Assert.Equal(0, WithPath(program, pointer => BTRxfer.SendProgramSegment(pointer, 1)));
            WaitFor(() => Pending() == "N30M30");
            Assert.Equal(new[] { "N20G1Y2\n" }, BTRxfer.ReturnedStrings);
            Assert.Equal(2, BTRxfer.GetLineNum());

            Assert.Equal(1, WithPath(program, pointer => BTRxfer.SendProgramSegment(pointer, 4)));
        }

        [Fact]
        public void ExecLoadIsCountedOnTheTextPort()
        {
            File.WriteAllText("exec.bin", new string('E', 100));
            Assert.Equal(0, BTRxfer.OpenBTRComExec());
            Assert.Equal(0, BTRxfer.SendEXEC("exec.bin"));
            Assert.Equal(0, BTRxfer.CloseSPExec());
            Assert.Equal(0, BTRxfer.OpenBTRCom());
            WaitFor(() => BTRxfer.GetExecPerc() == 100);

            Assert.Equal(2, BTRxfer.SendEXEC("missing.bin"));
            // An upload that fails on the closed exec port leaves the text port's echo followed.
            Assert.Equal(1, BTRxfer.SendEXEC("exec.bin"));
            Assert.Equal(0, BTRxfer.SendString("X"));
            WaitFor(() => BTRxfer.ReturnedStrings.Count == 1);

            // An empty exec has nothing to load, so what comes back next is lines again.
            File.WriteAllText("exec.bin", "");
            Assert.Equal(0, BTRxfer.SendEXEC("exec.bin"));
            Assert.Equal(0, BTRxfer.SendString("X"));
            WaitFor(() => BTRxfer.ReturnedStrings.Count == 2);
        }

        [Fact]
        public void CommandLinesComeBackWithOneLineEnd()
        {
            Assert.Equal(0, BTRxfer.OpenBTRCom());
            IntPtr command = Marshal.StringToHGlobalUni("G0\r\n");
            Assert.Equal(0, BTRxfer.SendStringPtr(command));
            Marshal.FreeHGlobal(command);
            WaitFor(() => BTRxfer.ReturnedStrings.Count == 1);
            Assert.Equal(0, BTRxfer.SendString("X"));
            WaitFor(() => Pending() == "  ");
            Assert.Equal(new[] { "G0\n", "X\n" }, BTRxfer.ReturnedStrings);

            Assert.Equal(1, BTRxfer.SendString(null));
        }

        [Fact]
        public void LogAppendsTimestampedEntriesAndRotatesPast500000Bytes()
        {
            File.Delete(OldLogPath);
            File.WriteAllText(LogPath, new string('x', 500000));
            BTRxfer.SendString(null);
            Assert.False(File.Exists(LogPath));
            Assert.True(new FileInfo(OldLogPath).Length > 500000);

            BTRxfer.SendString(null);
            Assert.Matches(@"^\d\d-\d\d-\d{4}_\d\d-\d\d-\d\d : ERROR = SendString\(\) Param is null\.\n\n$", File.ReadAllText(LogPath));

            // The receive handler logs on its own thread while a call logs: a rotation must not fail.
            for (int i = 0; i < 20; i++)
            {
                File.WriteAllText(LogPath, new string('x', 500000));
                Parallel.For(0, 4, _ => BTRxfer.SendString(null));
            }
        }

        /// <summary>
        /// Writes x.noc, with a blank line and spaces, and returns the x.pun path that stands for it.
        /// </summary>
        private static string WriteProgram()
        {
            File.WriteAllText("x.noc", "N10 G0 X1\n\n N20 G1  Y2\r\nN30 M30\n");
            return Path.GetFullPath("x.pun");
        }

        private static int WithPath(string path, Func<IntPtr, int> send)
        {
            IntPtr pointer = Marshal.StringToHGlobalAuto(path);
            try { return send(pointer); }
            finally { Marshal.FreeHGlobal(pointer); }
        }

        private static string Pending()
        {
            IntPtr text = BTRxfer.GetStringPtr();
            try { return Marshal.PtrToStringAuto(text); }
            finally { Marshal.FreeHGlobal(text); }
        }

        private static void WaitFor(Func<bool> condition)
        {
            for (int waited = 0; waited < 5000 && !condition(); waited += 10)
                Thread.Sleep(10);
            Assert.True(condition());
        }
    }
}
