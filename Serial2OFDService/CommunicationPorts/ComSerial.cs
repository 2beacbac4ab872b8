/*
 * Drives a serial port on the printer side. The settings are kept in fields and copied onto the
 * SerialPort each time OpenPort runs, and the port is opened only when its name is currently
 * listed by the system. WriteData and ReadData reopen the port on demand with the last stored
 * settings. ReadData collects incoming bytes in a buffer that persists between calls and returns
 * at most one frame per call, splitting where a four-byte header occurs a second time.
 * ListExtensions supplies the sub-sequence search used for that split.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO.Ports;

using Serial2OFDService.Events;

namespace Serial2OFDService.CommunicationPorts
{
    [System.Reflection.Obfuscation(Exclude = true, Feature = "preserve-name-binding")]
    class ComSerial
    {
        /// <summary>
        /// ClosePort is the only member here that raises this event; opening the port raises
        /// nothing.
        /// </summary>
        public event PortStatusEventHandler PortStatusChangedEvent
        {
            add
            {
                lock (portStatusChangedEventLock)
                {
                    portStatusChangedEvent += value;
                }
            }
            remove
            {
                lock (portStatusChangedEventLock)
                {
                    portStatusChangedEvent -= value;
                }
            }
        }
        private PortStatusEventHandler portStatusChangedEvent;
        private readonly object portStatusChangedEventLock = new object();
        protected virtual void OnPortStatusChangedEvent(PortStatusEventArgs e)
        {
            //Make a temporary copy of the event to avoid possibility of a race condition if the last subscriber unsubscribes immediately after the null check and before the event is raised.
            PortStatusEventHandler handler;
            lock (portStatusChangedEventLock)
            {
                handler = portStatusChangedEvent;
            }
            if (handler != null)
            {
                // Handlers run synchronously on the caller's thread, after the lock has been
                // released.
                handler(this, e);
            }
        }


        /// <summary>
        /// Holds bytes that have been read from the port but not yet returned; it survives across
        /// ReadData calls, so a second frame read in the same burst is returned by the next call.
        /// </summary>
        private List<byte> internalBuffer = new List<byte>();

        /// <summary>
        /// Both timeouts, in milliseconds, are applied on every OpenPort; a write that cannot
        /// finish within 1 s raises TimeoutException, which WriteData logs and turns into false.
        /// </summary>
        const int READ_TIMEOUT = 1000;
        const int WRITE_TIMEOUT = 1000;

        /// <summary>
        /// Created once in the constructor and reused; its settings are changed only after OpenPort
        /// has closed it.
        /// </summary>
        SerialPort comPort;
        List<string> portNames;


        /// <summary>
        /// Defaults are 57600 baud, 8 data bits, no parity, one stop bit, no handshake, and DTR and
        /// RTS off; PortName starts empty, so OpenPort returns false until it is set.
        /// </summary>
        int _baudRate = 57600;
        Parity _parity = Parity.None;
        StopBits _stopBits = StopBits.One;
        int _dataBits = 8;
        string _portName = string.Empty;
        Handshake _handshake = Handshake.None;

        bool _dtr = false;
        bool _rts = false;


        public ComSerial()
        {
            this.comPort = new SerialPort();
        }

        #region GETTER AND SETTER ACCESS

        public bool IsOpened
        {
            get
            {
                if (comPort != null)
                    return this.comPort.IsOpen;

                return false;
            }
        }

        /// <summary>
        /// The setters only store values, which reach the SerialPort at the next OpenPort.
        /// </summary>
        public int BaudRate
        {
            get { return this._baudRate; }
            set { this._baudRate = value; }
        }

        public Parity Parity
        {
            get { return this._parity; }
            set { this._parity = value; }
        }
        public StopBits StopBits
        {
            get { return this._stopBits; }
            set { this._stopBits = value; }
        }

        public int DataBits
        {
            get { return this._dataBits; }
            set { this._dataBits = value; }
        }

        public string PortName
        {
            get { return this._portName; }
            set { this._portName = value; }
        }

        public Handshake HandshakeProp
        {
            get { return this._handshake; }
            set { this._handshake = value; }
        }

        public bool Dtr
        {
            get { return this._dtr; }
            set { this._dtr = value; }
        }

        public bool Rts
        {
            get { return this._rts; }
            set { this._rts = value; }
        }


        #endregion 


        /// <summary>
        /// Open connection with params provide by caller
        /// </summary>
        /// <param name="baudRate"></param>
        /// <param name="dataBits"></param>
        /// <param name="stopBits"></param>
        /// <param name="parity"></param>
        /// <param name="portName"></param>
        /// <param name="handshake"></param>
        /// <param name="dtr"></param>
        /// <param name="rts"></param>
        /// <returns></returns>
        internal bool OpenPort(int baudRate, int dataBits, StopBits stopBits, Parity parity, string portName, Handshake handshake, bool dtr, bool rts)
        {
            if (comPort.IsOpen)
                comPort.Close();

            this._baudRate = baudRate;
            this._dataBits = dataBits;
            this._stopBits = stopBits;
            this._parity = parity;
            this._portName = portName;
            this._handshake = handshake;

            this._dtr = dtr;
            this._rts = rts;

            // Every setting is stored before delegating, so later reopenings from WriteData and
            // ReadData reuse them.
            return this.OpenPort();
        }

        /// <summary>
        /// Open connection in open mode with last params set
        /// </summary>
        /// <returns></returns>
        internal bool OpenPort()
        {
            LogComm.Write(LogComm.MFNAMECLASS(), LogComm.VERBOSITY_FUNCTIONS, "ComSerial.OpenPort Begin");

            bool result;
            // The list of port names present is refreshed on every open, so a device attached
            // since the last attempt is accepted.
            this.portNames = new List<string>(SerialPort.GetPortNames());
            result = false;
 
            try
            {
                // The port is closed first because SerialPort throws InvalidOperationException
                // when PortName is changed while it is open.
                if (this.comPort.IsOpen)
                    this.comPort.Close();


                //UPDATE CURRENT SETUP
                this.comPort.BaudRate = this._baudRate;
                this.comPort.DataBits = this._dataBits;
                this.comPort.StopBits = this._stopBits;
                this.comPort.Parity = this._parity;
                this.comPort.PortName = this._portName;
                this.comPort.Handshake = this._handshake;
                this.comPort.DtrEnable = this._dtr;
                this.comPort.RtsEnable = this._rts;

                this.comPort.ReadTimeout = READ_TIMEOUT;
                this.comPort.WriteTimeout = WRITE_TIMEOUT;

                // Checked after the settings are applied: an empty name, or one missing from
                // GetPortNames, gives false and leaves the port closed, and this early return
                // skips the end-of-call log.
                if (string.IsNullOrEmpty(this.comPort.PortName) || !this.portNames.Contains(this.comPort.PortName))
                    return false;

                //OPEN PORT
                this.comPort.Open();
                result = true;
                
            }
            catch (InvalidOperationException invOpEx)
            {
                // Open failures, such as a port held by another process
                // (UnauthorizedAccessException below) or an invalid setting value, are logged in
                // these catches, and the caller sees only false.
                LogComm.Write(LogComm.MFNAMECLASS(), LogComm.VERBOSITY_ERRORS, "Error (" + invOpEx.Message + ")");           
            }
            catch (ArgumentOutOfRangeException argOutOfRangeEx)
            {
                LogComm.Write(LogComm.MFNAMECLASS(), LogComm.VERBOSITY_ERRORS, "Error (" + argOutOfRangeEx.Message + ")");
            }
            catch (ArgumentException argEx)
            {
                LogComm.Write(LogComm.MFNAMECLASS(), LogComm.VERBOSITY_ERRORS, "Error (" + argEx.Message + ")");
            }
            catch (System.IO.IOException ioEx)
            {
                LogComm.Write(LogComm.MFNAMECLASS(), LogComm.VERBOSITY_ERRORS, "Error (" + ioEx.Message + ")");
            }
            catch (UnauthorizedAccessException unauthaEx)
            {
                LogComm.Write(LogComm.MFNAMECLASS(), LogComm.VERBOSITY_ERRORS, "Error (" + unauthaEx.Message + ")");
            }
            catch (Exception Ex)
            {
                LogComm.Write(LogComm.MFNAMECLASS(), LogComm.VERBOSITY_ERRORS, "Error (" + Ex.Message + ")");
            }

            LogComm.Write(LogComm.MFNAMECLASS(), LogComm.VERBOSITY_FUNCTIONS, String.Format("ComSerial.OpenPort End with result {0}", result));

            return result;
        }


        /// <summary>
        /// Close connection
        /// </summary>
        /// <returns></returns>
        internal bool ClosePort()
        {
            LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_FUNCTIONS, "ComSerial.ClosePort Begin");

            bool result = false;

            try
            {
                if (this.comPort.IsOpen)
                    this.comPort.Close();

                result = true;

                // Closed is raised even when the port was not open.
                this.OnPortStatusChangedEvent(new PortStatusEventArgs(PortStatusEventArgs.StatusType.Closed));
            }
            catch (Exception Ex)
            {
                LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_ERRORS, "Error (" + Ex.Message + ")");
            }

            LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_FUNCTIONS, String.Format("ComSerial.ClosePort End with result {0}", result));

            return result;
        }

        /// <summary>
        /// Write data into connection
        /// </summary>
        /// <returns>returns false for any error</returns>
        internal bool WriteData(byte[] msg)
        {
            bool result;

            if (msg != null)
            {
                LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_FUNCTIONS, String.Format("ComSerial.WriteData Begin with data length '{0}'", msg.Length));

                string trace = string.Empty;

                for (int a = 0; a < msg.Length; a++)
                {
                    trace += string.Format("[{0:X2}]", msg[a]);
                }

                if (trace.Length > 0)
                {
                    LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_VERBOSE, String.Format("ComSerial.WriteData Begin with data {0}", trace));
                }
            }
            else
            {
                LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_FUNCTIONS, "ComSerial.WriteData Begin with null data");
            }

            result = false;

            // The port is reopened with the stored settings when closed; if it stays closed, Write
            // throws InvalidOperationException and the method returns false. A null msg fails at
            // msg.Length and is handled by the last catch.
            if (!this.comPort.IsOpen)
                this.OpenPort();

            try
            {
                this.comPort.Write(msg, 0, msg.Length);
                result = true;
            }
            catch (InvalidOperationException invOpEx)
            {
                LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_ERRORS, "Error (" + invOpEx.Message + ")");
            }
            catch (ArgumentNullException argNullEx)
            {
                LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_ERRORS, "Error (" + argNullEx.Message + ")");
            }
            catch (TimeoutException timeEx)
            {
                LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_ERRORS, "Error (" + timeEx.Message + ")");
            }
            catch (Exception Ex)
            {
                LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_ERRORS, "Error (" + Ex.Message + ")");
            }

            LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_FUNCTIONS, String.Format("ComSerial.WriteData End with result {0}", result));

            return result;
        }




        /// <summary>
        /// Read data from connection
        /// </summary>
        /// <returns>received bytes up to the next command header, empty when nothing arrived</returns>
        internal byte[] ReadData()
        {
            LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_FUNCTIONS, "ComSerial.ReadData Begin");

            // When the port stays closed the read loops are skipped, but bytes already in
            // internalBuffer are still split and returned.
            if (!this.comPort.IsOpen)
                this.OpenPort();

            List<byte> rawBuffer = new List<byte>();

            DateTime time = DateTime.Now;

            string traceRx = string.Empty;
            string tracehexRx = string.Empty;

            int startOFDCMD = -1; //Header 2A 08 41 0A
            int endOFDCMD = -1;

            // Bytes are read one at a time with a 10 ms pause after each, so 50 bytes already
            // waiting take at least 500 ms to drain; the loop stops as soon as the driver buffer
            // is momentarily empty.
            while (this.comPort.IsOpen && this.comPort.BytesToRead > 0)
            {
                byte datag = Convert.ToByte(this.comPort.ReadByte());
                this.internalBuffer.Add(datag);

                System.Threading.Thread.Sleep(10);
            }


            // Whenever anything is buffered, including leftovers from an earlier call, the method
            // waits 150 ms and drains again to collect the rest of a burst.
            if (internalBuffer.Count > 0)
            {
                System.Threading.Thread.Sleep(150);

                while (this.comPort.IsOpen && this.comPort.BytesToRead > 0)
                {
                    byte datag = Convert.ToByte(this.comPort.ReadByte());
                    this.internalBuffer.Add(datag);

                    System.Threading.Thread.Sleep(10);
                }
            }


            for (int a = 0; a < this.internalBuffer.Count; a++)
            {
                tracehexRx += string.Format("[{0:X2}]", this.internalBuffer[a]);
            }
                        

            // Finds the first header, then searches for another one starting one byte later; with
            // no first header the first result is -1, the second search starts at 0 and also finds
            // nothing.
            startOFDCMD = ListExtensions.SubListIndex(this.internalBuffer, 0, new List<byte> { 0x2A, 0x08, 0x41, 0x0A } );
            endOFDCMD = ListExtensions.SubListIndex(this.internalBuffer, startOFDCMD + 1, new List<byte> { 0x2A, 0x08, 0x41, 0x0A });

            // Example: for the buffer 2A 08 41 0A 11 22 2A 08 41 0A 33, start is 0 and end is 6,
            // so bytes 0 to 5 are returned and 2A 08 41 0A 33 stays for the next call; any bytes
            // before the first header go out with the first frame.
            if (endOFDCMD > -1)
            {
                LogComm.Write(LogComm.MFNAMECLASS(), LogComm.VERBOSITY_VERBOSE, String.Format("firstHeaderIndex: {0} secondHeaderIndex: {1}", startOFDCMD, endOFDCMD));

                // Skip(0).Take(endOFDCMD) takes the first endOFDCMD bytes, which are the same
                // bytes RemoveRange deletes on the next line.
                rawBuffer.AddRange(this.internalBuffer.Skip(0).Take(endOFDCMD).ToArray());
                this.internalBuffer.RemoveRange(0, endOFDCMD);
            }
            else
            {
                // With zero headers or one, everything buffered is returned and the buffer is
                // emptied, including a frame that may still be incomplete.
                rawBuffer.AddRange(this.internalBuffer.ToArray());
                this.internalBuffer.Clear();
            }

            for (int a = 0; a < rawBuffer.Count; a++)
            {
                traceRx += string.Format("[{0:X2}]", rawBuffer[a]);
            }


            LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_FUNCTIONS, String.Format("ComSerial.ReadData End with result length {0}", rawBuffer.Count));

            // The first trace shows everything held this call, leftovers included; the second
            // shows only the bytes being returned.
            if (tracehexRx.Length > 0)
            {
                LogComm.Write(LogComm.MFNAMECLASS(), LogComm.VERBOSITY_VERBOSE, String.Format("ComSerial.ReadData -> bytes from printer: {0}", tracehexRx));
            }

            if (traceRx.Length > 0)
            {
                LogComm.Write(LogComm.MFNAMECLASS(), LogComm.VERBOSITY_VERBOSE, String.Format("ComSerial.ReadData -> bytes to OFD: {0}", traceRx));
            }


            return rawBuffer.ToArray();
        }
    }


    /// <summary>
    /// Holds the sub-sequence search that ComSerial.ReadData uses to locate frame headers.
    /// </summary>
    public static class ListExtensions
    {
        /// <summary>
        /// Returns the index of the first occurrence of sublist in list at or after start, or -1
        /// when there is none; elements are compared with Equals, and an empty sublist matches at
        /// start whenever start is no greater than list.Count.
        /// </summary>
        public static int SubListIndex<T>(this IList<T> list, int start, IList<T> sublist)
        {
            // The bound stops where sublist no longer fits: for a list of 11 and a sublist of 4, i
            // runs up to 7, so list[i + j] stays in range.
            for (int i = start; i < list.Count - sublist.Count + 1; i++)
            {
                int j = 0;
                while (j < sublist.Count && sublist[j].Equals(list[i + j])) j++;

                if (j == sublist.Count) return i;
            }

            return -1;
        }
    }
}
