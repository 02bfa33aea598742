/*
 * Drives a serial link on COM1 in two setups: a 7-bit, even-parity port with a receive handler for
 * program text, and an 8-bit, no-parity port for exec uploads. Files and strings go out in 8-byte
 * writes, and the text that comes back is assembled into lines. All state is static and shared
 * between the public calls and DataReceivedHandler, which runs on a serial-port event thread.
 * _ProgSend silences the handler, and _ExecSent switches it from line parsing to counting echoed
 * characters. Public calls return 0 on success, 1 on a caught exception and 2 or 3 for specific
 * checks, and every outcome is logged.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.IO.Ports;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Text.RegularExpressions;

namespace BTR_DLL
{
    public class BTRxfer
    {
        /// <summary>
        /// Set after a non-empty exec upload; while true, the handler counts received characters
        /// toward _ExecSize instead of parsing lines, and it clears the flag once that count is
        /// reached.
        /// </summary>
        private static bool _ExecSent = false;
        /// <summary>
        /// True only while SendEXEC's write loop runs; the handler returns at once without reading.
        /// </summary>
        private static bool _ProgSend = false;
        /// <summary>
        /// Partial line carried across received chunks; null means nothing is pending, and
        /// appending to null yields just the appended text.
        /// </summary>
        private static string _LastLine = null;
        /// <summary>
        /// Total exec length in bytes, taken from the file length, so the file must fit in an int.
        /// </summary>
        private static int _ExecSize = 0;
        /// <summary>
        /// Counts written bytes during the upload, then is reset to 0 and reused to count echoed
        /// characters.
        /// </summary>
        private static int _ExecCurrent = 0;
        private static string _Error = "";
        /// <summary>
        /// Progress value polled through GetExecPerc.
        /// </summary>
        private static int _ExecPercent = 0;
        /// <summary>
        /// Count of non-blank lines received; it is set to 0 by SendProgFile and to lineNum by
        /// SendProgramSegment, then incremented by the handler.
        /// </summary>
        private static int _CurrentLine = 0;

        /// <summary>
        /// Each completed non-blank line is added with its spaces removed and its CR/LF kept; it is
        /// changed on the serial event thread, so CollectionChanged subscribers run there.
        /// </summary>
        public static ObservableCollection<string> ReturnedStrings = new ObservableCollection<string>();
        
        private static SerialPort _SerialPort;
        private static SerialPort _SerialPort_Exec;

        public static int OpenBTRCom()
        {
            try
            {
                // A new port object is built on each call, so this can run again after CloseSP has
                // disposed the old one.
                _SerialPort = new SerialPort();
                _SerialPort.BaudRate = 9600;
                _SerialPort.Parity = Parity.Even;
                _SerialPort.StopBits = StopBits.Two;
                _SerialPort.DataBits = 7;
                _SerialPort.ReadTimeout = 2000;
                _SerialPort.WriteTimeout = 2000;
                _SerialPort.PortName = "COM1";
                // Subscribed before Open so that data arriving right after opening reaches the
                // handler.
                _SerialPort.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);
                _SerialPort.Open();
            }
            catch (System.Exception e)
            {
                _Error = e.Message;
                LogBTR("ERROR = " + _Error);
                return 1;
            }
            LogBTR("!!! Com Port opened successfully.");
            return 0;
        }

        public static int OpenBTRComExec()
        {
            try
            {
                // No DataReceived subscription here, so echo counting and line parsing happen only
                // for data on _SerialPort.
                _SerialPort_Exec = new SerialPort();
                _SerialPort_Exec.BaudRate = 9600;
                _SerialPort_Exec.Parity = Parity.None;
                _SerialPort_Exec.StopBits = StopBits.Two;
                _SerialPort_Exec.DataBits = 8;
                _SerialPort_Exec.ReadTimeout = 2000;
                _SerialPort_Exec.WriteTimeout = 2000;
                _SerialPort_Exec.PortName = "COM1";
                _SerialPort_Exec.Open();
            }
            catch (System.Exception e)
            {
                _Error = e.Message;
                LogBTR("ERROR = " + _Error);
                return 1;
            }
            LogBTR("!!! Exec Com Port opened successfully.");
            return 0;
        }

        public static int SendProgFile(IntPtr filePathPtr)
        {
            try
            {
                // If OpenBTRCom never ran, _SerialPort is null; the resulting
                // NullReferenceException is caught below and the method returns 1.
                if (!_SerialPort.IsOpen)
                {
                    LogBTR("ERROR = Serial Port not open");
                    return 2;
                }
                LogBTR("Write to BTR: " + Marshal.PtrToStringAuto(filePathPtr));
                string _filePath = Marshal.PtrToStringAuto(filePathPtr);
                // Replace acts on every ".pun" in the path, not only on the extension.
                _filePath = _filePath.Replace(".pun", ".noc"); //send the file without line number
                if (!File.Exists(_filePath))
                {
                    LogBTR("ERROR = File not found: " + _filePath);
                    return 3;
                }
                using (FileStream fs = new FileStream(_filePath, FileMode.Open, FileAccess.Read))
                using (BinaryReader br = new BinaryReader(fs))
                {
                    // ReadBytes returns fewer than 8 bytes at the end and an empty array past it,
                    // which ends the loop; an empty file sends nothing and still returns 0.
                    byte[] bytes = br.ReadBytes(8);
                    while (bytes.Length != 0)
                    {
                        _SerialPort.Write(bytes, 0, bytes.Length);
                        bytes = br.ReadBytes(8);
                    }
                }
                _CurrentLine = 0; //starting from the beginning
            }
            catch (System.Exception e)
            {
                _Error = e.Message;
                LogBTR("ERROR = " + _Error);
                return 1;
            }
            LogBTR("!!! File sent successfully");
            return 0;
        }

        public static int SendProgramSegment(IntPtr filePathPtr, int lineNum)
        {
            try
            {
                if (!_SerialPort.IsOpen)
                {
                    LogBTR("ERROR = Serial Port not open");
                    return 2;
                }
                LogBTR("Write to BTR: " + Marshal.PtrToStringAuto(filePathPtr));
                string _filePath = Marshal.PtrToStringAuto(filePathPtr);
                _filePath = _filePath.Replace(".pun", ".noc");
                if (!File.Exists(_filePath))
                {
                    LogBTR("ERROR = File not found: " + _filePath);
                    return 3;
                }

                //read all the lines, remove empty line
                List<string> tempList = new List<string>(File.ReadAllLines(_filePath));
                // Strips every space, then drops lines that became empty; i-- re-examines the
                // index that the next line shifted into. Example: "A 1", "  ", "B" becomes "A1",
                // "B".
                for (int i = 0; i < tempList.Count; i++)
                {
                    tempList[i] = tempList[i].Replace(" ",""); //remove spaces
                    if (tempList[i] == "")
                    {
                        tempList.RemoveAt(i);
                        i--;
                    }
                }
                // lineNum indexes the cleaned list; a value larger than the count or below zero
                // throws and returns 1, and a value equal to the count sends nothing.
                tempList.RemoveRange(0, lineNum); //start at the specified line

                // Lines are joined with "\n" and no newline follows the last one; Encoding.ASCII
                // turns non-ASCII characters into '?'.
                using (MemoryStream ms = new MemoryStream(Encoding.ASCII.GetBytes(string.Join("\n", tempList.ToArray()))))
                using (BinaryReader br = new BinaryReader(ms))
                {
                    byte[] bytes = br.ReadBytes(8);
                    while (bytes.Length != 0)
                    {
                        _SerialPort.Write(bytes, 0, bytes.Length);
                        bytes = br.ReadBytes(8);
                    }
                }
                _CurrentLine = lineNum; //contains the same count, so we can call this method again with this as the argument.
            }
            catch (System.Exception e)
            {
                _Error = e.Message;
                LogBTR("ERROR = " + _Error);
                return 1;
            }
            LogBTR("!!! File segment sent successfully");
            return 0;
        }

        /// <summary>
        /// Writes through _SerialPort_Exec without an IsOpen check, so OpenBTRComExec must have
        /// run; a null port ends in return 1.
        /// </summary>
        public static int SendEXEC(string filePath)
        {
            try
            {
                LogBTR("Write to BTR: " + filePath);
                if (!File.Exists(filePath))
                {
                    LogBTR("ERROR = File not found: " + filePath);
                    return 2;
                }
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                using (BinaryReader br = new BinaryReader(fs))
                {
                    _ProgSend = true;
                    byte[] bytes = br.ReadBytes(8);
                    _ExecSize = (int)fs.Length; //overall file size
                    _ExecCurrent = 0;
                    while (bytes.Length != 0)
                    {
                        _SerialPort_Exec.Write(bytes, 0, bytes.Length);
                        bytes = br.ReadBytes(8);
                        // The count advances by 8 even for a short final chunk. Example: a 20-byte
                        // file gives 8, 16, 24 and percents 40, 80, 120, before the reset below.
                        _ExecCurrent = _ExecCurrent + 8;
                        _ExecPercent = (_ExecCurrent * 100) / _ExecSize;
                    }
                    // _ExecSent is set only after a full upload of at least one byte, which tells
                    // the receive handler to start counting the echoed bytes.
                    _ProgSend = false;
                    _ExecPercent = 0;
                    _ExecCurrent = 0;
                    _ExecSent = _ExecSize > 0; //an empty exec has nothing to load
                }
            }
            catch (System.Exception e)
            {
                _ProgSend = false; //a failed upload must not keep the receive handler deaf
                _Error = e.Message;
                LogBTR("ERROR = " + _Error);
                return 1;
            }
            LogBTR("!!! Exec Size : " + _ExecSize.ToString());
            LogBTR("!!! Exec sent successfully");
            return 0;
        }

        /// <summary>
        /// The DataReceived callback for _SerialPort; it runs on a thread-pool thread, concurrently
        /// with the public calls.
        /// </summary>
        private static void DataReceivedHandler(object sender,SerialDataReceivedEventArgs e)
        {
            if (_ProgSend)
                return;
            SerialPort sp = (SerialPort)sender;
            // ReadExisting returns whatever is buffered, so one line can arrive split over several
            // calls.
            string sp_in = sp.ReadExisting(); //get the string that was sent back from BTR
            if (_ExecSent)
            {
                _ExecCurrent = _ExecCurrent + sp_in.Length;
                // _ExecSize is not 0 here, because an empty exec does not set _ExecSent.
                _ExecPercent = (_ExecCurrent * 100) / _ExecSize;
                // Example: size 50 with 60 characters echoed gives 120, which completes and pins
                // the value at 100. Completion also clears _ExecSent, so later data goes back to
                // line parsing.
                if (_ExecPercent >= 100)
                { 
                    if (_ExecCurrent >= _ExecSize) //Execution is done loading to BTR
                    { 
                        _ExecSent = false; //end of sending Exec. This will be polled by ?Exec
                        _ExecPercent = 100;
                        LogBTR("!!! Exec Loaded to Control successfully");
                    }
                    else
                        _ExecPercent = 99; 
                }
                // Echo data never reaches the line parser while an exec is being counted.
                return;
            }

            // A line completes when it ends in CR or LF; each line of a read chunk is taken on its
            // own, and text after the chunk's last return stays pending for the next chunk.
            foreach (string line in Regex.Split(sp_in, @"(?<=\n|\r(?!\n))").Where(piece => piece != ""))
            {
                if (line.EndsWith("\r") || line.EndsWith("\n")) //a return char ends the line
                {
                    _LastLine = _LastLine + line;
                    _LastLine = _LastLine.Replace(" ", ""); //ex: " \n" - still a leftover space
                    // A line made only of spaces and a terminator becomes blank here and is not
                    // counted or stored.
                    if (_LastLine == "\n" || _LastLine == "\r\n" || _LastLine == "" || _LastLine == "\r")
                    {
                        LogBTR("_LastLine:    WAS BLANK");
                        _LastLine = null; //start new
                    }
                    else
                    {
                        // The count continues from the value set by the last send, so GetLineNum
                        // reports that start plus the lines received since.
                        _CurrentLine++;
                        ReturnedStrings.Add(_LastLine);
                        LogBTR("_CurrentLine: " + _CurrentLine.ToString());
                        LogBTR("_LastLine:    " + _LastLine);
                        _LastLine = null; //start new line
                    }
                }
                else
                {
                    _LastLine = _LastLine + line;
                    LogBTR("DataReceived: " + line);
                    LogBTR("_CurrentLine: " + _CurrentLine.ToString());
                }
            }
        }

        public static int GetExecPerc()
        {
            return _ExecPercent;
        }

        /// <summary>
        /// Allocates an unmanaged copy of the pending partial line, which the caller must free with
        /// Marshal.FreeHGlobal; just after a completed line, _LastLine is null.
        /// </summary>
        public static IntPtr GetStringPtr()
        {
            return Marshal.StringToHGlobalAuto(_LastLine);
        }

        public static int GetLineNum()
        {
            return _CurrentLine;
        }

        /// <summary>
        /// The pointer is read as UTF-16 with PtrToStringUni, whereas the file-path methods use
        /// PtrToStringAuto.
        /// </summary>
        public static int SendStringPtr(IntPtr stringToSend)
        {
            try
            {
                if (!_SerialPort.IsOpen)
                    return 2;
                // Every CR is removed and one LF is ensured at the end. Example: "G1\r\n" becomes
                // "G1\n".
                string _stringToSend = Marshal.PtrToStringUni(stringToSend).Replace("\r", "");
                if (!_stringToSend.EndsWith("\n"))
                    _stringToSend = _stringToSend + "\n";
                LogBTR("Write to BTR: " + _stringToSend);
                // Using the string length as the byte count works because ASCII encodes each char
                // as one byte.
                _SerialPort.Write(Encoding.ASCII.GetBytes(_stringToSend), 0, _stringToSend.Length);
            }
            catch (System.Exception e)
            {
                _Error = e.Message;
                LogBTR("ERROR = " + _Error);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// The null check comes before the try so a null argument logs its own message and returns
        /// 1.
        /// </summary>
        public static int SendString(string stringToSend)
        {
            if (stringToSend == null)
            {
                _Error = "SendString() Param is null.";
                LogBTR("ERROR = SendString() Param is null.");
                return 1;
            }
            try
            {
                if (!_SerialPort.IsOpen)
                    return 2;
                // Adds the "\n  " suffix and the "  \n" prefix only where they are missing.
                // Example: "X" is sent as "  \nX\n  ".
                if (!stringToSend.EndsWith("\n  "))
                    stringToSend = stringToSend + "\n  ";
                if (!stringToSend.StartsWith("  \n"))
                    stringToSend = "  \n" + stringToSend;
                LogBTR("Write to BTR: " + stringToSend);
                _SerialPort.Write(Encoding.ASCII.GetBytes(stringToSend), 0, stringToSend.Length);
            }
            catch (System.Exception e)
            {
                _Error = e.Message;
                LogBTR("ERROR = " + _Error);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Closes only an open port; a port never created throws NullReferenceException, which
        /// returns 1. The field keeps the disposed object until OpenBTRCom replaces it.
        /// </summary>
        public static int CloseSP()
        {
           try
           {
               if (_SerialPort.IsOpen)
               {
                   _SerialPort.Close();
                   _SerialPort.Dispose();
               }
           }
           catch (System.Exception e)
           {
               _Error = e.Message;
               LogBTR("ERROR = " + _Error);
               return 1;
           }
           LogBTR("!!! Com Port Closed Successfully");
           return 0;
        }

        /// <summary>
        /// Same as CloseSP, for the exec port.
        /// </summary>
        public static int CloseSPExec()
        {
            try
            {
                if (_SerialPort_Exec.IsOpen)
                {
                    _SerialPort_Exec.Close();
                    _SerialPort_Exec.Dispose();
                }
            }
            catch (System.Exception e)
            {
                _Error = e.Message;
                LogBTR("ERROR = " + _Error);
                return 1;
            }
            LogBTR("!!! Exec Com Port Closed Successfully");
            return 0;
        }

        // The receive handler logs on its own thread while a call may log: one entry at a time.
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static void LogBTR(string str)
        {
            // The folder must exist; exceptions raised here are not caught locally and reach the
            // caller, including from inside its catch blocks.
            string folderPath = @"C:\Temp";
            str = DateTime.Now.ToString("MM-dd-yyyy_HH-mm-ss") + " : " + str;
            using (StreamWriter sw = File.AppendText(folderPath + "\\BTR_Log.log"))
            {
                // WriteLine adds a second newline, so entries are separated by blank lines.
                sw.WriteLine(str + System.Environment.NewLine);
            }

            FileInfo fileInfo = new FileInfo(folderPath + "\\BTR_Log.log");
            // The check comes after the write. Past 500000 bytes the log is renamed to
            // BTR_Log_1.log, replacing an older one, so at most two log files are kept.
            if (fileInfo.Length > 500000)
            {
                if (File.Exists(folderPath + "\\BTR_Log_1.log"))
                    File.Delete(folderPath + "\\BTR_Log_1.log");
                File.Move(folderPath + "\\BTR_Log.log", folderPath + "\\BTR_Log_1.log");
            }
        }
    }
}
