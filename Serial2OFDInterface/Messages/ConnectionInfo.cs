/*
 * Holds one hardware-port connection's status (a numeric type, a connected flag and a description)
 * and serializes it through ISerializable under three fixed keys.
 */
using System;
using System.Runtime.Serialization;

namespace Serial2OFDInterface.Messages
{
    /// <summary>
    /// Структура с общей информацией о соединении по аппаратному порту (ОФД - принтер)
    /// </summary>
    [Serializable]
    public class ConnectionInfo : ISerializable
    {
        public Int32 Type { get; set; }
        public Boolean IsConnected { get; set; }
        public String Description { get; set; }

        /// <summary>
        /// Leaves Type at 0, IsConnected false and Description null.
        /// </summary>
        public ConnectionInfo()
        {
        }

        public ConnectionInfo(Int32 type, Boolean isConnected, String description)
        {
            Type = type;
            IsConnected = isConnected;
            Description = description;
        }

        /// <summary>
        /// Reads exactly the three keys that GetObjectData writes; renaming a key on only one side
        /// makes the lookup throw during deserialization.
        /// </summary>
        public ConnectionInfo(SerializationInfo info, StreamingContext context)
        {
            Type = info.GetInt32("Type");
            IsConnected = info.GetBoolean("IsConnected");
            Description = info.GetString("Description");
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Type", Type);
            info.AddValue("IsConnected", IsConnected);
            info.AddValue("Description", Description);
        }
    }
}
