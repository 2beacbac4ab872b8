/*
 * Runs the service through its private OnStart and OnStop, with a socat line in place of the
 * printer and, where needed, a local OFD peer. The tests check the printer port, the OFD
 * description, the bridging of one frame each way, and the teardown. Other tests check that the
 * status log filters by level and that both logs keep working after writes to a missing directory
 * fail. A theory checks how the printer config and handshake settings map onto the serial port.
 * Its changes to them are put back afterwards.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Serial2OFDService.CommunicationPorts;
using Xunit;
using Service = Serial2OFDService.Serial2OFDService;

namespace Serial2OFDService.Tests
{
    /// <summary>Start, bridge and stop, as OnStart and OnStop join the ports.</summary>
    public class ServiceTests
    {
        [Fact]
        public void StartOpensThePrinterPortAndNamesTheOfdServer()
        {
            using (PrinterLine line = new PrinterLine())
            {
                GlobalConst.PrinterPortName = line.ServicePort;
                Service service = new Service();
                Private.Start(service);
                try
                {
                    Assert.True(service.deviceCommunication.PortPrinterIsConnected);
                    // No OFD peer is started here, so only the description built from the address
                    // and GlobalConst.OFDPort is checked, not a connection.
                    Assert.Equal("Address:127.0.0.1 Port:" + GlobalConst.OFDPort, service.deviceCommunication.PortOFDDescription);
                }
                finally
                {
                    Private.Stop(service);
                }
            }
        }

        [Fact]
        public void StatusLogKeepsEntriesUpToTheConfiguredLevelOnly()
        {
            // Unique texts keep entries left by earlier runs in the same log file from satisfying
            // the checks.
            string kept = "kept " + Guid.NewGuid(), dropped = "dropped " + Guid.NewGuid();
            // Level 4 is expected to lie above the configured level, and level 2 within it.
            Log.Write("ServiceTests", 4, dropped);
            Log.Write("ServiceTests", 2, kept);

            // The dropped entry is written first, so once the kept one shows up, the dropped one
            // would have shown too had it passed the filter.
            string status = Private.WaitLog(Log.LogFilePath, kept);
            Assert.Contains(kept, status);
            Assert.DoesNotContain(dropped, status);
        }

        [Fact]
        public void LogsGoOnAfterADumpOrTheLogFileCannotBeWritten()
        {
            // The path sits under /tmp but is never created, so writes into it cannot succeed.
            string missing = "/tmp/s2o-missing-" + Guid.NewGuid(), kept = "kept " + Guid.NewGuid();
            Log.Write("ServiceTests", 2, "start");
            LogComm.Write("ServiceTests", 2, "start");
            string statusPath = Log.LogFilePath;
            // Pointing the image path of both logs at the missing directory makes the binary dumps
            // below fail.
            Log.LogImgPath = LogComm.LogImgPath = missing;
            try
            {
                Log.WriteBinary(2, new byte[] { 1 }, "dump.bin");
                LogComm.WriteBinary(2, new byte[] { 1 }, "dump.bin");
                // The status log itself is then sent to the missing directory for one flushed
                // entry.
                Log.LogFilePath = missing + "/status.log";
                Log.WriteFlush("ServiceTests", 1, "lost");
                // Gives the log scheduler time to attempt those writes before the paths are
                // restored.
                Thread.Sleep(200);
            }
            finally
            {
                Log.LogFilePath = statusPath;
                // Resets the image path of both logs to null once the failing writes have been
                // tried.
                Log.LogImgPath = LogComm.LogImgPath = null;
            }
            // Both logs must still record new entries after those failures.
            Log.Write("ServiceTests", 2, kept);
            LogComm.Write("ServiceTests", 2, kept);

            Assert.Contains(kept, Private.WaitLog(Log.LogFilePath, kept));
            Assert.Contains(kept, Private.WaitLog(LogComm.LogFilePath, kept));
        }

        [Fact]
        public void PrinterFrameGoesToTheOfdServerAndItsReplyBackToThePrinter()
        {
            using (PrinterLine line = new PrinterLine())
            using (OfdPeer ofd = new OfdPeer())
            {
                GlobalConst.PrinterPortName = line.ServicePort;
                GlobalConst.OFDPort = ofd.Port;
                Service service = new Service();
                Private.Start(service);
                try
                {
                    // The frame is 4 header bytes plus 5 body bytes, or 9 bytes. The peer's reply
                    // adds a 4-byte prefix, making 13, and those are the sizes the comm log is
                    // expected to show.
                    byte[] frame = Frames.Frame(1, 2, 3, 4, 5);
                    line.Send(frame);

                    Assert.Equal(Frames.Reply(frame), line.Receive());
                    // Exactly one block is expected at the peer, so the frame must be forwarded
                    // whole.
                    Assert.Equal(frame, ofd.Received.Single());
                    // Waits for the later reply entry, then checks the earlier one in the same
                    // text.
                    string comm = Private.WaitLog(LogComm.LogFilePath, "OFD to Printer: Data Size 13");
                    Assert.Contains("Printer to OFD: Data Size 9", comm);
                    Assert.Contains("OFD to Printer: Data Size 13", comm);
                }
                finally
                {
                    Private.Stop(service);
                }
            }
        }

        [Fact]
        public void StopClosesThePrinterPortAndReleasesTheConnections()
        {
            using (PrinterLine line = new PrinterLine())
            {
                GlobalConst.PrinterPortName = line.ServicePort;
                Service service = new Service();
                Private.Start(service);
                // The port is taken before stopping, because stop is expected to set
                // deviceCommunication to null.
                ComSerial printer = service.deviceCommunication.PortPrinter;

                Private.Stop(service);

                Assert.Null(service.deviceCommunication);
                Assert.False(printer.IsOpened);
            }
        }

        [Theory]
        [InlineData("8N1", 0, 8, Parity.None, Handshake.None)]
        [InlineData("7O1", 1, 7, Parity.Odd, Handshake.RequestToSend)]
        [InlineData("9X2", 5, 8, Parity.None, Handshake.None)]
        public void PrinterPortTakesTheConfiguredFrameAndHandshake(string config, int handshake, int dataBits, Parity parity, Handshake expected)
        {
            // No device stands behind this name, so only the settings LoadConnections puts on the
            // port object are checked.
            GlobalConst.PrinterPortName = "/dev/ttyUSB99";
            GlobalConst.PrinterPortConfig = config;
            GlobalConst.PrinterHandshake = handshake;
            Service service = new Service();
            try
            {
                Private.Call(service, "LoadConnections");
                ComSerial printer = service.deviceCommunication.PortPrinter;

                Assert.Equal(dataBits, printer.DataBits);
                Assert.Equal(parity, printer.Parity);
                // Stop bits are expected to be One in every row, even for "9X2".
                Assert.Equal(StopBits.One, printer.StopBits);
                Assert.Equal(expected, printer.HandshakeProp);
                Assert.True(printer.Rts && printer.Dtr);
            }
            finally
            {
                Private.Call(service, "ReleaseConnections");
                // GlobalConst is static, so the defaults are restored for the tests that follow.
                GlobalConst.PrinterPortConfig = "8N1";
                GlobalConst.PrinterHandshake = 0;
            }
        }
    }
}
