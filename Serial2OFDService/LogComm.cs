/*
 * Buffers log output from any thread and writes it to disk from one background thread. Write,
 * WriteBuffer and WriteBinary filter by verbosity and call Init on first use. They wrap the data
 * in LogItemText or LogItemBinary objects and append them to a shared list guarded by an
 * Interlocked spin lock. The scheduler thread started by Init swaps that list out about every
 * TIMECHECKSCHEDULER milliseconds. It writes text items to comm.log, archiving it as a timestamped
 * .lob file when it grows too large, or to Trace, and writes each binary item as its own file.
 * Close signals the thread and waits briefly for it to stop.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.Security;
using System.Text;
using Serial2OFDInterface;
using System.Collections.Generic;
using Serial2OFDService;
using System.Reflection.Emit;

namespace Serial2OFDService
{
    [Obfuscation(Feature = "preserve-identity")]
    static class LogComm
    {
        //CONST
        public const string PATHCUSTOM = "\\CUSTOM";
        public const string PATHAPP = "\\Serial2OFDService";
        public const string PATHLOG = "\\Log";
        public const string FILENAME = "comm.log";
        public const string FILENAME_LOB = "comm.lob";
        /// <summary>
        /// The file-name timestamp uses hyphens in the time part because Windows file names cannot
        /// contain colons; DATEFORMAT_LOG keeps colons because it only prefixes text lines.
        /// </summary>
        public const string DATEFORMAT_FILE = "[{0:yyyy-MM-dd HH-mm-ss.fff}]";
        public const string DATEFORMAT_LOG = "[{0:yyyy-MM-dd HH:mm:ss.fff}]";
        /// <summary>
        /// Destination codes held in bLogDestination. LOG_DISABLE makes Init, MFNAMECLASS and the
        /// write methods return without logging anything, and WriteToLogText only handles
        /// LOG_TOFILE and LOG_TOVIDEO.
        /// </summary>
        public const byte LOG_DISABLE = 0;
        public const byte LOG_TOFILE = 1;
        public const byte LOG_TONET = 2;
        public const byte LOG_TOVIDEO = 3;
        /// <summary>
        /// Size in bytes, compared with the length of comm.log before each text batch is written;
        /// at or above it the file is archived and a new one started.
        /// </summary>
        public const int MAXLOGFILESIZE = 20971520;
        public const int MAXLOGFOLDERIMGSIZE = 104857600;
        /// <summary>
        /// Negative day count passed to DateTime.Now.AddDays, so archives last written more than
        /// two days ago are deleted.
        /// </summary>
        public const int MAX_LOG_FILES_OLD_DAYS = -2;
        /// <summary>
        /// Repeated verbosity minus one times in front of each message, so level 4 gets "------"
        /// while levels 0 and 1 get no indent.
        /// </summary>
        public const string LOGINDENT = "--";

        /// <summary>
        /// Numeric detail levels: a message is kept only if its level is less than or equal to
        /// bLogVerbosity, so a higher setting lets more detail through.
        /// </summary>
        private const byte DBGLVL_OFF = 0;
        private const byte DBGLVL_MINIMUM = 1;
        private const byte DBGLVL_DEFAULT = 2;
        private const byte DBGLVL_MEDIUM = 3;
        private const byte DBGLVL_HIGH = 4;
        private const byte DBGLVL_HIGH_IMG = 5;
        private const byte DBGLVL_HIGH_IMG_DEV = 6;

        /// <summary>
        /// Milliseconds between scheduler drains. The thread copies it once when it starts, so a
        /// later change only affects the wait in Close, which is three times this value.
        /// </summary>
        public static int TIMECHECKSCHEDULER = 500; //Variabile perchè se si verificano file grossi conviene intervallare di più

        public static byte VERBOSITY_OFF = DBGLVL_OFF;
        public static byte VERBOSITY_ERRORS = DBGLVL_DEFAULT;       // Always set: writes  all errors in detail
        public static byte VERBOSITY_INFO = DBGLVL_MINIMUM;         // writes all important overall program information.
        public static byte VERBOSITY_VERBOSE = DBGLVL_DEFAULT;      // Normal programm flow information and diagnostics.
        public static byte VERBOSITY_DATA = DBGLVL_HIGH;
        public static byte VERBOSITY_FUNCTIONS = DBGLVL_MEDIUM;
        public static byte VERBOSITY_IMAGES = DBGLVL_HIGH_IMG;
        public static byte VERBOSITY_IMAGES_DEV = DBGLVL_HIGH_IMG_DEV;
        public static byte VERBOSITY_MAX = VERBOSITY_IMAGES_DEV;
        /// <summary>
        /// Read once when the class is initialised. A missing or empty LogLevel setting gives level
        /// 2; otherwise byte.Parse runs, and a non-numeric or out-of-range value throws during type
        /// initialisation.
        /// </summary>
        public static byte VERBOSITY_DEFAULT = String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings.Get("LogLevel")) ? DBGLVL_DEFAULT : byte.Parse(System.Configuration.ConfigurationManager.AppSettings["LogLevel"]);
        
        /// <summary>
        /// Values of usingResourceSchedule. A thread owns the queue after swapping UNLOCK for LOCK
        /// with Interlocked.CompareExchange, and gives it back with Interlocked.Exchange.
        /// </summary>
        private const int LOCK = 1;
        private const int UNLOCK = 0;

        //CLASS PARAMETERS
        public static string LogFolder { get; set; }     //Directory di salvataggio file log
        public static string LogFilePath { get; set; }      //Full path per il salvataggio file log      
        public static string LogImgPath { get; set; }   //Path per le immagini di debug

        /// <summary>
        /// Shared queue of pending items. Init creates it, the write methods append to it, and the
        /// scheduler thread replaces it with a fresh list, each of these while
        /// usingResourceSchedule is LOCK.
        /// </summary>
        private static List<LogItem> LstLogObjectSchedule = null;
        private static int usingResourceSchedule = UNLOCK;

        private static Thread threadManageScheduler = null;
        /// <summary>
        /// Manual-reset events. Close sets Exit to stop the scheduler, and the scheduler sets
        /// Stopped as its last step; Init resets both before starting a new thread.
        /// </summary>
        private static EventWaitHandle waitHandleThreadManageSchedulerExit = new EventWaitHandle(false, EventResetMode.ManualReset);
        private static EventWaitHandle waitHandleThreadManageSchedulerStopped = new EventWaitHandle(false, EventResetMode.ManualReset);

        private static byte bLogDestination = LOG_TOFILE;      //Destinazione log CLASS
        private static byte bLogVerbosity = VERBOSITY_DEFAULT;      //Livello verbosity CLASS 
        private static object thisLock = new object();              //Lock object
        /// <summary>
        /// Set at the end of a successful Init; while it is false, each write method calls Init
        /// before queuing.
        /// </summary>
        private static bool bLogInit = false;                       //class property
        private static Environment.SpecialFolder SpcFolder = Environment.SpecialFolder.CommonDocuments; //Path dove salvare i files log

        /// <summary>
        /// Win32 call used by LogInit. With a null module handle it fills the buffer with the path
        /// of the process executable, and it returns 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        private static extern uint GetModuleFileName([In]IntPtr hModule, [Out] StringBuilder lpFilename, [In][MarshalAs(UnmanagedType.U4)] int nSize);

        //==================================================================================================
        #region PROPERTIES

        public static byte BLogDestination
        {
            // The scheduler reads this again for every text batch, so changing it at run time also
            // changes where already queued lines end up.
            get { return bLogDestination; }
            set { bLogDestination = value; }

        }

        /// <summary>
        /// Get/set: log level sorgente da config
        /// N.B. di default è impostato ad un valore letto in config
        /// </summary>
        public static byte BLogVerbosity
        {
            // The write methods drop any message whose level is greater than this value.
            get { return bLogVerbosity; }
            set { bLogVerbosity = value; }
        }

        #endregion

        //==================================================================================================
        /// <summary>
        /// Viene utilizzato per Inizializzare la classe 
        /// </summary>        
        public static void Init()
        {
            // With logging disabled nothing is created and bLogInit stays false, so a later call
            // made after enabling still initialises.
            if (bLogDestination == LOG_DISABLE)
                return;

            if (bLogInit)
                return;

            // thisLock serialises the setup. The null check on the queue inside it means the
            // scheduler thread is started only once, even when two callers pass the bLogInit test
            // together.
            lock (thisLock)
            {
                LogFolder = Environment.GetFolderPath(SpcFolder);
                LogFolder += PATHCUSTOM;
                // CreateDirectory does nothing for a folder that already exists, so every level
                // can be created on each Init.
                Directory.CreateDirectory(LogFolder);
                LogFolder += PATHAPP;
                Directory.CreateDirectory(LogFolder);
                LogFolder += PATHLOG;
                Directory.CreateDirectory(LogFolder);
                LogFilePath = LogFolder + "\\" + FILENAME;

                if (LstLogObjectSchedule == null)
                {
                    // Takes the queue spin lock so that no writer touches the list while it is
                    // being created and the thread started.
                    SpinWait.SpinUntil(() => Interlocked.CompareExchange(ref usingResourceSchedule, LOCK, UNLOCK) == UNLOCK);
                    LstLogObjectSchedule = new List<LogItem>();

                    waitHandleThreadManageSchedulerExit.Reset();
                    waitHandleThreadManageSchedulerStopped.Reset();

                    threadManageScheduler = new Thread(ThreadManageScheduler);
                    // As a background thread it does not keep the process alive, and lowest
                    // priority lets it yield to the service's own work.
                    threadManageScheduler.IsBackground = true;
                    threadManageScheduler.Priority = ThreadPriority.Lowest;
                    threadManageScheduler.Start();

                    //Sblocco la risorsa Liste
                    Interlocked.Exchange(ref usingResourceSchedule, UNLOCK);
                }
            }

            bLogInit = true;

        }

        /// <summary>
        /// Viene utilizzato per Chiudere la classe 
        /// </summary>        
        public static void Close()
        {
            if (threadManageScheduler != null)
            {
                try
                {
                    if (threadManageScheduler.IsAlive)
                    {
                        // Signals the loop and waits at most three scheduler intervals, which is
                        // 1500 ms by default. The result of the wait is ignored, so Close returns
                        // even if the thread has not stopped yet.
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


        #region THREAD MANAGE SCHEDULER
        //==================================================================================================
        /// <summary>
        /// Thread che gestisce le schedulazioni dello scrittura 
        /// </summary>
        //==================================================================================================
        private static void ThreadManageScheduler()
        {
            // Copied once, so each cycle waits the interval that was in force when the thread
            // started.
            int iTimeCheckNextWrite = TIMECHECKSCHEDULER;
            List<LogItem> lstLogItems = new List<LogItem>();
            List<LogItemText> lstLogItemsText = new List<LogItemText>();
            List<LogItemBinary> lstLogItemsBin = new List<LogItemBinary>();

            do
            {
                // A 1 ms wait on the exit event polls it without holding up the loop.
                if (waitHandleThreadManageSchedulerExit.WaitOne(1))
                    break;

                if (LstLogObjectSchedule.Count > 0)
                {
                    // Swaps the shared list for a new one under the spin lock, so writers are held
                    // only for the copy and the file writes happen outside the lock.
                    SpinWait.SpinUntil(() => Interlocked.CompareExchange(ref usingResourceSchedule, LOCK, UNLOCK) == UNLOCK);
                    lstLogItems.AddRange(LstLogObjectSchedule.ToArray());
                    LstLogObjectSchedule = new List<LogItem>();
                    Interlocked.Exchange(ref usingResourceSchedule, UNLOCK);

                    // Items are sorted by exact runtime type, so an item of any other type,
                    // including a further subclass of these two, is dropped.
                    foreach (LogItem item in lstLogItems)
                    {
                        if (item.GetType() == typeof(LogItemText))
                            lstLogItemsText.Add((LogItemText)item);
                        else if (item.GetType() == typeof(LogItemBinary))
                            lstLogItemsBin.Add((LogItemBinary)item);
                    }
                    // Text is written before binary files, and each list is renewed after use so
                    // the next batch starts empty.
                    if (lstLogItemsText.Count > 0)
                    {
                        WriteToLogText(lstLogItemsText.ToArray());
                        lstLogItemsText = new List<LogItemText>();
                    }
                    if (lstLogItemsBin.Count > 0)
                    {
                        WriteToLogBinary(lstLogItemsBin.ToArray());
                        lstLogItemsBin = new List<LogItemBinary>();
                    }

                    //Rinizializzo lista di oggetti da scrivere su file.
                    lstLogItems = new List<LogItem>();
                }
                DateTime dtStart = DateTime.Now;

                // Sleeps in 25 ms steps until iTimeCheckNextWrite milliseconds have passed since
                // dtStart. It checks the exit event on every step, so Close is noticed within
                // about 25 ms.
                do
                {
                    if (waitHandleThreadManageSchedulerExit.WaitOne(1))
                        break;

                    try
                    {
                        Thread.Sleep(25);
                    }
                    catch (Exception) { }
                    
                    DateTime dtEnd = DateTime.Now;
                    TimeSpan dt = dtEnd.Subtract(dtStart);
                    if (dt.TotalMilliseconds >= iTimeCheckNextWrite)
                        break;
                }
                while (true);

                if (waitHandleThreadManageSchedulerExit.WaitOne(1))
                    break;
            }
            while (true);

            // Set after either break, which lets the wait in Close return.
            waitHandleThreadManageSchedulerStopped.Set();
        }


        /// <summary>
        /// elimina i file di log archiviati più vecchi dei giorni impostati nelle costanti
        /// </summary>
        private static void CheckLogFilesFolder()
        {
            // Only *.lob archives are matched, so the live comm.log is never removed here. A
            // delete error propagates to WriteToLogText, which skips the rename and ignores the
            // error.
            DirectoryInfo di = new DirectoryInfo(LogFolder);
            foreach (FileInfo fi in di.GetFiles("*.lob"))
            {
                if (fi.LastWriteTime < DateTime.Now.AddDays(MAX_LOG_FILES_OLD_DAYS))
                {
                    fi.Delete();
                }
            }
        }

        //==================================================================================================
        /// <summary>
        /// Viene utilizzato per ricavare i campi da mettere nel log
        /// </summary>
        public static string MFNAMECLASS()
        {
            if (bLogDestination == LOG_DISABLE)
                return "";

            // The managed thread id in at least three hex digits; for example, id 10 gives
            // "TID:00A ".
            string thread = String.Format("TID:{0:X3} ", Thread.CurrentThread.ManagedThreadId);

            // Frame 0 is this method, so frame 1 is the caller. Its class and method name form the
            // prefix, for example "TID:00A Serial2OFDService.OnStart".
            StackTrace st = new StackTrace();
            string strCalledClassName = st.GetFrame(1).GetMethod().ReflectedType.Name;

            return thread + strCalledClassName + "." + st.GetFrame(1).GetMethod().Name;
        }

        //==================================================================================================
        /// <summary>
        /// Viene utilizzato per scrivere nel file log informazioni relative ad una eccezione
        /// </summary>
        /// <param name="strMainClassName"></param>
        /// <param name="bVerbosity"> struttura livelli di verbose</param>
        /// <param name="exc">eccezione</param>
        public static void Write(string strMainClassName, byte bVerbosity, Exception exc)
        {
            // Levels 3 and above get only the exception type and message; lower levels also get
            // the stack trace and target site.
            if (bVerbosity >= DBGLVL_MEDIUM)
                LogComm.Write(strMainClassName, bVerbosity, String.Format("*** Exception *** Type:{0} - Message:{1}", exc.GetType().FullName, exc.Message));
            else
                LogComm.Write(strMainClassName, bVerbosity, String.Format("*** Exception *** Type:{0} - Message:{1} - StackTrace:{2} -  TargetSite:{3}", exc.GetType().FullName, exc.Message, exc.StackTrace, exc.TargetSite));
        }

        //==================================================================================================
        /// <summary>
        /// write to log file: if the destination is a file, the log line is queued
        /// and written by the scheduler thread.
        /// </summary>
        /// <param name="strMainClassName"></param>
        /// <param name="bVerbosity"></param>
        /// <param name="strLogTextMessage"></param>
        public static void Write(string strMainClassName, byte bVerbosity, string strLogTextMessage)
        {
            string strIndent = "";
            if (bLogDestination == LOG_DISABLE)
                return;

            // Filtering runs before Init, so a dropped message never creates the log folder or
            // starts the thread.
            if (bVerbosity > bLogVerbosity)
                return;

            if (!bLogInit)
                Init();

            // The indent grows with the level: level 3 yields "----".
            if (bVerbosity != DBGLVL_OFF)
                for (int i = 0; i < bVerbosity - 1; i++)
                    strIndent += LOGINDENT;

            // For example, class text "A.B" at level 2 with "Begin" gives "[A.B]--Begin". The
            // timestamp is stored separately and prepended when the line is written.
            string strMsg = String.Format("[{0}]{1}", strMainClassName, strIndent + strLogTextMessage);
            DateTime dtNow = DateTime.Now;

            // Only LOG_TOFILE queues the line; for any other destination this call builds the
            // message and returns.
            if (bLogDestination == LOG_TOFILE)
            {
                // make sure only one thread can write to the file at the same time
                LogItemText logitem = new LogItemText();

                logitem.Verbosity = bVerbosity;
                logitem.CurrentDateTime = String.Format(DATEFORMAT_LOG, dtNow);
                logitem.LogMessage = strMsg;

                SpinWait.SpinUntil(() => Interlocked.CompareExchange(ref usingResourceSchedule, LOCK, UNLOCK) == UNLOCK);
                LstLogObjectSchedule.Add(logitem);
                Interlocked.Exchange(ref usingResourceSchedule, UNLOCK);                
            }
        }

        //==================================================================================================
        /// <summary>
        /// Salva su un file la bitmap data in input (per controlli interni)
        /// </summary>
        /// <param name="bVerbosity"> struttura livelli di verbose</param>
        /// <param name="bufferFile">file binario</param>
        /// <param name="strFilename">path file da salvare</param>
        /// <returns></returns>
        //==================================================================================================
        public static string WriteBinary(byte bVerbosity, byte[] bBufferFile, string strFilename)
        {
            // Returns an empty string when logging is off or the level is filtered out, so callers
            // can tell that no file was scheduled.
            if (bLogDestination == LOG_DISABLE)
                return "";

            if (bVerbosity > bLogVerbosity)
                return "";

            if (!bLogInit)
                Init();

            DateTime dtNow = DateTime.Now;
            // The target sits under LogImgPath, named with the DATEFORMAT_FILE timestamp of this
            // call, an underscore and strFilename.
            String strFilePath = LogImgPath + "\\" + String.Format(DATEFORMAT_FILE, dtNow) + "_" + strFilename;

            LogItemBinary logitem = new LogItemBinary();

            logitem.Verbosity = bVerbosity;
            logitem.CurrentDateTime = String.Format(DATEFORMAT_LOG, dtNow);
            logitem.Buffer = bBufferFile;
            logitem.FilePath = strFilePath;

            SpinWait.SpinUntil(() => Interlocked.CompareExchange(ref usingResourceSchedule, LOCK, UNLOCK) == UNLOCK);
            LstLogObjectSchedule.Add(logitem);
            Interlocked.Exchange(ref usingResourceSchedule, UNLOCK);

            // Returns the path the file will have. The scheduler writes it later, and
            // WriteToLogBinary skips it if a file already exists at that path.
            return strFilePath;
        }

        //==================================================================================================
        /// <summary>
        /// Metodo utilizzato per scrivere un buffer all'interno del file di log. 
        /// Nell'output vengono riportati: il valore esadecimale del byte + la rappresentazione del char.
        /// </summary>        
        /// <param name="strMainClassName">Nome della classe+metodo dove viene chiamato il writebuffer</param>        
        /// <param name="bVerbosity">Verbosity con cui scrivere il contenuto del buffer</param>
        /// <param name="strTitle">Titolo associato al buffer</param>
        /// <param name="bBuffer">Buffer da stampare</param>
        /// <param name="iOffset">Offset di partenza sul buffer</param>
        /// <param name="ibBufferSize">Numero di bytes da stampare a partire dall'offset indicato</param>
        public static void WriteBuffer(string strMainClassName, byte bVerbosity, string strTitle, byte[] bBuffer, Int32 iOffset, Int32 ibBufferSize)
        {
            string strIndent = "";
            // Each dump row holds 16 bytes.
            int bCharXrow = 16;
            int spacefill = 5;

            if (bLogDestination == LOG_DISABLE)
                return;

            // A null buffer is ignored, but iOffset and ibBufferSize are not checked. iOffset +
            // ibBufferSize must not exceed bBuffer.Length, or the indexing below throws after the
            // title has been queued.
            if (bBuffer == null)
                return;

            if (bVerbosity > bLogVerbosity)
                return;

            if (!bLogInit)
                Init();

            //indentazione
            if (bVerbosity != DBGLVL_OFF)
                for (int i = 0; i < bVerbosity - 1; i++)
                    strIndent += LOGINDENT;

            DateTime dtNow = DateTime.Now;
            String strCurrentDateTime = String.Format(DATEFORMAT_LOG, dtNow);


            String strHEX = "";
            String strASCII = "";
            String strFillSpace = "";

            for (int j = 0; j < spacefill; j++)
            {
                strFillSpace += "\t";
            }

            //conversione esadecimale
            UTF8Encoding utf8 = new UTF8Encoding();

            // The title records the requested byte count, for example "RX(20 Bytes)".
            strTitle = String.Format("{0}({1} Bytes)", strTitle, ibBufferSize);
            String strMsg = String.Format("[{0}]{1}", strMainClassName, strIndent + strTitle);

            // The title line is queued first, then each row, and all of them share this one
            // timestamp.
            LogItemText logitem = new LogItemText();
            logitem.Verbosity = bVerbosity;
            logitem.CurrentDateTime = strCurrentDateTime;
            logitem.LogMessage = strMsg;

            SpinWait.SpinUntil(() => Interlocked.CompareExchange(ref usingResourceSchedule, LOCK, UNLOCK) == UNLOCK);
            LstLogObjectSchedule.Add(logitem);
            Interlocked.Exchange(ref usingResourceSchedule, UNLOCK);

            String HEX, ASCII;
            String fillspace = "     ";

            for (int i = 0; i < ibBufferSize; i++)
            {
                // Each byte becomes two uppercase hex digits plus a space. Bytes 32 to 127 are
                // shown as their UTF-8 decoded character and all others as '.'.
                HEX = String.Format("{0:X2}", bBuffer[i + iOffset]);

                if (bBuffer[i + iOffset] >= 32 && bBuffer[i + iOffset] <= 127)
                    ASCII = String.Format("{0}", utf8.GetString(bBuffer, i + iOffset, 1));
                else
                    ASCII = ".";

                strHEX += HEX + " ";
                strASCII += ASCII;

                // A full row of 16 bytes is queued as the hex, five spaces, then the characters,
                // and both accumulators then start again.
                if (strASCII.Length == bCharXrow)
                {
                    logitem = new LogItemText();
                    logitem.Verbosity = bVerbosity;
                    logitem.CurrentDateTime = strCurrentDateTime;
                    logitem.LogMessage = strHEX + fillspace + strASCII;

                    SpinWait.SpinUntil(() => Interlocked.CompareExchange(ref usingResourceSchedule, LOCK, UNLOCK) == UNLOCK);
                    LstLogObjectSchedule.Add(logitem);
                    Interlocked.Exchange(ref usingResourceSchedule, UNLOCK);

                    strHEX = "";
                    strASCII = "";
                }
            }
            // Pads the last partial row with three spaces per missing byte so its character column
            // lines up. For example, 20 bytes leave 4 in the last row, which adds 12 × 3 = 36
            // spaces.
            if (strHEX.Length > 0)
            {
                for (int i = strASCII.Length; i < bCharXrow; i++)
                {
                    fillspace += "   ";
                }
                logitem = new LogItemText();
                logitem.Verbosity = bVerbosity;
                logitem.CurrentDateTime = strCurrentDateTime;
                logitem.LogMessage = strHEX + fillspace + strASCII;

                SpinWait.SpinUntil(() => Interlocked.CompareExchange(ref usingResourceSchedule, LOCK, UNLOCK) == UNLOCK);
                LstLogObjectSchedule.Add(logitem);
                Interlocked.Exchange(ref usingResourceSchedule, UNLOCK);
            }
        }
        #endregion

        #region WRITE to Log
        //==================================================================================================
        /// <summary>
        /// Scrittura ufficiale nei files come l'ultima parte della linea
        /// </summary>
        //==================================================================================================
        private static void WriteToLogBinary(LogItemBinary[] logitems)
        {
            foreach (LogItemBinary logitem in logitems)
            {
                try
                {
                    // An existing file is never overwritten. A failed write is skipped without
                    // notice, so one bad path does not stop the rest of the batch.
                    if (!File.Exists(logitem.FilePath))
                        File.WriteAllBytes(logitem.FilePath, logitem.Buffer);
                }
                catch (Exception) { }
            }
        }

        //==================================================================================================
        /// <summary>
        /// Scrittura ufficiale nei files come l'ultima parte della linea
        /// </summary>
        //==================================================================================================
        private static void WriteToLogText(LogItemText[] logitems)
        {
            // One timestamp serves both the archive name and the header of the new file.
            DateTime dtNow = DateTime.Now;

            if (bLogDestination == LOG_TOFILE)
            {
                //Controllo dimensione file, se vado oltre la dimensione massima cancello i vecchi file archiviati troppo vecchi,
                //quindi rinomino il file corrente come archivio e ne inizio uno nuovo.
                //Un errore di rotazione o di creazione viene ignorato e il blocco si scrive comunque.
                try
                {
                    // Rotation example: once comm.log reaches MAXLOGFILESIZE bytes, old archives
                    // are pruned and the file is renamed to "[yyyy-MM-dd HH-mm-ss.fff]_comm.lob"
                    // in the same folder, so the check below then creates a fresh comm.log.
                    if (File.Exists(LogFilePath) && new FileInfo(LogFilePath).Length >= MAXLOGFILESIZE)
                    {
                        CheckLogFilesFolder();

                        String strNewFile = "";
                        strNewFile = LogFolder + "\\" + String.Format(DATEFORMAT_FILE, dtNow) + "_" + FILENAME_LOB;
                        File.Move(LogFilePath, strNewFile);
                    }

                    // A newly created file gets the LogInit header before any logged lines.
                    if (!File.Exists(LogFilePath))
                    {
                        using (StreamWriter sw = File.CreateText(LogFilePath))
                        {
                            String strCurrentDateTime = String.Format(DATEFORMAT_LOG, dtNow);
                            LogInit(sw, strCurrentDateTime);
                        }
                    }
                }
                catch (Exception) { }

                try
                {
                    using (StreamWriter sw = File.AppendText(LogFilePath))
                    {
                        foreach (LogItemText logitem in logitems)
                        {
                            // An empty message produces a blank line without a timestamp.
                            if (string.IsNullOrEmpty(logitem.LogMessage))
                                sw.WriteLine(""); //empty line
                            else
                                sw.WriteLine(logitem.CurrentDateTime + logitem.LogMessage);
                        }
                    }
                }
                catch (Exception) { }
            }
            else if (bLogDestination == LOG_TOVIDEO)
            {   
                // Each Trace call has its own try, so a failure drops only that line.
                foreach (LogItemText logitem in logitems)
                {
                    try
                    {
                        if (string.IsNullOrEmpty(logitem.LogMessage))
                            System.Diagnostics.Trace.WriteLine(""); //empty line
                        else
                            Trace.WriteLine(logitem.CurrentDateTime + logitem.LogMessage);
                    }
                    catch (Exception) { }
                }
            }
        }

        //==================================================================================================
        /// <summary>
        /// Scrive l'intestazione di un nuovo file log
        /// </summary>
        //==================================================================================================
        private static void LogInit(StreamWriter sw, string strCurrentDateTime)
        {
            sw.WriteLine(strCurrentDateTime + "=====================Log file succesfully created=====================");
            // The header records the executing assembly's location and version, then the path of
            // the process executable reported by GetModuleFileName.
            sw.WriteLine(String.Format(strCurrentDateTime + "App Path: {0}", Assembly.GetExecutingAssembly().Location));
            sw.WriteLine(String.Format(strCurrentDateTime + "App Version: {0}", Assembly.GetExecutingAssembly().GetName().Version.ToString()));

            StringBuilder sbApplicationPath = new StringBuilder(260); // MAX_PATH
            // A zero return means the call failed and the line is skipped. The 260-character
            // buffer is the classic MAX_PATH, so a longer path is cut short.
            if (GetModuleFileName(IntPtr.Zero, sbApplicationPath, sbApplicationPath.Capacity) != 0)
            {
                sw.WriteLine(String.Format(strCurrentDateTime + "Application Path: {0}", Path.GetFullPath(sbApplicationPath.ToString())));
            }

            // A blank line separates the header from the logged entries.
            sw.WriteLine("");
        }
        #endregion
    }


    /// <summary>
    /// Common part of every queued entry: the level and the timestamp, already formatted with
    /// DATEFORMAT_LOG when the write method was called.
    /// </summary>
    [Obfuscation(Feature = "preserve-identity")]
    class LogItem
    {
        #region PROPERTIES

        public byte Verbosity { get; set; }
        public string CurrentDateTime { get; set; }
        #endregion PROPERTIES
    }

    /// <summary>
    /// Binary entry: WriteToLogBinary writes the bytes as a single file at the full target path.
    /// </summary>
    [Obfuscation(Feature = "preserve-identity")]
    class LogItemBinary : LogItem
    {
        #region PROPERTIES
        public String FilePath { get; set; }
        public Byte[] Buffer { get; set; }
        #endregion
    }

    /// <summary>
    /// Text entry holding one output line; a null or empty LogMessage is written as a blank line.
    /// </summary>
    [Obfuscation(Feature = "preserve-identity")]
    class LogItemText : LogItem
    {
        #region PROPERTIES

        public String LogMessage { get; set; }
        #endregion PROPERTIES
    }
}
