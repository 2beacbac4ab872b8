/*
 * Wraps a TcpClient so bytes can be sent to a network peer and its reply collected. Connect builds
 * a fresh client for the stored address and port, pinging first. WriteData and ReadData reconnect
 * on demand, checked through the Connected property, and CloseConnection drops the client so the
 * next call starts over. The client and its NetworkStream are shared fields, and netStream is
 * reassigned only by a successful Connect. Opened and Closed status changes are reported through
 * PortStatusChangedEvent, whose handler list is guarded by a private lock.
 */
using System;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Net.NetworkInformation;

using Serial2OFDService.Events;


namespace Serial2OFDService.CommunicationPorts
{
    [System.Reflection.Obfuscation(Exclude = true, Feature = "preserve-name-binding")]
    class ComEthernet
    {
        private const int MINIMUM_TIMEOUT = 8000;
        /// <summary>
        /// A new instance replaces this on every connect attempt made while disconnected, and
        /// CloseConnection sets it to null; null makes Connected report false.
        /// </summary>
        private TcpClient clientSocket = null;
        /// <summary>
        /// Stream of the client that last connected successfully; it is assigned only after a
        /// connect succeeds, and CloseConnection leaves it as it is.
        /// </summary>
        private NetworkStream netStream = null;

        /// <summary>
        /// Defaults used when the parameterless constructor is followed by Connect() without
        /// setting Port or Address.
        /// </summary>
        private int _port = 9100;
        private string _ipAddress = string.Empty;

