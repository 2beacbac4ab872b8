/*
 * Example pipe client: asks a running Serial2OFDService the four questions and prints the answers.
 * Usage: Serial2OFDClientExample.exe [name [value]] - reads setting "name" (default OFDIp) and,
 * with a value, changes it first.
 */
using System;
using System.IO.Pipes;
using Serial2OFDInterface;
using Serial2OFDInterface.Messages;

namespace Serial2OFDClientExample
{
    class Program
    {
        /// <summary>
        /// Opens a new client pipe for each question, so every exchange uses its own connection.
        /// Returns null when the pipe cannot be made or is not connected, and otherwise returns
        /// what GetAnswer yields. It also prints the question type, the answer type and the
        /// answer's ObjectData.
        /// </summary>
        static MessageData Ask(MessageData question)
        {
            using (NamedPipeClientStream pipe = Pipes.CreateClientPipe())
            {
                if (pipe == null || !pipe.IsConnected)
                {
                    Console.WriteLine("The service's pipe is not reachable.");
                    return null;
                }
                byte[] packed = Pipes.PackQuestion(question);
                pipe.Write(packed, 0, packed.Length);
                MessageData answer = Pipes.GetAnswer(pipe);
                Console.WriteLine("{0} -> {1} {2}", question.MessageType, answer == null ? "no answer" : answer.MessageType.ToString(), answer == null ? null : answer.ObjectData);
                return answer;
            }
        }

        static void Main(string[] args)
        {
            // With no arguments the setting name defaults to OFDIp. Only a second argument sends
            // the change request, which goes before the read so the read shows the new value.
            string name = args.Length > 0 ? args[0] : "OFDIp";
            Ask(Pipes.CreateMessage_Echo());
            if (args.Length > 1)
                Ask(Pipes.CreateMessage_ChangeConnectParam(name, args[1]));
            Ask(Pipes.CreateMessage_GetConnectParamReq(name));
            MessageData info = Ask(Pipes.CreateMessage_GetConnectionInfoReq());
            if (info != null && info.MessageType == MessageData.MsgType.A_GETCONNINFO)
            {
                // Each entry of ObjectDataBuffer is a serialized ConnectionInfo byte array that
                // the Deserializer extension turns back into an object. The cast throws if an
                // entry is not a byte array.
                foreach (object buffer in info.ObjectDataBuffer)
                {
                    ConnectionInfo connection = ((byte[])buffer).Deserializer<ConnectionInfo>();
                    Console.WriteLine("Type {0} connected {1}: {2}", connection.Type, connection.IsConnected, connection.Description);
                }
            }
        }
    }
}
