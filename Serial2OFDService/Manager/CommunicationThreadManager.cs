/*
 * Bridges a serial printer port and a networked OFD peer. A background thread reads frames from
 * the printer, sends each one to the OFD over TCP, waits for the reply and writes the reply back
 * to the printer. PortPrinter and PortOFD must be assigned before StartCommunication, which opens
 * the serial port and starts the thread; Disconnect stops the thread and closes both ports. When
 * GlobalConst.COM_COMMUNICATION_PRINTER_OFD_ASYNC is set, each frame passes through
 * queueWriteToOFD and a private event handled by ManageOFDTx; otherwise the thread does the
 * exchange inline. In both modes frames are handled one at a time on the reader thread, because
 * the event is raised synchronously.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;

using Serial2OFDService.Events;
using Serial2OFDService.CommunicationPorts;

namespace Serial2OFDService.Manager
{
    [System.Reflection.Obfuscation(Exclude = true, Feature = "preserve-identity")]
    public class CommunicationThreadManager
    {
        internal ComSerial PortPrinter { get; set; }
        internal ComEthernet PortOFD { get; set; }

        /// <summary>
        /// The single reader thread; ManageThreads creates it and Disconnect aborts it.
        /// </summary>
        private System.Threading.Thread threadManagePrinterRx = null;
        
        public bool PortPrinterIsConnected
        {
            get { return (this.PortPrinter == null ? false : this.PortPrinter.IsOpened); }
        }

        public string PortPrinterDescription
        {
            get
            {
                if (this.PortPrinter != null)
                {
                    return string.Format("PortName:{0} BaudRate:{1} Handshake:{2} DataBits:{3} Parity:{4} StopBits:{5}", 
                                        this.PortPrinter.PortName, this.PortPrinter.BaudRate, this.PortPrinter.HandshakeProp,
                                        this.PortPrinter.DataBits, this.PortPrinter.Parity, this.PortPrinter.StopBits) ;
                }

                return "PortPrinter is null or empty";

            }
        }

          
        public bool PortOFDIsConnected
        {
            get { return (this.PortOFD == null ? false : this.PortOFD.Connected) ; }
        }

        public string PortOFDDescription
        {
            get { return (this.PortOFD == null ? "PortOFD is null or empty" : string.Format("Address:{0} Port:{1}", this.PortOFD.Address, this.PortOFD.Port)); }
        }


        /// <summary>
        /// Raised by the reader thread right after a frame is enqueued; the constructor subscribes
        /// ManageOFDTx, so that handler runs on the reader thread inside the raise.
        /// </summary>
        private event EventHandler<DataToWriteEventArgs> EventDataToWriteToOFD;
       
        private ConcurrentQueue<byte[]> queueWriteToPrinter = new ConcurrentQueue<byte[]>();
        /// <summary>
        /// Filled by the reader thread in async mode and drained one item per event by ManageOFDTx.
        /// </summary>
        private ConcurrentQueue<byte[]> queueWriteToOFD = new ConcurrentQueue<byte[]>();

        private DateTime timeLastPrinterRx = DateTime.Now;
        private DateTime timeLastPrinterTx = DateTime.Now;


        public CommunicationThreadManager()
        {
            //ENABLE ASYNC MODE
            this.EventDataToWriteToOFD += this.ManageOFDTx;
        }


        private void ManageThreads(string strPrinterIdentify, string strOFDIdentify)
        {
            // As a background thread it does not keep the process alive, and it runs at Highest
            // priority; for a printer on COM3 at 57600 baud its name is PrinterRx_PRN_COM3_57600.
            this.threadManagePrinterRx = new System.Threading.Thread(this.ThreadManagePrinterRx);
            this.threadManagePrinterRx.Name = "PrinterRx_" + strPrinterIdentify;
            this.threadManagePrinterRx.IsBackground = true;
            this.threadManagePrinterRx.Priority = System.Threading.ThreadPriority.Highest;

            this.threadManagePrinterRx.Start();
        }


        public bool StartCommunication()
        {
            // PortPrinter and PortOFD must be set before this call, otherwise these lines throw
            // NullReferenceException.
            string identifyPrinter = string.Format("PRN_{0}_{1}", this.PortPrinter.PortName, this.PortPrinter.BaudRate);
            string identifyOFD = string.Format("OFD:{0}_{1}", this.PortOFD.Address, this.PortOFD.Port);

            this.PortPrinter.OpenPort();

            this.ManageThreads(identifyPrinter, identifyOFD);
            // Returns true even when OpenPort failed, because the reader thread keeps retrying the
            // open every 100 ms.
            return true;
        }

        public void Connect()
        {
            this.PortPrinter.OpenPort();
        }

        public void Disconnect()
        {
            try
            {
                // The thread is aborted before the ports are closed, so it stops using them first;
                // each step has its own catch, so a failure in one does not skip the others.
                if (this.threadManagePrinterRx != null)
                    this.threadManagePrinterRx.Abort();
            }
            catch(Exception Ex)
            {
                LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_ERRORS, "Error (" + Ex.Message + ")");
            }       

            try
            {
                if (this.PortPrinter != null)
                    this.PortPrinter.ClosePort();                

                this.PortPrinter = null;
            }
            catch (Exception Ex)
            {
                LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_ERRORS, "Error (" + Ex.Message + ")");
            }

            try
            {
                if (this.PortOFD != null)
                    this.PortOFD.CloseConnection();
               
                // Both ports are nulled, so new port objects must be assigned before
                // StartCommunication is called again.
                this.PortOFD = null;
            }
            catch (Exception Ex)
            {
                LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_ERRORS, "Error (" + Ex.Message + ")");
            }
        
        
        }

        private void ManagePrinterTx(object sender, DataToWriteEventArgs dataw)
        {
            try
            {
                if (this.queueWriteToPrinter.Count > 0)
                {
                    byte[] data = null;
                    this.queueWriteToPrinter.TryDequeue(out data);

                    if (data != null && data.Length > 0)
                    {
                        this.PortPrinter.WriteData(data);
                        LogComm.Write(LogComm.MFNAMECLASS(), LogComm.VERBOSITY_DATA, "OFD to Printer: Data Size " + data.Length);
                    }
                }
            }
            catch(Exception Ex)
            {
                LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_ERRORS, "Error (" + Ex.Message + ")");
            }
        }

        private void ManageOFDTx(object sender, DataToWriteEventArgs dataw)
        {
            try
            {
                if (this.queueWriteToOFD.Count > 0)
                {
                    byte[] data = null;
                    byte[] rxData = null;

                    // One item is dequeued per event; the reader enqueues exactly one frame before
                    // each raise, so this normally takes the frame just read.
                    this.queueWriteToOFD.TryDequeue(out data);
                    if (data != null && data.Length > 0)
                    {
                        if (!this.PortOFD.Connected)
                            this.PortOFD.Connect();

                        this.PortOFD.WriteData(data);
                        LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_DATA, "Printer to OFD: Data Size " + data.Length);

                        rxData = this.PortOFD.ReadData();
                        LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_DATA, "OFD to Printer: Data Size " + rxData.Length);

                        //FIX: With Connected socket is not able to create new data :|
                        if (rxData.Length > 0)
                            this.PortOFD.CloseConnection();
                        
                        // The reply is forwarded even when empty, which writes zero bytes; the
                        // connection is closed only when a reply arrived, so after a silent OFD
                        // the next frame reuses the open socket.
                        this.PortPrinter.WriteData(rxData);                        
                    }
                }
            }
            catch(Exception Ex)
            { 
                LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_ERRORS, "Error (" + Ex.Message + ")");
            }         
        }


        private void ThreadManagePrinterRx()
        {
            byte[] data = null;
            byte[] rxData = null;

            // Counts consecutive non-empty reads up to 11 and then wraps to 0, and any empty read
            // resets it; the loop sleeps 10 ms only when the count is 0, so under steady traffic
            // it sleeps on every twelfth read and after each empty read.
            int consecutiveEmptyReads = 0;

            while (true)
            {
                if (this.PortPrinter.IsOpened)
                {
                    try
                    {                      
                        data = this.PortPrinter.ReadData();
                        
                        if (data.Length > 0)
                        {
                            if (consecutiveEmptyReads < 0 || consecutiveEmptyReads > 10)
                                consecutiveEmptyReads = 0;
                            else
                                consecutiveEmptyReads++;
                        }
                        else
                            consecutiveEmptyReads = 0;                        

                        if (data != null && data.Length > 0)
                        {
                            if (GlobalConst.COM_COMMUNICATION_PRINTER_OFD_ASYNC)
                            {
                                this.queueWriteToOFD.Enqueue(data);
                                EventHandler<DataToWriteEventArgs> EventDataToWriteToOFDCopy = this.EventDataToWriteToOFD;

                                if (EventDataToWriteToOFDCopy != null)
                                {
                                    DataToWriteEventArgs e = new DataToWriteEventArgs(data);
                                    EventDataToWriteToOFDCopy(this, e);
                                }
                            }
                            else
                            {
                                // Synchronous exchange: connect, send, wait for the reply and then
                                // always close, so each frame uses its own TCP connection.
                                if (!this.PortOFD.Connected)
                                    this.PortOFD.Connect();


                                // Starts empty, so an IOException during the exchange still leaves
                                // an array to forward, which sends zero bytes to the printer.
                                rxData = new byte[0];
                                try
                                {
                                    this.PortOFD.WriteData(data);
                                    LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_VERBOSE, "Printer to OFD: Data Size " + data.Length);

                                    rxData = this.PortOFD.ReadData();
                                    LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_VERBOSE, "OFD to Printer: Data Size " + rxData.Length);
                                }
                                catch (System.IO.IOException Ex)
                                {
                                    LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_ERRORS, "Error (" + Ex.Message + ")");
                                }

                                this.PortOFD.CloseConnection();

                                this.PortPrinter.WriteData(rxData);
                            }

                            // Recorded after a frame has been handled, in either mode.
                            this.timeLastPrinterTx = System.DateTime.Now;
                        }

                        //Avoid processor consuption during NO TX/RX printer activity
                        if (consecutiveEmptyReads == 0)
                        {
                            System.Threading.Thread.Sleep(10);
                        }                       
                    }
                    catch (Exception Ex)
                    {
                        // A failure in one cycle is logged and the loop continues; Abort still
                        // ends it, since ThreadAbortException is raised again when the catch block
                        // ends.
                        LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_ERRORS, "Error (" + Ex.Message + ")");
                    }
                }
                else
                {
                    // While the port is closed, the thread retries OpenPort every 100 ms with the
                    // stored settings.
                    System.Threading.Thread.Sleep(100);
                    this.PortPrinter.OpenPort();
                }
            }
        }
    }
}