        /// <summary>
        /// The custom accessors take the same lock as OnPortStatusChangedEvent, so adding or
        /// removing a handler never interleaves with the snapshot taken before raising.
        /// </summary>
        internal event PortStatusEventHandler PortStatusChangedEvent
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
                // Handlers run synchronously on the calling thread and outside the lock, so a
                // handler may subscribe or unsubscribe without blocking on it.
                handler(this, e);
            }
        }

        public bool Connected
        {
            // TcpClient.Connected reflects the socket state after its last I/O, so a peer that has
            // gone away can still read as connected until a write or read fails.
            get { return (this.clientSocket != null ? this.clientSocket.Connected : false); }
        }

        internal ComEthernet()
        {

        }

        internal ComEthernet(string address, int port) : this()
        {
            _port = port;
            _ipAddress = address;
        }

        internal int Port
        {
            get { return this._port; }
            set { this._port = value; }
        }

        internal string Address
        {
            get { return this._ipAddress; }
            set { this._ipAddress = value; }
        }

        /// <summary>
        /// Open connection in open mode
        /// </summary>
        /// <param name="address"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        internal bool Connect(string address, int port)
        {
            // Address and port are stored before connecting, so later reconnects made by WriteData
            // and ReadData reuse them.
            this._ipAddress = address;
            this._port = port;

            return this.Connect();
        }

        /// <summary>
        /// Open connection
        /// </summary>
        /// <returns></returns>
        internal bool Connect()
        {
            LogComm.Write(LogComm.MFNAMECLASS(), LogComm.VERBOSITY_FUNCTIONS, "ComEthernet.Connect Begin");

            bool result = false;
            // A TcpClient cannot be reconnected once it is closed or has failed, so a new one is
            // built whenever the current one is absent or not connected.
            if (!this.Connected)
            {
                if (this.clientSocket != null)
                    this.clientSocket.Close();
                this.clientSocket = new TcpClient();
            }

            // This is true only when the client was already connected on entry, because a client
            // created just above has not connected yet.
            if (this.clientSocket.Connected)
            {
                result = true;
                LogComm.Write(LogComm.MFNAMECLASS(), LogComm.VERBOSITY_DATA, String.Format("ComEthernet.Connect End with result {0}", result));

                return result;
            }

            try
            {
                // A numeric address must answer a ping before a connect is tried; when the ping
                // fails, the method returns false without raising an event or an exception.
                if (ComEthernet.DetectIsIpAddress(this._ipAddress))
                {
                    IPAddress hostIPAddress = IPAddress.Parse(this._ipAddress);
                    Ping ping = new Ping();
                    PingReply pingResult = ping.Send(hostIPAddress);

                    if (pingResult.Status == IPStatus.Success)
                    {
                        clientSocket.Connect(hostIPAddress, this._port);
                        this.netStream = clientSocket.GetStream();
                        result = true;

                        // Opened is raised only after the stream has been obtained, so subscribers
                        // see it only for a connection that can be written to.
                        this.OnPortStatusChangedEvent(new PortStatusEventArgs(PortStatusEventArgs.StatusType.Opened));
                    }
                }
                else //is a DNS
                {
                    // For host names the ping reply is ignored; a ping that throws, for example
                    // for a name that does not resolve, lands in the final catch and returns false
                    // before any connect.
                    Ping ping = new Ping();
                    ping.Send(this._ipAddress);

                    this.clientSocket.Connect(this._ipAddress, this._port);
                    this.netStream = clientSocket.GetStream();
                    result = true;

                    this.OnPortStatusChangedEvent(new PortStatusEventArgs(PortStatusEventArgs.StatusType.Opened));
                   
                }
            }
            catch (ArgumentNullException argNullEx)
            {
                // Each failure is logged and swallowed, so callers learn of it only through the
                // false result.
                LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_ERRORS, "Error (" + argNullEx.Message + ")");
            }
            catch (ArgumentOutOfRangeException outOfRangeEx)
            {
                LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_ERRORS, "Error (" + outOfRangeEx.Message + ")");
            }
            catch (SocketException socketEx)
            {
                LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_ERRORS, "Error (" + socketEx.Message + ")");
            }
            catch (ObjectDisposedException objDisposedEx)
            {
                LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_ERRORS, "Error (" + objDisposedEx.Message + ")");
            }
            catch (Exception Ex)
            {
                LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_ERRORS, "Error (" + Ex.Message + ")");
            }

            LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_FUNCTIONS, String.Format("ComEthernet.Connect End with result {0}", result));

            return result;
        }


        /// <summary>
        /// Close connection
        /// </summary>
        /// <returns></returns>
        internal bool CloseConnection()
        {
            bool result = false;

            LogComm.Write(LogComm.MFNAMECLASS(), LogComm.VERBOSITY_FUNCTIONS, "ComEthernet.CloseConnection Begin");

            try
            {
                // A closed client that never connected throws from Connected, so it is let go.
                if (this.clientSocket != null)
                    this.clientSocket.Close();
                // With the field null, Connected reports false until the next Connect creates a
                // client.
                this.clientSocket = null;

                result = true;

                // Closed is raised on every successful pass, including when no client existed.
                this.OnPortStatusChangedEvent(new PortStatusEventArgs(PortStatusEventArgs.StatusType.Closed));
            }
            catch (Exception Ex)
            {
                LogComm.Write(LogComm.MFNAMECLASS(), LogComm.VERBOSITY_ERRORS, "Error (" + Ex.Message + ")");
            }

            LogComm.Write(LogComm.MFNAMECLASS(), LogComm.VERBOSITY_FUNCTIONS, String.Format("ComEthernet.CloseConnection End with result {0}", result));

            return result;
        }


        /// <summary>
        /// Write data into connection
        /// </summary>
        /// <returns>false for any error</returns>
        internal bool WriteData(byte[] msg)
        {
            bool result;

            // The hex trace of the bytes 0x01 and 0xFF reads [01][FF]; it is logged only at
            // verbose level and grows by one string concatenation per byte.
            if (msg != null)
            {
                LogComm.Write(Log.MFNAMECLASS(), Log.VERBOSITY_FUNCTIONS, String.Format("ComEthernet.WriteData Begin with data lenght {0}", msg.Length));

                string trace = string.Empty;

                for (int a = 0; a < msg.Length; a++)
                {
                    trace += string.Format("[{0:X2}]", msg[a]);
                }

                if (trace.Length > 0)
                {
                    LogComm.Write(Log.MFNAMECLASS(), Log.VERBOSITY_VERBOSE, String.Format("ComEthernet.WriteData with data {0}", trace));
                }
            }
            else
            {
                LogComm.Write(Log.MFNAMECLASS(), Log.VERBOSITY_FUNCTIONS, "ComEthernet.WriteData with null data");
            }

            result = false;

            // The connection is re-established on demand and the Connect result is not checked; if
            // the write then fails, a catch logs it and the method returns false. A null msg fails
            // at msg.Length and is handled by the final catch.
            if (!this.Connected)
                this.Connect();

            try
            {
                netStream.Write(msg, 0, msg.Length);
                result = true;
            }
            catch (ArgumentNullException argNullEx)
            {
                LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_ERRORS, "Error (" + argNullEx.Message + ")");
            }
            catch (ArgumentOutOfRangeException argOutOfRangeEx)
            {
                LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_ERRORS, "Error (" + argOutOfRangeEx.Message + ")");
            }
            catch (System.IO.IOException ioEx)
            {
                LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_ERRORS, "Error (" + ioEx.Message + ")");
            }
            catch (ObjectDisposedException objDisposedEx)
            {
                LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_ERRORS, "Error (" + objDisposedEx.Message + ")");
            }
            catch (Exception Ex)
            {
                LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_ERRORS, "Error (" + Ex.Message + ")");
            }

            LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_FUNCTIONS, String.Format("ComEthernet.WriteData End with result {0}", result));

            return result;
        }

        /// <summary>
        /// Read data from connection
        /// </summary>
        /// <returns>received bytes, empty when nothing arrived</returns>
        internal byte[] ReadData()
        {
            LogComm.Write(Log.MFNAMECLASS(), LogComm.VERBOSITY_FUNCTIONS, "ComEthernet.ReadData Begin");
     
            // Wait limit, in milliseconds, for the first byte of a reply.
            int timeout = GlobalConst.OFD_READ_DATA_TIMEOUT;
            bool Receive = false;

            // If the connection is still down after this call, the wait loop below never runs and
            // an empty array is returned.
            if (!this.Connected)
                this.Connect();

            List<byte> rawBuffer = new List<byte>();
            string tracehex = string.Empty;

            DateTime time = DateTime.Now;

            // Spins without sleeping until data is available, the connection drops or the limit
            // passes; with no reply, the method returns an empty array after the full wait.
            while (!Receive && this.Connected && (DateTime.Now.Subtract(time).TotalMilliseconds < timeout))
            {
                if (this.netStream.DataAvailable)
                {
                    Receive = true;
                    break;
                }
            }

            if (Receive)
            {
                byte data = 0;

                // Drains what is buffered, pausing 10 ms after each byte so bytes still in transit
                // can arrive; the loop ends the first moment nothing is waiting.
                while (this.netStream.DataAvailable)
                {                   
                    data = Convert.ToByte(this.netStream.ReadByte());
                    rawBuffer.Add(data);

                    System.Threading.Thread.Sleep(10);
                }
            }


            if (rawBuffer.Count > 0)
            {
                // After the first burst, waits 200 ms and drains again to pick up the tail of a
                // reply that arrived in pieces; a pause longer than 200 ms still splits a reply
                // across two calls.
                System.Threading.Thread.Sleep(200);

                byte data = 0;
                    
                while (this.netStream.DataAvailable)
                {
                    data = Convert.ToByte(this.netStream.ReadByte());
                    rawBuffer.Add(data);
                    
                    System.Threading.Thread.Sleep(10);
                }
            }
            

            for (int a = 0; a < rawBuffer.Count; a++)
            {
                tracehex += string.Format("[{0:X2}]", rawBuffer[a]);
            }
                        
            LogComm.Write(Log.MFNAMECLASS(), Log.VERBOSITY_VERBOSE, String.Format("ComEthernet.ReadData End with result length {0}", rawBuffer.Count));


            if (tracehex.Length > 0)
            {
                LogComm.Write(Log.MFNAMECLASS(), Log.VERBOSITY_VERBOSE, String.Format("ComEthernet.ReadReportData with data {0}", tracehex));
            }

            // Returns an empty array, never null, when nothing arrived.
            return rawBuffer.ToArray();
        }

        internal static bool CheckURLValid(string source)
        {
            Uri uriResult;

            return Uri.TryCreate(source, UriKind.Absolute, out uriResult) && uriResult.Scheme == Uri.UriSchemeHttp;
        }

        internal static bool DetectIsIpAddress(string source)
        {
            const string MatchIpAddressPattern = @"\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}";
            Regex rxMatchIpAddress = new Regex(MatchIpAddressPattern);

            return rxMatchIpAddress.Match(source).Success;
        }

    }
}
