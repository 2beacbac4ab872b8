/*
 * Tests drive the service's pipe handling without a real pipe. Each question is serialized and
 * deserialized, handed to the service's private GenerateOutMessage by reflection, and the answer
 * is round-tripped the same way before the assertions read it. The tests cover the echo, reading
 * and changing a setting, a change with no data, the connection info of the printer and OFD links,
 * and the empty cases of ValueParser. Changing a setting writes the executable's config file, so
 * that test puts the saved value back afterwards.
 */
using System.Configuration;
using System.Reflection;
using Serial2OFDInterface;
using Serial2OFDInterface.Messages;
using Xunit;
using MsgType = Serial2OFDInterface.Messages.MessageData.MsgType;
using Service = Serial2OFDService.Serial2OFDService;

namespace Serial2OFDService.Tests
{
    /// <summary>
    /// The pipe questions as WaitForMessageConnectionCallBack hands them to GenerateOutMessage. Each
    /// question and answer passes through the MessageData serialization that PackQuestion and
    /// PackAnswer use, without the ProtectedMemory step that Mono on Linux lacks.
    /// </summary>
    public class PipeTests
    {
        /// <summary>
        /// Round trip through the binary serializer: the message comes back as a new deserialized
        /// instance, as it would after crossing the pipe.
        /// </summary>
        static MessageData OverThePipe(MessageData message)
        {
            byte[] data = (byte[])Serialization("SerializeToBinary").Invoke(null, new object[] { message });
            return (MessageData)Serialization("DeserializeFromBinary").Invoke(null, new object[] { data });
        }

        /// <summary>
        /// Looks up the non-public static generic method of Pipes by name and closes it over
        /// MessageData.
        /// </summary>
        static MethodInfo Serialization(string name)
        {
            return typeof(Pipes).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(typeof(MessageData));
        }

        static MessageData Ask(Service service, MessageData question)
        {
            // Both directions are round-tripped, so the service sees a deserialized question and
            // the test checks a deserialized answer.
            return OverThePipe((MessageData)Private.Call(service, "GenerateOutMessage", OverThePipe(question)));
        }

        [Fact]
        public void EchoIsAcknowledged()
        {
            Assert.Equal(MsgType.A_ACK, Ask(new Service(), Pipes.CreateMessage_Echo()).MessageType);
        }

        [Fact]
        public void SettingIsAnsweredWithItsNameAndValue()
        {
            MessageData answer = Ask(new Service(), Pipes.CreateMessage_GetConnectParamReq("OFDIp"));

            Assert.Equal(MsgType.A_GETCONNPARAM, answer.MessageType);
            // The answer carries the setting name and its value joined by a vertical bar.
            Assert.Equal("OFDIp|127.0.0.1", answer.ObjectData);
        }

        [Fact]
        public void ChangedSettingIsWrittenToTheConfig()
        {
            try
            {
                Assert.Equal(MsgType.A_ACK, Ask(new Service(), Pipes.CreateMessage_ChangeConnectParam("PrinterPortConfig", "7O1")).MessageType);
                // Mono's RefreshSection does not reload AppSettings, so the value is read from the saved file.
                Assert.Equal("7O1", ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings["PrinterPortConfig"].Value);
            }
            finally
            {
                // Restores "8N1" in the saved file even when an assertion failed, so later runs
                // start from the same config.
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                config.AppSettings.Settings["PrinterPortConfig"].Value = "8N1";
                config.Save();
            }
        }

        [Fact]
        public void ChangeWithoutDataIsRefused()
        {
            // A change request with a type but no data is expected to be refused with A_NACK.
            MessageData question = new MessageData(MessageData.DataVersion.VERSION_1) { MessageType = MsgType.Q_CHANGECONNPARAM };

            Assert.Equal(MsgType.A_NACK, Ask(new Service(), question).MessageType);
        }

        [Fact]
        public void ConnectionInfoOfPrinterAndOfdIsReadBackByTheClient()
        {
            using (PrinterLine line = new PrinterLine())
            {
                GlobalConst.PrinterPortName = line.ServicePort;
                Service service = new Service();
                // LoadConnections is called on its own, without OnStart, to build the printer and
                // OFD connections that the answer describes.
                Private.Call(service, "LoadConnections");
                try
                {
                    MessageData answer = Ask(service, Pipes.CreateMessage_GetConnectionInfoReq());

                    Assert.Equal(MsgType.A_GETCONNINFO, answer.MessageType);
                    // The printer entry comes first (Type 1) and the OFD entry second (Type 2).
                    // The OFD is expected to be disconnected, since no peer is started in this
                    // test.
                    ConnectionInfo printer = ((byte[])answer.ObjectDataBuffer[0]).Deserializer<ConnectionInfo>();
                    ConnectionInfo ofd = ((byte[])answer.ObjectDataBuffer[1]).Deserializer<ConnectionInfo>();
                    Assert.Equal(1, printer.Type);
                    Assert.True(printer.IsConnected);
                    Assert.StartsWith("PortName:" + line.ServicePort + " BaudRate:57600", printer.Description);
                    Assert.Equal(2, ofd.Type);
                    Assert.False(ofd.IsConnected);
                    Assert.Equal("Address:127.0.0.1 Port:" + GlobalConst.OFDPort, ofd.Description);
                }
                finally
                {
                    // Released in finally so the connections are let go even when an assertion
                    // fails, before the socat pair is disposed.
                    Private.Call(service, "ReleaseConnections");
                }
            }
        }

        [Fact]
        public void ValueParserTurnsNothingIntoAnEmptyBufferAndBack()
        {
            // Null serializes to an empty buffer, and an empty buffer deserializes to null.
            Assert.Empty(ValueParser.Serializer(null));
            Assert.Null(new byte[0].Deserializer<ConnectionInfo>());
        }
    }
}
