/*
 * Event data holding a byte payload; the constructor stores the array reference it is given.
 */
using System;
using System.Net.Sockets;
using System.Reflection;

namespace Serial2OFDService.Events
{
    [System.Reflection.Obfuscation(Exclude = true, Feature = "preserve-identity")]
    class DataToWriteEventArgs : EventArgs
    {
       public byte[] Data { get; set; }

        public DataToWriteEventArgs(byte[] _Data)
        {
            this.Data = _Data;
        }
    }
}
