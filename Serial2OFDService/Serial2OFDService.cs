/*
 * Windows service that holds a CommunicationThreadManager whose OFD port is Ethernet and whose
 * printer port is serial, and that can answer a local UI over a named pipe. The constructor sets
 * Log and LogComm to file output at their default level. OnStart reports start-pending, builds and
 * starts the connections from GlobalConst settings, opens the pipe server when UI communication is
 * enabled, and then reports running. Each pipe connection carries one question: the callback reads
 * it, GenerateOutMessage builds the answer, and the pipe is closed and recreated for the next
 * client. OnStop releases the connections and replaces the pipe server, and OnShutdown runs
 * OnStop.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.IO.Ports;
using System.Threading;
using System.Net.Sockets;
using System.Diagnostics;
using System.Configuration;
using System.Reflection;
using Microsoft.Win32;
using System.Reflection.Emit;
using Serial2OFDService.CommunicationPorts;
using Serial2OFDInterface.Messages;
using Serial2OFDInterface;
using System.IO.Pipes;
using Serial2OFDService.Manager;
using Serial2OFDService.Tools;
using System.Net.NetworkInformation;

namespace Serial2OFDService
{
    [Obfuscation(Feature = "preserve-identity")]
    public class Serial2OFDService : ServiceBase
    {
        /// <summary>
        /// Created anew by each LoadConnections call and cleared by ReleaseConnections;
        /// GenerateOutMessage reads its port state for Q_GETCONNINFO.
        /// </summary>
        public CommunicationThreadManager deviceCommunication { get; set; }
        
        ServiceStatusManager ssmanager;
        /// <summary>
        /// Current pipe server instance. Each callback closes it, and CreateServerPipe assigns a
        /// new one through its ref parameter.
        /// </summary>
        private NamedPipeServerStream pipeServer;
        private IAsyncResult lastAsyncResult;
        /// <summary>
        /// Kept so that every recreated pipe uses the same callback.
        /// </summary>
        private AsyncCallback asyncCBConnection;



        #region PUBLIC METHODS

        public Serial2OFDService()
        {
            InitializeComponent();
            // Both loggers are set to file output at their default level before anything is
            // logged.
            Log.BLogDestination = Log.LOG_TOFILE;
            Log.BLogVerbosity = Log.VERBOSITY_DEFAULT;

            LogComm.BLogDestination = LogComm.LOG_TOFILE;
            LogComm.BLogVerbosity = LogComm.VERBOSITY_DEFAULT;

            ssmanager = new ServiceStatusManager(ServiceHandle);
        }


        /// <summary>
        /// Comando di avvio del servizio
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            Log.Write(Log.MFNAMECLASS(), Log.VERBOSITY_FUNCTIONS, "Begin");
            // Start-pending is reported before the connections are built, and running only after
            // the pipe server has been created.
            ssmanager.SetStatus(ServiceStatusManager.ServiceState.SERVICE_START_PENDING);
            LoadConnections();
            
            // The pipe server exists only when this flag is set, and OnStop checks the same flag
            // before touching it.
            if (GlobalConst.COM_COMMUNICATION_ENABLE_UI_COMMUNICATION)
            {
                asyncCBConnection = WaitForMessageConnectionCallBack;
                lastAsyncResult = Serial2OFDInterface.Pipes.CreateServerPipe(ref pipeServer, asyncCBConnection);
            }
            ssmanager.SetStatus(ServiceStatusManager.ServiceState.SERVICE_RUNNING);
            
            Log.Write(Log.MFNAMECLASS(), Log.VERBOSITY_FUNCTIONS, "End");
        }

        /// <summary>
        /// Comando di interruzione servizio
        /// N.B.: Eliminato comando di interruzione timer
        /// </summary>
        protected override void OnStop()
        {
            Log.WriteFlush(Log.MFNAMECLASS(), Log.VERBOSITY_FUNCTIONS, "Begin");

            Log.WriteFlush(Log.MFNAMECLASS(), Log.VERBOSITY_VERBOSE, "Kill Timer");            
            ReleaseConnections();
            
            if (GlobalConst.COM_COMMUNICATION_ENABLE_UI_COMMUNICATION)
            {
                try
                {
                    // An error closing the old pipe is logged and does not stop a new server pipe
                    // from being created afterwards.
                    pipeServer.Dispose();
                    pipeServer.Close();
                    pipeServer = null;
                }
                catch (Exception ex)
                {
                    LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_ERRORS, "Error (" + ex.Message + ")");
                }
                lastAsyncResult = Serial2OFDInterface.Pipes.CreateServerPipe(ref pipeServer, asyncCBConnection);
            }

            Log.WriteFlush(Log.MFNAMECLASS(), Log.VERBOSITY_FUNCTIONS, "End");
        }

        protected override void OnShutdown()
        {
            Log.Write(Log.MFNAMECLASS(), Log.VERBOSITY_FUNCTIONS, "Begin");
            
            // Shutdown takes the same release path as a stop.
            OnStop();

            Log.Write(Log.MFNAMECLASS(), Log.VERBOSITY_FUNCTIONS, "End");
        }

        void LoadConnections()
        {
            // Releasing first means a repeated call does not leave an earlier manager running.
            ReleaseConnections();

            //Istanzio la componente di gestione dei thread di connessione
            // Qui si definiscono le porte di uscita per le componenti di comunicazione
            deviceCommunication = new CommunicationThreadManager();
            // The OFD side connects over Ethernet to GlobalConst.OFDIp and OFDPort, and the
            // printer side is a serial port configured below before StartCommunication is called.
            deviceCommunication.PortOFD = new global::Serial2OFDService.CommunicationPorts.ComEthernet(GlobalConst.OFDIp, GlobalConst.OFDPort);
            deviceCommunication.PortPrinter = new global::Serial2OFDService.CommunicationPorts.ComSerial();

            deviceCommunication.PortPrinter.BaudRate = GlobalConst.PrinterBaudare;
            deviceCommunication.PortPrinter.PortName = GlobalConst.PrinterPortName;

            // Frame format: "8N1" means 8 data bits, no parity and 1 stop bit; "7O1" means 7 data
            // bits, odd parity and 1 stop bit. Any other text falls back to 8N1.
            switch (GlobalConst.PrinterPortConfig)
            {
                case "8N1":
                    deviceCommunication.PortPrinter.DataBits = 8;
                    deviceCommunication.PortPrinter.Parity = Parity.None;
                    deviceCommunication.PortPrinter.StopBits = StopBits.One;
                    break;
                case "7O1":
                    deviceCommunication.PortPrinter.DataBits = 7;
                    deviceCommunication.PortPrinter.Parity = Parity.Odd;
                    deviceCommunication.PortPrinter.StopBits = StopBits.One;
                    break;
                default:
                    deviceCommunication.PortPrinter.DataBits = 8;
                    deviceCommunication.PortPrinter.Parity = Parity.None;
                    deviceCommunication.PortPrinter.StopBits = StopBits.One;
                    break;
            }

            // Handshake code 1 selects RTS/CTS flow control; 0 and any other value select none.
            switch (GlobalConst.PrinterHandshake)
            {
                case 0:
                    deviceCommunication.PortPrinter.HandshakeProp = Handshake.None;
                    break;
                case 1:
                    deviceCommunication.PortPrinter.HandshakeProp = Handshake.RequestToSend;
                    break;
                default:
                    deviceCommunication.PortPrinter.HandshakeProp = Handshake.None;
                    break;
            }
            // Both modem control lines are asserted whatever the handshake setting is.
            deviceCommunication.PortPrinter.Rts = true;
            deviceCommunication.PortPrinter.Dtr = true;

            deviceCommunication.StartCommunication();
        }
        void ReleaseConnections()
        {
            // If Disconnect throws, the error is logged and deviceCommunication keeps the old
            // manager.
            if (deviceCommunication != null)
            {
                try
                {
                    deviceCommunication.Disconnect();
                    deviceCommunication = null;
                }
                catch (Exception ex)
                {
                    LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_ERRORS, "Error (" + ex.Message + ")");
                }
            }
        }

        /// <summary>
        /// per test in "console mode"...
        /// </summary>
        /// <param name="args"></param>
        public void TestStartupAndStop(string[] args)
        {
            // Runs the normal start path and then sleeps forever in 10-minute steps. OnStop is
            // never called in console mode, so the process ends only when it is closed or killed.
            OnStart(args);

            while (true)
            {
                Thread.Sleep(600000);
            }
        }
        #endregion PUBLIC METHODS

        #region PRIVATE METHODS
        /// <summary>
        /// Writes a value into the executable's appSettings and refreshes the cached section, so
        /// later ConfigurationManager.AppSettings reads see it. The key must already exist:
        /// Settings[key] is null for a missing key, and setting Value then throws.
        /// </summary>
        private void ChangeConfigValue(string keyToChange, string newValue)
        {
            System.Console.WriteLine("Value before modification: {0}", newValue);
            // Open App.Config of executable
            System.Configuration.Configuration config =
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
             // Update valore coinfigurazione
            config.AppSettings.Settings[keyToChange].Value = newValue;
            // Save configurazione
            config.Save();
            // Rinfresco sezione appsetting
            ConfigurationManager.RefreshSection("appSettings");

             // Force a config refresh
            string value = ConfigurationManager.AppSettings[keyToChange];
            System.Console.WriteLine("Value after modification: {0}", value);
        }

        /// <summary>
        /// gestione pipe per le comunicazioni con la UI per gestione parametri di connessione OFD POS
        /// </summary>
        /// <param name="iar"></param>
        private void WaitForMessageConnectionCallBack(IAsyncResult iar)
        {
            if (iar == null || pipeServer == null)
                return;

            try
            {
                // Completes the pending wait; if the pipe has been closed this throws, which leads
                // to the catch that recreates the pipe.
                pipeServer.EndWaitForConnection(iar);

                Serial2OFDInterface.Messages.MessageData question = Serial2OFDInterface.Pipes.GetQuestion(pipeServer);

                Serial2OFDInterface.Messages.MessageData answer = GenerateOutMessage(question);

                // A null answer, returned for an unknown question type, means nothing is written
                // and the client only sees the pipe close.
                if (answer != null)
                {
                    Byte[] answerBytes = Serial2OFDInterface.Pipes.PackAnswer(answer);
                    pipeServer.Write(answerBytes, 0, answerBytes.Length);
                }

                if (pipeServer != null)
                    pipeServer.Close();
                // One question per connection: the pipe is closed and a fresh server pipe starts
                // waiting for the next client.
                pipeServer = null;
                lastAsyncResult = Serial2OFDInterface.Pipes.CreateServerPipe(ref pipeServer, asyncCBConnection);
            }
            catch (Exception ex)
            {
                // Any failure, including a malformed question, still closes and recreates the pipe
                // so the UI can connect again; the error goes to Trace.
                if (pipeServer != null)
                    pipeServer.Close();
                pipeServer = null;
                Trace.TraceError("Serial2OFDService", ex);
                lastAsyncResult = Serial2OFDInterface.Pipes.CreateServerPipe(ref pipeServer, asyncCBConnection);
            }
        }

        /// <summary>
        /// gestione messaggi per le comunicazioni con la UI per gestione parametri di connessione OFD POS
        /// </summary>
        /// <param name="inmessage"></param>
        /// <returns></returns>
        private Serial2OFDInterface.Messages.MessageData GenerateOutMessage(Serial2OFDInterface.Messages.MessageData inmessage)
        {
            System.Console.WriteLine("QUESTION:" + inmessage.MessageType);
            string resultString = string.Empty;
            string appsetting_value = string.Empty;
            switch (inmessage.MessageType)
            {
                case Serial2OFDInterface.Messages.MessageData.MsgType.Q_ECHO:
                    return Serial2OFDInterface.Pipes.CreateAnswer_Ack();
                case Serial2OFDInterface.Messages.MessageData.MsgType.Q_GETCONNPARAM:
                    // ObjectData must be the appSettings key. The reply pairs the key with its
                    // value, which is null for an unknown key.
                    resultString = (string)inmessage.ObjectData;
                    appsetting_value = ConfigurationManager.AppSettings[resultString];
                    return Serial2OFDInterface.Pipes.CreateMessage_GetConnectParamResp(resultString, appsetting_value);
                case Serial2OFDInterface.Messages.MessageData.MsgType.Q_CHANGECONNPARAM:
                    // Expects "key", then DATA_SEPARATOR, then "value". A non-string gets a Nack,
                    // while a string without the separator makes split_result[1] throw, so the
                    // callback recreates the pipe without answering.
                    resultString = inmessage.ObjectData as string;
                    if (resultString != null)
                    {
                        String[] split_result = resultString.Split(new char[] { GlobalConst.DATA_SEPARATOR });
                        ChangeConfigValue(split_result[0], split_result[1]);
                        return Serial2OFDInterface.Pipes.CreateAnswer_Ack();
                    }
                    else
                    {
                        return Serial2OFDInterface.Pipes.CreateAnswer_Nack();
                    }
                case Serial2OFDInterface.Messages.MessageData.MsgType.Q_GETCONNINFO:
                    {
                        // The printer is reported as type 1 and the OFD as type 2. Each
                        // ConnectionInfo is serialised on its own, and both buffers go into one
                        // response.
                        ConnectionInfo printer = new ConnectionInfo                        
                        {
                            Type = 1,
                            Description = deviceCommunication.PortPrinterDescription,
                            IsConnected = deviceCommunication.PortPrinterIsConnected,
                        };
                        ConnectionInfo ofd = new ConnectionInfo();
                            ofd .Type = 2;
                            ofd.Description = deviceCommunication.PortOFDDescription;
                            ofd.IsConnected = deviceCommunication.PortOFDIsConnected;                        
                        byte[] printerBuffer = ValueParser.Serializer(printer);
                        byte[] ofdBuffer = ValueParser.Serializer(ofd);                        
                        return Serial2OFDInterface.Pipes.CreateMessage_GetConnectionInfoResp(new object[] { printerBuffer, ofdBuffer });
                    }
                default:
                    // Unknown types return null, so the callback sends no answer.
                    return null;
            }
        }
        #endregion PRIVATE METHODS

        #region Component Designer generated code

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

                /// <summary> 
        /// Clean up any resources being used.
        ///  </summary>
        ///  <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }

        #endregion
    }
}
