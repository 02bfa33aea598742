// Drives BTR_DLL as a caller does: BtrExample <program.pun> [<exec file>]
using System;
using System.Runtime.InteropServices;
using System.Threading;
using BTR_DLL;

namespace BtrExample
{
    public class Program
    {
        public static int Main(string[] args)
        {
            bool withExec = args.Length > 1;
            // The exec upload uses its own port, which is opened, sent to and closed before the
            // text port opens. The || chain stops at the first call that returns nonzero.
            if (withExec && (Failed("OpenBTRComExec", BTRxfer.OpenBTRComExec())
                || Failed("SendEXEC", BTRxfer.SendEXEC(args[1]))
                || Failed("CloseSPExec", BTRxfer.CloseSPExec())))
                return 1;
            if (Failed("OpenBTRCom", BTRxfer.OpenBTRCom()))
                return 1;
            // The exec's load is counted from what the BTR echoes on the text port.
            int percent = -1;
            // Polls every 50 ms and prints only when the percentage changes, until it reaches 100.
            // Without a second argument the loop is skipped.
            while (withExec && percent < 100)
            {
                if (BTRxfer.GetExecPerc() != percent)
                {
                    percent = BTRxfer.GetExecPerc();
                    Console.WriteLine("Exec loaded: " + percent + "%");
                }
                Thread.Sleep(50);
            }

            // Holds the time of the last echoed line. The handler refreshes it, and the wait after
            // sending ends once 1000 ms pass without one.
            long lastLineTime = Environment.TickCount64;
            BTRxfer.ReturnedStrings.CollectionChanged += (sender, e) =>
            {
                lastLineTime = Environment.TickCount64;
                foreach (string line in e.NewItems)
                    Console.Write(BTRxfer.GetLineNum() + ": " + line);
            };
            // A native caller hands the path over as a string pointer.
            IntPtr programPath = Marshal.StringToHGlobalAuto(args[0]);
            int sent = BTRxfer.SendProgFile(programPath);
            // The path is freed whether or not the send succeeded, before its result is checked.
            Marshal.FreeHGlobal(programPath);
            if (Failed("SendProgFile", sent))
                return 1;
            // If the last line came at tick 5000, this sleeps in 100 ms steps until tick 6000 or
            // later.
            while (Environment.TickCount64 - lastLineTime < 1000)
                Thread.Sleep(100);
            Console.WriteLine("Line number: " + BTRxfer.GetLineNum());
            return Failed("CloseSP", BTRxfer.CloseSP()) ? 1 : 0;
        }

        /// <summary>
        /// Treats zero as success. Any other code is printed with the call's name and reported as a
        /// failure.
        /// </summary>
        private static bool Failed(string call, int code)
        {
            if (code != 0)
                Console.WriteLine(call + " returned " + code + "; the log C:\\Temp\\BTR_Log.log in the working directory says why.");
            return code != 0;
        }
    }
}
