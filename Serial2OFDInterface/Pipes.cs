/*
 * Moves MessageData objects between a named-pipe server and a named-pipe client. CreateServerPipe
 * starts an asynchronous wait for a connection, CreateClientPipe opens a client with a short
 * connect timeout, and the Create* factories build typed messages stamped with CurrentDataVersion.
 * To send, a message goes through PackQuestion or PackAnswer: it is serialized with
 * DataContractSerializer, given a 4-byte little-endian length prefix, padded to a multiple of 16
 * and protected with ProtectedMemory, and the caller writes the bytes to the pipe. To receive,
 * GetQuestion or GetAnswer issues one asynchronous read (or takes over the one that an earlier
 * call left pending at its timeout), polls for up to 500 ms and unpacks the bytes in reverse order.
 * ValueParser adds small bool/int and serialization helpers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Serial2OFDInterface.Messages;

namespace Serial2OFDInterface
{
    /// <summary>
    /// Names and limits that both ends of the pipe must share; the server and the client only meet
    /// if they use the same PIPE_NAME.
    /// </summary>
    internal static class GlobalConst
    {
        public const String PIPE_NAME = "Serial2OFDServicePipe";
        /// <summary>
        /// Joins a parameter name and its value into one ObjectData string, e.g. "OFDPort" and
        /// "7777" become "OFDPort|7777".
        /// </summary>
        public const Char DATA_SEPARATOR = '|';

        public const String SERVICE_PARAM_OFDIp = "OFDIp";
        public const String SERVICE_PARAM_OFDPort = "OFDPort";
        public const String SERVICE_PARAM_PrinterPortName = "PrinterPortName";
        public const String SERVICE_PARAM_PrinterPortConfig = "PrinterPortConfig";
        public const String SERVICE_PARAM_PrinterBaudare = "PrinterBaudare";
        public const String SERVICE_PARAM_PrinterHandshake = "PrinterHandshake";

        /// <summary>
        /// Values are milliseconds: CONNECTION_TIMEOUT goes to NamedPipeClientStream.Connect, and
        /// the two read timeouts bound the polling loops in GetQuestion and GetAnswer.
        /// </summary>
        internal static readonly int CONNECTION_TIMEOUT = 500;
        internal static readonly int QREAD_TIMEOUT = 500;
        internal static readonly int AREAD_TIMEOUT = 500;
        /// <summary>
        /// Used as the pipe's in/out buffer size and as the size of each single read buffer; 65536
        /// is itself a multiple of 16, which UnPackQuestion requires of the buffer it receives.
        /// </summary>
        internal static readonly int MAXRXBUFFERSIZE = 65536;
        internal static readonly Byte[] PipeName = Encoding.ASCII.GetBytes(PIPE_NAME);
    }

    public class Pipes
    {
        /// <summary>
        /// Static and writable: every Create* factory copies this into MessageData.Version, so
        /// changing it affects every message built afterwards in the process.
        /// </summary>
        public static Messages.MessageData.DataVersion CurrentDataVersion = Messages.MessageData.DataVersion.VERSION_1;

        public static readonly int CONNECTION_TIMEOUT = GlobalConst.CONNECTION_TIMEOUT;
        public static readonly int QREAD_TIMEOUT = GlobalConst.QREAD_TIMEOUT;
        public static readonly int AREAD_TIMEOUT = GlobalConst.AREAD_TIMEOUT;
        public static readonly int MAXRXBUFFERSIZE = GlobalConst.MAXRXBUFFERSIZE;

        /// <summary>
        /// Kept as ASCII bytes and turned back into a string for both the server and the client
        /// constructors.
        /// </summary>
        internal static Byte[] PipeName = Encoding.ASCII.GetBytes(GlobalConst.PIPE_NAME);

        /// <summary>
        /// The read state of each stream whose read is still pending or unconsumed, so a call that
        /// follows a timed-out one polls that read instead of leaving it to take the next message.
        /// </summary>
        private static readonly ConditionalWeakTable<PipeStream, object> PendingReads = new ConditionalWeakTable<PipeStream, object>();
        
        /// <summary>
        /// State for one asynchronous server-side read: the callback puts the filled AppBuffer into
        /// the thread-safe queue, and GetQuestion polls that queue from its own thread.
        /// </summary>
        internal class PipeDataQuestion
        {
            public Byte[] AppBuffer = new Byte[MAXRXBUFFERSIZE];
            public ConcurrentQueue<Byte[]> DataBytes { get; set; }
            public NamedPipeServerStream Server { get; set; }

            public PipeDataQuestion(NamedPipeServerStream server)
            {
                Server = server;
                DataBytes = new ConcurrentQueue<Byte[]>();
            }
        }

        /// <summary>
        /// State for one asynchronous client-side read: the callback appends only the bytes
        /// actually read to Data, and GetAnswer polls Data.
        /// </summary>
        internal class PipeDataAnswer
        {
            public Byte[] AppBuffer = new Byte[MAXRXBUFFERSIZE];
            public List<Byte> Data { get; set; }
            public NamedPipeClientStream Client { get; set; }

            public PipeDataAnswer(NamedPipeClientStream client)
            {
                Client = client;
                Data = new List<Byte>();
            }
        }

        /// <summary>
        /// Создает серверную часть pipe и ассинхронно ожидает подключения клиента с обратным вызовом после подключения
        /// </summary>
        /// <param name="pipeServer">Упарвляемый объект</param>
        /// <param name="acb">Обратный вызов</param>
        /// <returns></returns>
        public static IAsyncResult CreateServerPipe(ref NamedPipeServerStream pipeServer, AsyncCallback acb)
        {
            // If the caller passes an existing stream, it is reused and only a new wait starts. A
            // new stream is built only when the reference is null, and it is written back through
            // ref so the caller keeps it.
            if (pipeServer == null)
            {
                try
                {
                    // Grants read/write access on the pipe to the built-in Users group, so
                    // processes that run as ordinary users can connect.
                    var sid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                    var ps = new PipeSecurity();
                    ps.SetAccessRule(new PipeAccessRule(sid, PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
                    // -1 asks for the maximum number of server instances. PipeOptions.Asynchronous
                    // is needed for BeginWaitForConnection and BeginRead, and both buffers are
                    // MAXRXBUFFERSIZE bytes.
                    pipeServer = new NamedPipeServerStream(Encoding.ASCII.GetString(PipeName), PipeDirection.InOut, -1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, MAXRXBUFFERSIZE, MAXRXBUFFERSIZE, ps, HandleInheritability.None);
                }
                catch (Exception)
                {
                    // Не удалось создать pipe-объект
                    return null;
                }

                if (pipeServer == null)
                {
                    // Не удалось создать pipe-объект
                    return null;
                }
            }

            // The stream is passed as the async state, so the callback can take it from AsyncState
            // to finish the wait with EndWaitForConnection.
            return pipeServer.BeginWaitForConnection(acb, pipeServer);
        }

        /// <summary>
        /// Создает pipe-объект для обмена сообщениями и выполняет подключение к нему (даже если не удалось, возвращает объект,
        /// поскольку если служба запускается позже - следует выполнить подключение к нему).
        /// </summary>
        /// <returns>Управляемый объект pipe-клиента</returns>
        public static NamedPipeClientStream CreateClientPipe()
        {
            NamedPipeClientStream client = null;

            try
            {
                // "." targets the local machine, and Impersonation lets the server act under the
                // client's identity.
                client = new NamedPipeClientStream(".", Encoding.ASCII.GetString(PipeName), PipeDirection.InOut, PipeOptions.None, TokenImpersonationLevel.Impersonation);
            }
            catch (Exception)
            {
                // Не удалось создать pipe-объект
                return null;                
            }

            if (client == null)
            {
                // Не удалось создать pipe-объект
                return null;
            }

            try
            {
                // Waits at most CONNECTION_TIMEOUT (500 ms). On failure the client is returned
                // unconnected, and the caller can tell this from IsConnected.
                client.Connect(CONNECTION_TIMEOUT);    //ожидаем приёма запроса клиента
            }
            catch (Exception)
            {
                // Не удалось подключиться к концу трубы (возможно - его еще не существует)
            }

            return client;
        }

        /// <summary>
        /// Ассинхронно читаем поступивший в pipe конец сообщений
        /// </summary>
        /// <param name="pipestream"></param>
        /// <returns></returns>
        public static MessageData GetQuestion(NamedPipeServerStream pipestream)
        {
            // A fresh state object and read, unless an earlier call timed out with its read still
            // pending or unconsumed: then this call polls that read's buffer and queue.
            object pending;
            PipeDataQuestion pdq = PendingReads.TryGetValue(pipestream, out pending) ? (PipeDataQuestion)pending : new PipeDataQuestion(pipestream);

            try
            {
                // A single read of up to 65536 bytes. The whole packed question must arrive in
                // this read, because this call waits for no later bytes.
                if (pending == null)
                {
                    PendingReads.Add(pipestream, pdq);
                    pipestream.BeginRead(pdq.AppBuffer, 0, pdq.AppBuffer.Length, ReadQuestionCallback, pdq);
                }
            }
            catch (InvalidOperationException)
            {
                PendingReads.Remove(pipestream);
                return null;
            }

            DateTime timestamp = DateTime.Now;
            
            try
            {
                // Checks every 5 ms for up to QREAD_TIMEOUT ms and returns the first queued buffer
                // that unpacks; if none does, the method returns null after the timeout.
                while (DateTime.Now.Subtract(timestamp).TotalMilliseconds < QREAD_TIMEOUT)
                {
                    if (pdq.DataBytes.Count() > 0)
                    {
                        Byte[] buffer = new Byte[0];
                        // TryDequeue removes the buffer, so one that fails to unpack is dropped.
                        // With only one read issued, the loop then just runs out the timeout.
                        pdq.DataBytes.TryDequeue(out buffer);
                        PendingReads.Remove(pipestream);
                        Messages.MessageData messageData = UnPackQuestion(buffer);
                        if (messageData != null)
                        {
                            return messageData;
                        }
                        else
                        {
                            Thread.Sleep(5);
                        }
                    }
                    else
                    {
                        Thread.Sleep(5);
                    }
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Обратный вызов чтения сообщения
        /// </summary>
        /// <param name="ar"></param>
        private static void ReadQuestionCallback(IAsyncResult ar)
        {
            //Пытаемся вытащить наш первоначальный экземпляр
            PipeDataQuestion pdq = (PipeDataQuestion)ar.AsyncState;

            //Получаем Pipe из этого экземпляра
            NamedPipeServerStream pipestream = pdq.Server;

            //EndRead можно дергать, даже если Pipe уже закрыт.
            int readbytes = 0;
            try
            {
                // EndRead returns 0 at end of stream, and an exception also leaves readbytes at 0.
                // In both cases nothing is queued, the read is no longer pending, and GetQuestion
                // ends with null.
                readbytes = pipestream.EndRead(ar);
            }
            catch (Exception)
            {
                // Плохие пакеты, битый поток - гонять внутри ридера сообщений
            }

            if (readbytes > 0)
            {
                // The whole 65536-byte buffer is queued, not just readbytes bytes; the length
                // prefix lets UnPackQuestion cut away the unused tail.
                pdq.DataBytes.Enqueue(pdq.AppBuffer);
            }
            else
            {
                PendingReads.Remove(pipestream);
            }
        }

        public static MessageData GetAnswer(NamedPipeClientStream pipestream)
        {
            object pending;
            PipeDataAnswer pda = PendingReads.TryGetValue(pipestream, out pending) ? (PipeDataAnswer)pending : new PipeDataAnswer(pipestream);

            try
            {
                // One read for the whole answer, as in GetQuestion, taken over from an earlier
                // call that timed out; an InvalidOperationException from BeginRead makes the
                // method return null.
                if (pending == null)
                {
                    PendingReads.Add(pipestream, pda);
                    pipestream.BeginRead(pda.AppBuffer, 0, pda.AppBuffer.Length, ReadAnswerCallback, pda);
                }
            }
            catch (InvalidOperationException)
            {
                PendingReads.Remove(pipestream);
                return null;
            }

            DateTime timestamp = DateTime.Now;

            try
            {
                while (DateTime.Now.Subtract(timestamp).TotalMilliseconds < AREAD_TIMEOUT)
                {
                    // The callback appends the bytes of the read under a lock, so once Data is
                    // not empty it holds the whole read, which this call consumes.
                    if (pda.Data.Count() > 0)
                    {
                        PendingReads.Remove(pipestream);
                        try
                        {
                            // ToArray makes a fresh copy, so the in-place Unprotect never changes
                            // Data and a failed try can be repeated later. A partial buffer whose
                            // length is not a multiple of 16 makes Unprotect throw, and the inner
                            // catch treats this as not yet complete.
                            Byte[] packed;
                            lock (pda.Data)
                            {
                                packed = pda.Data.ToArray();
                            }
                            Messages.MessageData messageData = UnPackAnswer(packed);

                            if (messageData != null)
                            {
                                return messageData;
                            }
                            else
                            {
                                // continue skips the 5 ms sleep and retries at once.
                                continue;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    Thread.Sleep(5);
                }
            }
            catch (Exception)
            {
                return null;
            }

            return null;
        }

        /// <summary>
        /// Обратный вызов чтения сообщения
        /// </summary>
        /// <param name="ar">IAsyncResult</param>
        private static void ReadAnswerCallback(IAsyncResult ar)
        {
            //Пытаемся вытащить наш первоначальный экземпляр
            PipeDataAnswer pda = (PipeDataAnswer)ar.AsyncState;

            //Получаем Pipe из этого экземпляра
            NamedPipeClientStream pipestream = pda.Client;

            //EndRead можно дергать, даже если Pipe уже закрыт.
            int readbytes = 0;
            try
            {
                // As on the server side, an exception leaves readbytes at 0, nothing is appended
                // and the read is no longer pending.
                readbytes = pipestream.EndRead(ar);
            }
            catch (Exception)
            {
                // Плохие пакеты, битый поток - гонять внутри ридера сообщений
            }

            if (readbytes > 0)
            {
                // Only the bytes actually read are copied, so once the read completes, Data is as
                // long as the packed message.
                lock (pda.Data)
                {
                    for (int i = 0; i < readbytes; i++)
                    {
                        pda.Data.Add(pda.AppBuffer[i]);
                    }
                }
            }
            else
            {
                PendingReads.Remove(pipestream);
            }
        }

        /// <summary>
        /// Упаковка сообщения для отправки в pipe
        /// </summary>
        /// <param name="vq"></param>
        /// <returns></returns>
        public static byte[] PackQuestion(Messages.MessageData vq)
        {
            // Builds [4 length bytes][payload][zero padding]. Example: a 100-byte payload gets the
            // header 100,0,0,0, which makes 104 bytes, and 8 zeros pad it to 112.
            List<byte> pack = new List<byte>();
            pack.AddRange(SerializeToBinary<MessageData>(vq));

            //добавление в начало байтов с информацией о длине
            int size = pack.Count;
            // Each Insert at index 0 pushes the earlier bytes right. Inserting the high byte first
            // therefore leaves the low byte at index 0, which is little-endian order.
            pack.Insert(0, (byte)(size >> 24));
            pack.Insert(0, (byte)(size >> 16));
            pack.Insert(0, (byte)(size >> 8));
            pack.Insert(0, (byte)(size >> 0));

            //дополнение буфера до необходимой кратности 16 байт
            if ((pack.Count % 16) != 0)
            {
                do
                {
                    pack.Add(0);
                } while ((pack.Count % 16) != 0);
            }

            byte[] buffer = new byte[pack.Count];
            Array.Copy(pack.ToArray(), buffer, pack.Count);
            // Encrypts the buffer in place with CrossProcess scope, so a different process, such
            // as the other end of the pipe, can reverse it with the same scope.
            ProtectedMemory.Protect(buffer, MemoryProtectionScope.CrossProcess);

            return buffer;
        }

        /// <summary>
        /// Распаковка сообщения, полученного из pipe
        /// </summary>
        /// <param name="packbuffer">Буфер с входящим сообщением</param>
        /// <returns>Структура сообщения</returns>
        private static MessageData UnPackQuestion(byte[] packbuffer)
        {
            //подходливость формата с кратностью байт
            if ((packbuffer == null) || ((packbuffer.Length % 16) != 0))
            {
                return null;
            }

            try
            {
                // Decrypts in place, so the caller's array holds plain bytes afterwards.
                ProtectedMemory.Unprotect(packbuffer, MemoryProtectionScope.CrossProcess);

                List<Byte> unpack = new List<Byte>();
                unpack.AddRange(packbuffer);

                // Rebuilds the little-endian length, with byte 0 as the low byte and byte 3 as the
                // high byte; e.g. 100,0,0,0 gives 100.
                int size = unpack[0];
                unpack.RemoveAt(0);
                size |= (unpack[0] << 8);
                unpack.RemoveAt(0);
                size |= (unpack[0] << 16);
                unpack.RemoveAt(0);
                size |= (unpack[0] << 24);
                unpack.RemoveAt(0);

                // Trailing bytes are removed until exactly size remain. Example: a 65536-byte read
                // buffer with size 100 leaves 65532 bytes after the header, and 65432 of them are
                // dropped. A size more than one beyond the remaining bytes returns null.
                if (size < (unpack.Count + 1))
                {
                    do
                    {
                        unpack.RemoveAt(unpack.Count - 1);
                    } while (size != unpack.Count);
                }
                else if (size > (unpack.Count + 1))
                {
                    return null;
                }

                // Any exception here, including one from a malformed payload, falls to the catch
                // and yields null.
                return DeserializeFromBinary<MessageData>(unpack.ToArray());
            }
            catch (Exception)
            {
                // плохой заголовк или структура \ версия сообщения
            }

            return null;
        }

        /// <summary>
        /// Produces the same layout and protection as PackQuestion: length prefix, padding to 16
        /// and a CrossProcess Protect.
        /// </summary>
        public static byte[] PackAnswer(Messages.MessageData va)
        {
            List<byte> pack = new List<byte>();
            pack.AddRange(SerializeToBinary<MessageData>(va));

            //добавление в начало байтов с информацией о длине
            int size = pack.Count;
            pack.Insert(0, (byte)(size >> 24));
            pack.Insert(0, (byte)(size >> 16));
            pack.Insert(0, (byte)(size >> 8));
            pack.Insert(0, (byte)(size >> 0));

            //дополнение буфера до необходимой кратности 16 байт
            if ((pack.Count % 16) != 0)
            {
                do
                {
                    pack.Add(0);
                } while ((pack.Count % 16) != 0);
            }

            byte[] buffer = new byte[pack.Count];
            Array.Copy(pack.ToArray(), buffer, pack.Count);
            ProtectedMemory.Protect(buffer, MemoryProtectionScope.CrossProcess);

            return buffer;
        }

        /// <summary>
        /// Has no null or length check; an incomplete buffer makes Unprotect or the header reads
        /// throw, and GetAnswer's catch absorbs that and polls again.
        /// </summary>
        private static MessageData UnPackAnswer(byte[] packbuffer)
        {
            ProtectedMemory.Unprotect(packbuffer, MemoryProtectionScope.CrossProcess);

            List<Byte> unpack = new List<Byte>();
            unpack.AddRange(packbuffer);

            int size = unpack[0];
            unpack.RemoveAt(0);
            size |= (unpack[0] << 8);
            unpack.RemoveAt(0);
            size |= (unpack[0] << 16);
            unpack.RemoveAt(0);
            size |= (unpack[0] << 24);
            unpack.RemoveAt(0);

            // Strips the padding the same way as UnPackQuestion; e.g. a 112-byte buffer with size
            // 100 loses its 8 zero bytes.
            if (size != unpack.Count)
            {
                do
                {
                    unpack.RemoveAt(unpack.Count - 1);
                } while (size != unpack.Count);
            }

            try
            {
                return DeserializeFromBinary<MessageData>(unpack.ToArray());
            }
            catch (Exception)
            {
                // плохой заголовк или структура \ версия сообщения
            }

            return null;
        }

        /// <summary>
        /// DataContractSerializer writes XML bytes; for an ISerializable type such as MessageData,
        /// it takes the values from GetObjectData.
        /// </summary>
        private static byte[] SerializeToBinary<T>(T obj)
        {
            if (obj == null)
            { return null; }

            var serializer = new System.Runtime.Serialization.DataContractSerializer(typeof(T));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, obj);
                return stream.ToArray();
            }
        }

        private static T DeserializeFromBinary<T>(byte[] data)
        {
            // An empty array yields default(T), which is null for MessageData, and the unpack
            // callers treat that as no message.
            if (data.Length == 0)
            {
                return default(T);
            }

            using (var stream = new MemoryStream())
            {
                stream.Write(data, 0, data.Length);
                stream.Seek(0, SeekOrigin.Begin);
                var serializer = new System.Runtime.Serialization.DataContractSerializer(typeof(T));
                return (T)serializer.ReadObject(stream);
            }
        }

        public static MessageData CreateMessage_Echo()
        {
            // Every factory starts from the MessageData constructor's defaults and sets only
            // MessageType and, where needed, one payload slot.
            return new MessageData(CurrentDataVersion)
            {
                MessageType = MessageData.MsgType.Q_ECHO
            };
        }

        public static MessageData CreateMessage_GetConnectParamReq(string param)
        {
            return new MessageData(CurrentDataVersion)
            {
                MessageType = MessageData.MsgType.Q_GETCONNPARAM,
                ObjectData = param
            };
        }

        public static MessageData CreateMessage_GetConnectParamResp(string param, string value)
        {
            // The answer carries the name and value as one "param|value" string in ObjectData.
            return new MessageData(CurrentDataVersion)
            {
                MessageType = MessageData.MsgType.A_GETCONNPARAM,
                ObjectData = param + GlobalConst.DATA_SEPARATOR + value
            };
        }

        public static MessageData CreateMessage_ChangeConnectParam(string param, string value)
        {
            return new MessageData(CurrentDataVersion)
            {
                MessageType = MessageData.MsgType.Q_CHANGECONNPARAM,
                ObjectData = param + GlobalConst.DATA_SEPARATOR + value
            };
        }
        
        public static MessageData CreateMessage_GetConnectionInfoReq()
        {
            return new MessageData(CurrentDataVersion)
            {
                MessageType = MessageData.MsgType.Q_GETCONNINFO
            };
        }

        public static MessageData CreateMessage_GetConnectionInfoResp(object[] value)
        {
            // The array travels in ObjectDataBuffer, which MessageData serializes element by
            // element.
            return new MessageData(CurrentDataVersion)
            {
                MessageType = MessageData.MsgType.A_GETCONNINFO,
                ObjectDataBuffer = value
            };
        }

        public static MessageData CreateAnswer_Ack()
        {
            // Ack and Nack carry no payload; only MessageType tells them apart.
            return new MessageData(CurrentDataVersion)
            {
                MessageType = MessageData.MsgType.A_ACK
            };
        }

        public static MessageData CreateAnswer_Nack()
        {
            return new MessageData(CurrentDataVersion)
            {
                MessageType = MessageData.MsgType.A_NACK
            };
        }
    }

    /// <summary>
    /// Small conversion helpers; Serializer and Deserializer are extension methods on object and
    /// byte[].
    /// </summary>
    public static class ValueParser
    {
        public static bool ParseIntToBool(int value)
        {
            // Only 1 maps to true; 0, 2 and -1 all give false.
            return (value == 1) ? true : false;
        }

        public static int ParseBoolToInt(bool value)
        {
            return (value) ? 1 : 0;
        }

        public static byte[] Serializer(this object _object)
        {
            if (_object == null)
            {
                return new byte[0];
            }

            using (MemoryStream stream = new MemoryStream())
            {
                // Uses the object's runtime type, so Deserializer<T> must be called with that
                // type, or a matching contract, to read the bytes back.
                var serializer = new System.Runtime.Serialization.DataContractSerializer(_object.GetType());

                serializer.WriteObject(stream, _object);
                return stream.ToArray();
            };
        }

        public static T Deserializer<T>(this byte[] _byteArray)
        {
            // Null or empty input gives default(T), which matches Serializer returning an empty
            // array for null.
            if (_byteArray == null || _byteArray.Length == 0)
            {
                return default(T);
            }

            using (var stream = new MemoryStream(_byteArray))
            {
                var serializer = new System.Runtime.Serialization.DataContractSerializer(typeof(T));

                return (T)serializer.ReadObject(stream);
            };
        }
    }
}
