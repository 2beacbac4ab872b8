/*
 * Test doubles and helpers shared by the service tests. They provide a printer line made of two
 * socat pseudo terminals, an OFD peer listening on loopback, builders for frames and the peer's
 * replies, and reflection helpers that call the service's non-public methods and poll log files.
 * Test parallelization is turned off for the assembly, because the tests change static settings
 * and share log files. PrinterLine and OfdPeer are disposable and are wrapped in using blocks by
 * the tests that create them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;
using Service = Serial2OFDService.Serial2OFDService;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Serial2OFDService.Tests
{
    /// <summary>
    /// A socat pseudo terminal pair: the service side is a /dev/ttyUSB name, which Mono lists as a
    /// serial port, and the printer side is opened here as the printer would write it.
    /// </summary>
    sealed class PrinterLine : IDisposable
    {
        /// <summary>
        /// Shared counter for device names. Increment runs before use, so the first line gets 41
        /// and each later line one more.
        /// </summary>
        static int next = 40;
        readonly Process socat;
        readonly string printerPort;
        public readonly string ServicePort;
        public readonly SerialPort Printer;

        public PrinterLine()
        {
            int n = Interlocked.Increment(ref next);
            ServicePort = "/dev/ttyUSB" + n;
            printerPort = "/tmp/s2o-printer-" + n;
            // Removes links left over from an earlier run before socat creates them again.
            RemoveLinks();
            socat = Process.Start(new ProcessStartInfo("socat", string.Format("pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}", ServicePort, printerPort)) { UseShellExecute = false });
            // Waits up to 100 × 50 ms, five seconds, for both links to appear.
            for (int i = 0; i < 100 && !(File.Exists(ServicePort) && File.Exists(printerPort)); i++)
                Thread.Sleep(50);
            // A 100 ms ReadTimeout keeps a single ReadByte from blocking for long.
            Printer = new SerialPort(printerPort) { ReadTimeout = 100 };
            Printer.Open();
        }

        public void Send(params byte[] data)
        {
            Printer.Write(data, 0, data.Length);
        }

        /// <summary>Reads what arrives within the wait, until the line stays quiet.</summary>
        public byte[] Receive(int waitMilliseconds = 5000)
        {
            List<byte> data = new List<byte>();
            DateTime end = DateTime.Now.AddMilliseconds(waitMilliseconds);
            // The loop goes on while time remains and one of three holds: nothing has been read
            // yet, bytes are pending, or more bytes arrive within a 300 ms quiet wait. Example: 13
            // bytes arriving together are read, then returned after 300 ms with nothing more.
            while (DateTime.Now < end && (data.Count == 0 || Printer.BytesToRead > 0 || WaitQuiet()))
            {
                if (Printer.BytesToRead > 0)
                    data.Add((byte)Printer.ReadByte());
                else
                    Thread.Sleep(10);
            }
            return data.ToArray();
        }

        bool WaitQuiet()
        {
            // Any byte arriving during this 300 ms pause counts as the reply still going on.
            Thread.Sleep(300);
            return Printer.BytesToRead > 0;
        }

        public void Dispose()
        {
            Printer.Close();
            socat.Kill();
            // Waiting for the exit ensures socat is gone before its leftover links are deleted.
            socat.WaitForExit();
            RemoveLinks();
        }

        /// <summary>socat leaves its links behind when it is killed.</summary>
        void RemoveLinks()
        {
            File.Delete(ServicePort);
            File.Delete(printerPort);
        }
    }

    /// <summary>An OFD peer on 127.0.0.1 that answers each block with "OFD:" and the block.</summary>
    sealed class OfdPeer : IDisposable
    {
        readonly TcpListener listener;
        public readonly List<byte[]> Received = new List<byte[]>();
        /// <summary>
        /// Reads the bound port, which matters when 0 was passed and the system chose one.
        /// </summary>
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public OfdPeer(int port = 0)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            // ReuseAddress lets a new peer bind the port number of one just stopped, as the
            // reconnect test does.
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            // Stopping the listener makes AcceptTcpClient throw, which ends this loop through the
            // empty catch.
            try
            {
                while (true)
                {
                    // Each connection gets one read of at most 4096 bytes and one reply, then is
                    // closed.
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        byte[] buffer = new byte[4096];
                        int count = client.GetStream().Read(buffer, 0, buffer.Length);
                        // A count of zero means the client closed without sending, so nothing is
                        // recorded or answered.
                        if (count <= 0)
                            continue;
                        byte[] block = new byte[count];
                        Array.Copy(buffer, block, count);
                        // Locked because blocks are added from this background thread.
                        lock (Received)
                            Received.Add(block);
                        byte[] reply = Frames.Reply(block);
                        client.GetStream().Write(reply, 0, reply.Length);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }

    static class Frames
    {
        /// <summary>
        /// Every frame the tests build starts with these four bytes.
        /// </summary>
        public static readonly byte[] Header = { 0x2A, 0x08, 0x41, 0x0A };

        public static byte[] Frame(params byte[] body)
        {
            byte[] frame = new byte[Header.Length + body.Length];
            Header.CopyTo(frame, 0);
            body.CopyTo(frame, Header.Length);
            return frame;
        }

        public static byte[] Reply(byte[] block)
        {
            // The reply is four prefix bytes plus the block, so a 9-byte frame gives a 13-byte
            // reply.
            byte[] reply = new byte[4 + block.Length];
            new byte[] { (byte)'O', (byte)'F', (byte)'D', (byte)':' }.CopyTo(reply, 0);
            block.CopyTo(reply, 4);
            return reply;
        }
    }

    static class Private
    {
        public static object Call(object target, string method, params object[] args)
        {
            try
            {
                return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
            }
            catch (TargetInvocationException ex)
            {
                // Rethrows the exception the called method raised, so a test sees that failure
                // rather than the reflection wrapper.
                throw ex.InnerException;
            }
        }

        public static void Start(Service service)
        {
            // The string array is wrapped in an object array so that it is passed as OnStart's
            // single argument, not spread into the params array.
            Call(service, "OnStart", new object[] { new string[0] });
        }

        public static void Stop(Service service)
        {
            Call(service, "OnStop");
        }

        /// <summary>Reads a log file while the log scheduler may be appending to it.</summary>
        public static string ReadLog(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        /// <summary>Waits for the log scheduler's next passes.</summary>
        public static string WaitLog(string path, string expected)
        {
            string text = string.Empty;
            // Polls up to 40 times at 100 ms, about four seconds, and returns the last text even
            // if the entry never shows, so the caller's assertion fails with it. A missing file
            // reads as empty.
            for (int i = 0; i < 40 && !text.Contains(expected); i++)
            {
                Thread.Sleep(100);
                text = File.Exists(path) ? ReadLog(path) : string.Empty;
            }
            return text;
        }
    }
}
