/*
 * Describes one pipe message: a type code, a data version and several payload slots (an object
 * array, a single object, an int and a string). ISerializable is implemented by hand: the array is
 * flattened into a count plus one entry per element, so a serializer can rebuild it, and the
 * deserializing constructor reads back exactly the keys that GetObjectData writes.
 */
using System;
using System.Runtime.Serialization;
using System.Text;

namespace Serial2OFDInterface.Messages
{
    [Serializable]
    public class MessageData : ISerializable
    {
        /// <summary>
        /// Типы сообщений
        /// </summary>
        public enum MsgType : int
        {
            /// <summary>
            /// A newly constructed message holds NONE until a factory sets MessageType.
            /// </summary>
            NONE = -1,

            /// <summary>
            /// Q_ codes are requests and A_ codes are answers. The numbers are stored as long in
            /// the serialized data, so changing one breaks peers that still use the old value.
            /// </summary>
            Q_ECHO = 0x01,               //request ECHO
            
            A_ACK = 0x02,                //acknowledge
            A_NACK = 0x03,               //not acknowledge
            
            Q_GETCONNPARAM = 0x14,       //request get connection param
            A_GETCONNPARAM = 0x15,       //answer to request get connection
            Q_CHANGECONNPARAM = 0x16,    //request change connection param
            
            Q_GETCONNINFO = 0x1E,        //request get connection status information
            A_GETCONNINFO = 0x1F,        //answer get connection status information
        }

        /// <summary>
        /// Массив объектов, передаваемых в сообщении
        /// </summary>
        public object[] ObjectDataBuffer { get; set; }

        /// <summary>
        /// Объект, передаваемый одиночно в сообщении
        /// </summary>
        public object ObjectData { get; set; }

        /// <summary>
        /// Целочисленное значение, передаваемое одиночно в сообщении
        /// </summary>
        public int IntData { get; set; }

        /// <summary>
        /// Строчное значение, передаваемое одиночно в сообщении
        /// </summary>
        public string StrData { get; set; }

        /// <summary>
        /// Тип данных
        /// </summary>
        public DataVersion Version { get; set; }

        public enum DataVersion : int
        {
            NONE = 0,
            VERSION_1 = 1
        }

        /// <summary>
        /// Тип сообщения (запрос, ответ и т.п.)
        /// </summary>
        public MsgType MessageType { get; set; }

        /// <summary>
        /// Создание пустой структуры сообщений
        /// </summary>
        /// <param name="dv">Версия информации в сообщении</param>
        public MessageData(DataVersion dv)
        {
            // An empty array rather than null keeps ObjectDataBuffer.Length usable in
            // GetObjectData.
            ObjectDataBuffer = new Object[0];
            ObjectData = new Object();
            IntData = 0;
            StrData = null;
            Version = dv;
            MessageType = MsgType.NONE;
        }

        protected MessageData(SerializationInfo info, StreamingContext context)
        {
            // The count is read first. It may not be negative or exceed the number of stored
            // entries, which stops a bad count from allocating a huge array before any element is
            // read.
            long length = info.GetInt64("MessageData_ObjectDataBuffer_Size");
            if (length < 0 || length > info.MemberCount)
            {
                throw new SerializationException("MessageData_ObjectDataBuffer_Size");
            }
            ObjectDataBuffer = new Object[length];

            for (int i = 0; i < length; i++)
            {
                // Element keys use a hex index of at least two digits; element 10 is
                // "MessageData_ObjectDataBuffer0A" and element 256 is
                // "MessageData_ObjectDataBuffer100".
                ObjectDataBuffer[i] = info.GetValue(String.Format("MessageData_ObjectDataBuffer{0:X2}", i), typeof(Object));
            }

            ObjectData = info.GetValue("MessageData_ObjectData", typeof(Object));
            // Written as an int, but read via GetInt64 and narrowed back to int.
            IntData = (int)info.GetInt64("MessageData_IntData");
            StrData = info.GetString("MessageData_StrData");
            Version = (DataVersion)info.GetInt64("MessageData_Version");
            MessageType = (MsgType)info.GetInt64("MessageData_MessageType");
        }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The count must be written along with the elements so that the constructor knows how
            // many indexed keys to read.
            info.AddValue("MessageData_ObjectDataBuffer_Size", ObjectDataBuffer.Length);

            for (int i = 0; i < ObjectDataBuffer.Length; i++)
            {
                info.AddValue(String.Format("MessageData_ObjectDataBuffer{0:X2}", i), ObjectDataBuffer[i], typeof(Object));
            }

            info.AddValue("MessageData_ObjectData", ObjectData, typeof(Object));
            info.AddValue("MessageData_IntData", IntData);
            info.AddValue("MessageData_StrData", StrData);
            // Both enums are stored as long, and the constructor casts the GetInt64 values back to
            // each enum.
            info.AddValue("MessageData_Version", (long)Version);
            info.AddValue("MessageData_MessageType", (long)MessageType);
        }
    }
}
