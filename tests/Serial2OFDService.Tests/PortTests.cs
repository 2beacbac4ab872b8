/*
 * Tests the two communication ports against local peers: ComSerial against a socat pseudo terminal
 * pair, and ComEthernet against an in-process TCP listener. The serial tests expect ReadData to
 * split incoming bytes into frames at each header and to join a frame that arrives in pieces. They
 * also expect it to return an empty array when nothing is waiting or the port never opened. The
 * Ethernet tests expect a reply to be read after a write, and the connection to be made again once
 * a server listens on the same port.
 */
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using Serial2OFDService.CommunicationPorts;
using Xunit;

namespace Serial2OFDService.Tests
{
    public class ComSerialTests
    {
        /// <summary>
        /// Opens the service side of the pair at 57600 baud, 8 data bits, one stop bit, no parity
        /// and no handshake, and fails the test at once if it does not open.
        /// </summary>
        static ComSerial Open(PrinterLine line)
        {
            ComSerial port = new ComSerial();
            Assert.True(port.OpenPort(57600, 8, StopBits.One, Parity.None, line.ServicePort, Handshake.None, true, true));
            return port;
        }

        [Fact]
        public void FramesArrivingTogetherAreHandedOnOneByOneAtEachHeader()
        {
            using (PrinterLine line = new PrinterLine())
            {
                ComSerial port = Open(line);
                byte[] first = Frames.Frame(1, 2);
                byte[] second = Frames.Frame(3, 4, 5);
                line.Send(first);
                line.Send(second);
                // The pause lets both frames reach the port's buffer, so ReadData has to split
                // them itself.
                Thread.Sleep(100);

                Assert.Equal(first, port.ReadData());
                Assert.Equal(second, port.ReadData());
                // Once both frames are taken, a further read is expected to return an empty array
                // rather than block.
                Assert.Empty(port.ReadData());
                port.ClosePort();
            }
        }

        [Fact]
        public void FrameArrivingInTwoPartsIsHandedOnWhole()
        {
            using (PrinterLine line = new PrinterLine())
            {
                ComSerial port = Open(line);
                byte[] frame = Frames.Frame(1, 2, 3, 4, 5, 6);
                // Only the first three header bytes go out first, so the frame is incomplete when
                // ReadData starts on its own task.
                line.Send(0x2A, 0x08, 0x41);
                Thread.Sleep(50);
                Task<byte[]> read = Task.Run(() => port.ReadData());
                // This pause makes sure the read is already waiting before the last header byte
                // and the body arrive.
                Thread.Sleep(60);
                line.Send(0x0A, 1, 2, 3, 4, 5, 6);

                Assert.Equal(frame, read.Result);
                port.ClosePort();
            }
        }

        [Fact]
        public void PortMissingFromTheSystemDoesNotOpen()
        {
            ComSerial port = new ComSerial();

            // No link by this name is created, so opening is expected to fail and leave the port
            // closed.
            Assert.False(port.OpenPort(57600, 8, StopBits.One, Parity.None, "/dev/ttyUSB98", Handshake.None, false, false));
            Assert.False(port.IsOpened);
            Assert.Empty(port.ReadData());
        }
    }

    public class ComEthernetTests
    {
        [Fact]
        public void ReplyArrivingWithinTheTimeoutIsRead()
        {
            using (OfdPeer ofd = new OfdPeer())
            {
                ComEthernet port = new ComEthernet("127.0.0.1", ofd.Port);
                byte[] frame = Frames.Frame(9);

                Assert.True(port.WriteData(frame));
                Assert.Equal(Frames.Reply(frame), port.ReadData());
                port.CloseConnection();
            }
        }

        [Fact]
        public void ConnectionIsMadeAgainOnceTheServerIsBack()
        {
            int portNumber;
            ComEthernet port;
            using (OfdPeer ofd = new OfdPeer())
            {
                portNumber = ofd.Port;
                port = new ComEthernet("127.0.0.1", portNumber);
                Assert.True(port.WriteData(Frames.Frame(1)));
                port.ReadData();
                port.CloseConnection();
            }

            // With the server gone, Connect is expected to fail and ReadData to return empty
            // instead of throwing.
            Assert.False(port.Connect());
            Assert.False(port.Connected);
            Assert.Empty(port.ReadData());
            port.CloseConnection();

            // The new peer binds the same port number, and the next WriteData is expected to
            // reconnect by itself.
            using (OfdPeer ofd = new OfdPeer(portNumber))
            {
                byte[] frame = Frames.Frame(2);
                Assert.True(port.WriteData(frame));
                Assert.Equal(Frames.Reply(frame), port.ReadData());
                port.CloseConnection();
            }
        }
    }
}
