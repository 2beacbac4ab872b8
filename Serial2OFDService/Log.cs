/*
 * Collects log entries from any thread into a shared queue, and one low-priority background thread
 * writes them out about every 500 ms, so callers never wait on file I/O. Write, WriteBuffer and
 * WriteBinary filter by verbosity, call Init on first use, stamp the time and add items to the
 * queue under a spin lock built on Interlocked. The scheduler thread swaps the queue for an empty
 * list, then writes text items to status.log or Trace and binary items to their own files.
 * status.log rotates to timestamped .lob files near 5 MB, and Close signals the thread to stop.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;

namespace Serial2OFDService
{
    [System.Reflection.Obfuscation(Feature = "preserve-identity")]
    static class Log
    {
        /// <summary>
        /// Milliseconds between scheduler passes; Close waits up to three times this (1500 ms by
        /// default) for the scheduler to stop, and the scheduler copies the value once when it
        /// starts.
        /// </summary>
        public static int TIMECHECKSCHEDULER = 500;

        public const string PATHCUSTOM = "\\CUSTOM";
        public const string PATHAPP = "\\Serial2OFDService";
        public const string PATHLOG = "\\Log";
        public const string FILENAME = "status.log";
        public const string FILENAME_LOB = "status.lob";
        /// <summary>
        /// Used in file names, so the time uses hyphens instead of the colons Windows forbids in
        /// names; the log line format below keeps colons.
        /// </summary>
        public const string DATEFORMAT_FILE = "[{0:yyyy-MM-dd HH-mm-ss.fff}]";
        public const string DATEFORMAT_LOG = "[{0:yyyy-MM-dd HH:mm:ss.fff}]";
        /// <summary>
        /// Values for BLogDestination; LOG_DISABLE makes every entry point return before any work,
        /// including Init.
        /// </summary>
        public const byte LOG_DISABLE = 0;
        public const byte LOG_TOFILE = 1;
        public const byte LOG_TONET = 2;
        public const byte LOG_TOVIDEO = 3;
        /// <summary>
        /// Size in bytes, checked before each batch is appended, so the file can grow past it by
        /// one batch before it rotates.
        /// </summary>
        public const Int32 MAXLOGFILESIZE = 5120000;
        /// <summary>
        /// Negative so that AddDays moves back in time: .lob files last written more than five days
        /// ago are deleted.
        /// </summary>
        public const int MAX_LOG_FILES_OLD_DAYS = -5;
        /// <summary>
        /// Repeated verbosity minus one times, so level 1 has no indent and level 3 gets four
        /// dashes.
        /// </summary>
        public const string LOGINDENT = "--";

        /// <summary>
        /// With a null module handle, this Win32 call fills the buffer with the running
        /// executable's path and returns 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        private static extern uint GetModuleFileName([In] IntPtr hModule, [Out] StringBuilder lpFilename,
            [In] [MarshalAs(UnmanagedType.U4)] int nSize);

        /// <summary>
        /// A message is kept when its level is at most the configured verbosity, so lower numbers
        /// are more important.
        /// </summary>
        private const Byte DBGLVL_OFF = 0;
        private const Byte DBGLVL_MINIMUM = 1;
        private const Byte DBGLVL_DEFAULT = 2;
        private const Byte DBGLVL_MEDIUM = 3;
        private const Byte DBGLVL_HIGH = 4;
        private const Byte DBGLVL_HIGH_IMG = 5;
        private const Byte DBGLVL_HIGH_IMG_DEV = 6;

        private const int LOCK = 1;
        private const int UNLOCK = 0;

        /// <summary>
        /// ERRORS and VERBOSE share level 2, so they cannot be filtered apart.
        /// </summary>
        public static byte VERBOSITY_OFF = DBGLVL_OFF;
        public static byte VERBOSITY_INFO = DBGLVL_MINIMUM;
        public static byte VERBOSITY_ERRORS = DBGLVL_DEFAULT;
        public static byte VERBOSITY_VERBOSE = DBGLVL_DEFAULT;
        public static byte VERBOSITY_FUNCTIONS = DBGLVL_MEDIUM;
        public static byte VERBOSITY_DATA = DBGLVL_HIGH;
        public static byte VERBOSITY_IMAGES = DBGLVL_HIGH_IMG;
        public static byte VERBOSITY_IMAGES_DEV = DBGLVL_HIGH_IMG_DEV;

        public static byte VERBOSITY_MAX = VERBOSITY_IMAGES_DEV;

        /// <summary>
        /// Read from LogLevel, default 2; byte.Parse throws for text or values above 255, which
        /// fails the static initializer. It must stay above bLogVerbosity because static fields
        /// initialize in textual order.
        /// </summary>
        public static byte VERBOSITY_DEFAULT = string.IsNullOrEmpty(ConfigurationManager.AppSettings.Get("LogLevel")) ? DBGLVL_DEFAULT : byte.Parse(ConfigurationManager.AppSettings["LogLevel"]);

        /// <summary>
        /// Queue shared by all writers and the scheduler; items are added and the list is swapped
        /// only while usingResourceSchedule holds 1. It stays null until Init runs.
        /// </summary>
        private static List<LogItem> LstLogObjectSchedule = null;
        /// <summary>
        /// Acquired by spinning on CompareExchange from 0 to 1 and released by Exchange back to 0;
        /// it is not reentrant, so code holding it must not take it again.
        /// </summary>
        private static int usingResourceSchedule = UNLOCK;         // resource use indicator: 0 - free, 1 - in use
        private static Thread threadManageScheduler = null;
        /// <summary>
        /// Manual-reset, so once Close sets it every WaitOne in the scheduler returns true until
        /// Init resets it.
        /// </summary>
        private static EventWaitHandle waitHandleThreadManageSchedulerExit = new EventWaitHandle(false, EventResetMode.ManualReset);
        private static EventWaitHandle waitHandleThreadManageSchedulerStopped = new EventWaitHandle(false, EventResetMode.ManualReset);

        public static string LogFolder { get; set; }
        public static string LogFilePath { get; set; }
        public static string LogImgPath { get; set; }

        private static Byte bLogDestination = LOG_TOFILE;

        public static Byte BLogDestination
        {
            get { return bLogDestination; }
            set { bLogDestination = value; }
        }

        /// <summary>
        /// Starts at the configured LogLevel and can be changed at run time through BLogVerbosity;
        /// a change applies to calls made after it.
        /// </summary>
        private static Byte bLogVerbosity = VERBOSITY_DEFAULT;

        public static Byte BLogVerbosity
        {
            get { return bLogVerbosity; }
            set { bLogVerbosity = value; }
        }

        private static object thisLock = new object();
        private static bool bLogInit = false;

        private static Environment.SpecialFolder SpcFolder = Environment.SpecialFolder.CommonDocuments;

        /*
        SpecialFolder.CommonDocuments: logs defined as "Everyone" within Window ACL, since then they public accessible an anyway and there os no need to modify windows acl rights
        SpecialFolder.CommonApplicationData: logs defined as "Administrators (COMPUTERNAME\Administrators) [F] Full control" within Window ACL, when needed to modify user must be Administrator Group and then it has Full Access
        */

        public static void Init()
        {
            // When logging is disabled, no folder or thread is created and bLogInit stays false.
            if (bLogDestination == LOG_DISABLE)
                return;

            if (bLogInit)
                return;

            // Builds CommonDocuments\CUSTOM\Serial2OFDService\Log one level at a time;
            // CreateDirectory does nothing for a folder that already exists.
            lock (thisLock)
            {
                LogFolder = Environment.GetFolderPath(SpcFolder);
                LogFolder += PATHCUSTOM;
                Directory.CreateDirectory(LogFolder);
                LogFolder += PATHAPP;
                Directory.CreateDirectory(LogFolder);
                LogFolder += PATHLOG;
                Directory.CreateDirectory(LogFolder);

                LogFilePath = LogFolder + "\\" + FILENAME;
                // The queue and scheduler are created only while the queue is null, under the lock
                // so that two first calls make one; Close leaves the queue and bLogInit unchanged,
                // so a later Init does not start a new thread.
                if (LstLogObjectSchedule == null)
                {
                    SpinWait.SpinUntil(() => Interlocked.CompareExchange(ref usingResourceSchedule, LOCK, UNLOCK) == UNLOCK);

                    LstLogObjectSchedule = new List<LogItem>();

                    // Both events are cleared before the thread starts, so a signal left from an
                    // earlier stop does not end the new thread at once.
                    waitHandleThreadManageSchedulerExit.Reset();
                    waitHandleThreadManageSchedulerStopped.Reset();
                    threadManageScheduler = new Thread(ThreadManageScheduler);
                    // A background thread does not keep the process alive, so entries still queued
                    // when the process ends are not written.
                    threadManageScheduler.IsBackground = true;
                    threadManageScheduler.Priority = ThreadPriority.Lowest;
                    threadManageScheduler.Start();

                    Interlocked.Exchange(ref usingResourceSchedule, UNLOCK);
                }
            }

            bLogInit = true;
        }

        public static void Close()
        {
            if (threadManageScheduler != null)
            {
                try
                {
                    if (threadManageScheduler.IsAlive)
                    {
                        // Asks the scheduler to stop and waits at most three intervals for it to
                        // confirm; after the timeout Close returns anyway.
                        waitHandleThreadManageSchedulerExit.Set();
                        waitHandleThreadManageSchedulerStopped.WaitOne(TIMECHECKSCHEDULER * 3);
                    }
                }
                catch (Exception) { }
                try
                {
                    threadManageScheduler = null;
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Scheduler loop on the background thread: each pass takes everything queued, writes text
        /// items and then binary items, and then waits about TIMECHECKSCHEDULER ms. When it exits
        /// it sets the stopped event; items queued after the last pass stay in the queue.
        /// </summary>
        private static void ThreadManageScheduler()
        {
            int TIMECHECK = TIMECHECKSCHEDULER;

            List<LogItem> LstLogAuxSchedule = new List<LogItem>();
            List<LogItemText> LstLogTxtAux = new List<LogItemText>();
            List<LogItemBinary> LstLogBinAux = new List<LogItemBinary>();

            do
            {
                // Check if thread must exit
                if (waitHandleThreadManageSchedulerExit.WaitOne(1))
                    break;

                // Count is read without the lock as a cheap test; the swap below runs under the
                // lock.
                if (LstLogObjectSchedule.Count > 0)
                {
                    // Copies the items and replaces the queue while holding the lock, so writers
                    // wait only for the copy and never during file I/O.
                    SpinWait.SpinUntil(() => Interlocked.CompareExchange(ref usingResourceSchedule, LOCK, UNLOCK) == UNLOCK);

					// Get current log objects
					LstLogAuxSchedule.AddRange(LstLogObjectSchedule.ToArray());

					// Reset log objets
					LstLogObjectSchedule = new List<LogItem>();

                    Interlocked.Exchange(ref usingResourceSchedule, UNLOCK);

                    // Write log items
                    foreach (var l in LstLogAuxSchedule)
                    {
                        // Exact type test: an item of any other LogItem type, even a subclass of
                        // these two, is dropped when the work list is reset.
                        if (l.GetType() == typeof(LogItemText))
                        {
                            LstLogTxtAux.Add((LogItemText)l);
                            
                        }
                        else if (l.GetType() == typeof(LogItemBinary))
                        {
                            LstLogBinAux.Add((LogItemBinary)l);
                            
                        }
                    }

                    if (LstLogTxtAux.Count > 0)
                    {
                        WriteToLogText(LstLogTxtAux.ToArray());
                        
                        LstLogTxtAux = new List<LogItemText>();
                    }

                    if (LstLogBinAux.Count > 0)
                    {
                        WriteToLogBinary(LstLogBinAux.ToArray());
                        
                        LstLogBinAux = new List<LogItemBinary>();
                    }

                    
                    LstLogAuxSchedule = new List<LogItem>();
                }

                {
                    // Sleeps 25 ms at a time, so a stop request is seen within about 25 ms rather
                    // than after the full interval; with 500 ms this takes about 20 sleeps.
                    DateTime dtInit = DateTime.Now;
					while (true)
                    {
                        // Check if thread must exit
                        if (waitHandleThreadManageSchedulerExit.WaitOne(1))
                            break;

                        try
                        {
                            // reduce cpu usage
                            Thread.Sleep(25);
                        }
                        catch (Exception) { }

                        DateTime dtEnd = DateTime.Now;
                        TimeSpan ts = dtEnd.Subtract(dtInit);
                       
						if (ts.TotalMilliseconds >= TIMECHECK)
							break;

					}
				}// Wait till next push

            } while (!waitHandleThreadManageSchedulerExit.WaitOne(1));

            waitHandleThreadManageSchedulerStopped.Set();
        }

        /// <summary>
        /// Deletes .lob backups last written more than five days ago, leaving status.log alone; it
        /// runs only at rotation, so old backups stay until the next rotation.
        /// </summary>
        private static void CheckLogFilesFolder()
        {
            DirectoryInfo dirInfo = new DirectoryInfo(LogFolder);
            FileInfo[] filesInDirectory = dirInfo.GetFiles("*.lob");

            foreach (FileInfo logFile in filesInDirectory)
            {
                if (logFile.LastWriteTime < DateTime.Now.AddDays(MAX_LOG_FILES_OLD_DAYS))
                    logFile.Delete();
            }
        }

        /// <summary>
        /// Returns "TID:" plus the managed thread id in three-digit hex, then Class.Method of the
        /// caller, taken from stack frame 1; returns an empty string when logging is disabled.
        /// </summary>
        public static string MFNAMECLASS()
        {
            if (bLogDestination == LOG_DISABLE)
                return "";

            // Add Thread ID to MFNAMECLASS
            string thread = string.Format("TID:{0:X3} ", Thread.CurrentThread.ManagedThreadId);

            StackTrace stackTrace = new StackTrace();
            string strCalledClassName = stackTrace.GetFrame(1).GetMethod().ReflectedType.Name;

            return thread + strCalledClassName + "." + stackTrace.GetFrame(1).GetMethod().Name;
        }

        /// <summary>
        /// Levels of MEDIUM (3) and above get only the exception type and message, while lower,
        /// more important levels also get the stack trace and TargetSite.
        /// </summary>
        public static void Write(string strMainClassName, Byte bVerbosity, Exception exc)
        {
            if (bVerbosity >= DBGLVL_MEDIUM)
                Write(strMainClassName, bVerbosity, String.Format("*** Exception *** Type:{0} - Message:{1}",
                    exc.GetType().FullName,
                    exc.Message));
            else
                Write(strMainClassName, bVerbosity, String.Format("*** Exception *** Type:{0} - Message:{1} - StackTrace:{2} -  TargetSite:{3}",
                    exc.GetType().FullName,
                    exc.Message,
                    exc.StackTrace,
                    exc.TargetSite));
        }

        /// <summary>
        /// Formats one text line and queues it; the scheduler thread writes it on a later pass.
        /// </summary>
        public static void Write(string strMainClassName, Byte bVerbosity, string strLogTextMessage)
        {
            string strIndent = "";

            if (bLogDestination == LOG_DISABLE)
                return;

            if (bVerbosity > bLogVerbosity)
                return;

            // The first call creates the folder and the scheduler, so the queue exists before the
            // Add below.
            if (!bLogInit)
                Init();

            if (bVerbosity != DBGLVL_OFF)
                for (int i = 0; i < bVerbosity - 1; i++)
                    strIndent += LOGINDENT;

            // Example: the tag "TID:005 Port.Open" at level 2 with the message "started" gives
            // "[TID:005 Port.Open]--started". The timestamp is stored separately and is taken at
            // call time.
            string strFullMessage = string.Format("[{0}]{1}", strMainClassName, strIndent + strLogTextMessage);
            DateTime currentDateTime = DateTime.Now;
            string strCurrentDateTime = String.Format(DATEFORMAT_LOG, currentDateTime);
            

            LogItemText logTextObj = new LogItemText();
            logTextObj.Verbosity = bVerbosity;
            logTextObj.CurrentDateTime = strCurrentDateTime;
            logTextObj.LogMessage = strFullMessage;
            SpinWait.SpinUntil(() => Interlocked.CompareExchange(ref usingResourceSchedule, LOCK, UNLOCK) == UNLOCK);
			LstLogObjectSchedule.Add(logTextObj);
            Interlocked.Exchange(ref usingResourceSchedule, UNLOCK);
            
        }

        /// <summary>
        /// Queues the message and then waits in 25 ms steps until the scheduler has emptied the
        /// queue; it waits only when the level is strictly below the configured verbosity. An empty
        /// queue means the items were taken, not that the write has finished.
        /// </summary>
        public static void WriteFlush(string strMainClassName, Byte bVerbosity, string strLogTextMessage)
        {
            Write(strMainClassName, bVerbosity, strLogTextMessage);
            if (bVerbosity < bLogVerbosity)
                while (LstLogObjectSchedule.Count > 0)
                {
                    // Wait..
                    Thread.Sleep(25);
                }
        }

        /// <summary>
        /// Queues a buffer to be saved under LogImgPath as "[yyyy-MM-dd HH-mm-ss.fff]_" plus
        /// strFilename, and returns that path before the file exists; returns an empty string when
        /// disabled or filtered out.
        /// </summary>
        public static string WriteBinary(Byte bVerbosity, byte[] bBufferFile, string strFilename)
        {
            if (bLogDestination == LOG_DISABLE)
                return "";

            if (bVerbosity > bLogVerbosity)
                return "";

            if (!bLogInit)
                Init();


            DateTime currentDateTime = DateTime.Now;
            string strFilePath = LogImgPath + "\\" + String.Format(DATEFORMAT_FILE, currentDateTime) + "_" + strFilename;
            string strCurrentDateTime = String.Format(DATEFORMAT_LOG, currentDateTime);

            LogItemBinary logBinObj = new LogItemBinary();
            logBinObj.Verbosity = bVerbosity;
            logBinObj.CurrentDateTime = strCurrentDateTime;
            // The array is queued by reference, so the caller must not change it until the
            // scheduler has written it.
            logBinObj.Buffer = bBufferFile;
            logBinObj.FilePath = strFilePath;
            SpinWait.SpinUntil(() => Interlocked.CompareExchange(ref usingResourceSchedule, LOCK, UNLOCK) == UNLOCK);
			LstLogObjectSchedule.Add(logBinObj);
            Interlocked.Exchange(ref usingResourceSchedule, UNLOCK);

            return strFilePath;
        }
        
        /// <summary>
        /// Queues a hex dump: a header line with class tag, indent and title, then rows of 16 bytes
        /// as two-digit hex, five spaces and a printable-character column. Data rows carry only the
        /// timestamp.
        /// </summary>
        public static void WriteBuffer(string strMainClassName, Byte bVerbosity, string strTitle, byte[] bBuffer, Int32 iOffset, Int32 ibBufferSize)
        {
            string strIndent = "";
            int LOGPITCH = 16;
            int TABS = 5;

            if (bLogDestination == LOG_DISABLE)
                return;

            if (bBuffer == null)
                return;

            if (bVerbosity > bLogVerbosity)
                return;

            if (!bLogInit)
                Init();

            if (bVerbosity != DBGLVL_OFF)
                for (int i = 0; i < bVerbosity - 1; i++)
                    strIndent += LOGINDENT;

            DateTime currentDateTime = DateTime.Now;
            string strCurrentDateTime = String.Format(DATEFORMAT_LOG, currentDateTime);

            string strHEX = "";
            string strASCII = "";

            string strTabAux = "";
            for (int i = 0; i < TABS; i++)
                strTabAux += "\t";

            UTF8Encoding objUTF8 = new UTF8Encoding();

            // Example: the title "RX" with 20 bytes becomes "RX(20 Bytes)".
            strTitle = String.Format("{0}({1} Bytes)", strTitle, ibBufferSize);

            // print header row
            string strFullMessage = string.Format("[{0}]{1}", strMainClassName, strIndent + strTitle);

            LogItemText logTextObj = new LogItemText();
            logTextObj.Verbosity = bVerbosity;
            logTextObj.CurrentDateTime = strCurrentDateTime;
            logTextObj.LogMessage = strFullMessage;
            SpinWait.SpinUntil(() => Interlocked.CompareExchange(ref usingResourceSchedule, LOCK, UNLOCK) == UNLOCK);
				LstLogObjectSchedule.Add(logTextObj);
            Interlocked.Exchange(ref usingResourceSchedule, UNLOCK);

            // print data
            string each, strTxt;
            string strFill = "     ";
            // Reads bBuffer[iOffset] through bBuffer[iOffset + ibBufferSize - 1]; a size of 0 logs
            // only the header, and a range past the array end throws IndexOutOfRangeException.
            for (int i = 0; i < ibBufferSize; ++i)
            {
                // Bytes 32 to 127 show as themselves, since UTF-8 decodes single bytes below 128
                // as ASCII; all other bytes show as a dot.
                each = String.Format("{0:X2}", bBuffer[i + iOffset]);

                // if symbol is printable, store it, otherwise store "."
                if ((bBuffer[i + iOffset] >= 32) && (bBuffer[i + iOffset] <= 127))
                    strTxt = String.Format("{0}", objUTF8.GetString(bBuffer, i + iOffset, 1));
                else
                    strTxt = ".";

                // store all 'strHEX' for LOGPITCH
                strHEX += each + " ";

                // create aux string for ASCII characters
                strASCII += strTxt;

                // if it is middle of line print 'strHEX' and 'strASCII'
                if (strASCII.Length == LOGPITCH)
                {
                    // After 16 bytes the row is full: 48 characters of hex, five spaces and 16
                    // characters of text.
                    logTextObj = new LogItemText();
                    logTextObj.Verbosity = bVerbosity;
                    logTextObj.CurrentDateTime = strCurrentDateTime;
                    logTextObj.LogMessage = strHEX + strFill + strASCII;
                    SpinWait.SpinUntil(() => Interlocked.CompareExchange(ref usingResourceSchedule, LOCK, UNLOCK) == UNLOCK);
						LstLogObjectSchedule.Add(logTextObj);
                    Interlocked.Exchange(ref usingResourceSchedule, UNLOCK);

                    strHEX = "";
                    strASCII = "";
                }
            }

            // last row
            if (strHEX.Length > 0)
            {
                // fill aux with spaces
                for (int i = strASCII.Length; i < LOGPITCH; i++)
                    strFill += "   ";

                // Three spaces are added per missing byte so the text column lines up; for 20
                // bytes the second row holds 4 bytes and gets 12 × 3 = 36 extra spaces.
                logTextObj = new LogItemText();
                logTextObj.Verbosity = bVerbosity;
                logTextObj.CurrentDateTime = strCurrentDateTime;
                logTextObj.LogMessage = strHEX + strFill + strASCII;
                SpinWait.SpinUntil(() => Interlocked.CompareExchange(ref usingResourceSchedule, LOCK, UNLOCK) == UNLOCK);
				LstLogObjectSchedule.Add(logTextObj);
                Interlocked.Exchange(ref usingResourceSchedule, UNLOCK);
            }
        }

        /// <summary>
        /// Skips any path that already exists, so two dumps with the same name in the same
        /// millisecond keep the first.
        /// </summary>
        private static void WriteToLogBinary(LogItemBinary[] logitems)
        {
            foreach (LogItemBinary each in logitems)
            {
                try
                {
                    if (!File.Exists(each.FilePath))
                        File.WriteAllBytes(each.FilePath, each.Buffer);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Writes one batch of text items to status.log for LOG_TOFILE or to Trace for LOG_TOVIDEO.
        /// </summary>
        private static void WriteToLogText(LogItemText[] logitems)
        {
            if (bLogDestination == LOG_TOFILE)
            {
                DateTime currentDateTime = DateTime.Now;
                // A failed rotation or creation is swallowed, and the batch is still appended
                // below where the file can be opened.
                try
                {
                    if (File.Exists(LogFilePath))
                    {
                        FileInfo info = new FileInfo(LogFilePath);

                        // If log file too big then move
                        if (info.Length >= MAXLOGFILESIZE)
                        {
                            // Purges old backups first, then renames status.log to
                            // "[timestamp]_status.lob" so a fresh file is started below.
                            CheckLogFilesFolder();
                            string strFileBackup = "";
                            strFileBackup = LogFolder + "\\" + String.Format(DATEFORMAT_FILE, currentDateTime) + "_" + FILENAME_LOB;
                            File.Move(LogFilePath, strFileBackup);
                        }
                    }

                    // A new file, whether the first one or one after rotation, starts with the LogInit
                    // header.
                    if (!File.Exists(LogFilePath))
                    {
                        // Create a file to write to. 
                        using (StreamWriter sw = File.CreateText(LogFilePath))
                        {
                            string strCurrentDateTime = String.Format(DATEFORMAT_LOG, currentDateTime);
                            LogInit(sw, strCurrentDateTime);
                        }
                    }
                }
                catch (Exception) { }

                // The whole batch is appended in one open; any failure, such as a locked file, is
                // swallowed, and the remaining items of the batch are not written.
                try
                {
                    using (StreamWriter sw = File.AppendText(LogFilePath))
                    {
                        foreach (LogItemText each in logitems)
                        {
                            // An empty message gives a blank line with no timestamp.
                            if (string.IsNullOrEmpty(each.LogMessage))
                                sw.WriteLine("");
                            else
                                sw.WriteLine(each.CurrentDateTime + each.LogMessage);
                        }
                    }
                }
                catch (Exception) { }

			}
            else if (bLogDestination == LOG_TOVIDEO)
            {
                // A Trace failure skips only that item.
                foreach (LogItemText each in logitems)
                {
                    try
                    {
                        if (string.IsNullOrEmpty(each.LogMessage))
                            Trace.WriteLine("");
                        else
                            Trace.WriteLine(each.CurrentDateTime + each.LogMessage);

                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Header of a new log file: a creation banner, the assembly location and version, and the
        /// executable path, each line prefixed with the batch timestamp, followed by a blank line.
        /// </summary>
        private static void LogInit(StreamWriter sw, string strCurrentDateTime)
        {
            sw.WriteLine(strCurrentDateTime + "=====================Log file succesfully created=====================");
            sw.WriteLine(String.Format(strCurrentDateTime + "App Path: {0}", Assembly.GetExecutingAssembly().Location));
            sw.WriteLine(String.Format(strCurrentDateTime + "App Version: {0}", Assembly.GetExecutingAssembly().GetName().Version.ToString()));
            // Get current process
            StringBuilder sb = new StringBuilder(260);
            // 260 characters matches the classic Windows MAX_PATH; a return of 0 means failure,
            // and the path line is skipped.
            if(GetModuleFileName(IntPtr.Zero, sb, sb.Capacity) != 0)
                sw.WriteLine(String.Format(strCurrentDateTime + "Application Path: {0}", Path.GetFullPath(sb.ToString())));

            sw.WriteLine("");
        }
    }
}
