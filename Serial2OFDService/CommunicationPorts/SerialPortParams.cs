/*
 * Holds the line settings for a serial port as a mutable bag of values, starting either from the
 * field defaults or from one of four preset profiles chosen by the enum. Every property is a plain
 * get/set over its backing field with no validation, so callers may overwrite any preset value
 * after construction.
 */
using System.IO.Ports;

namespace Serial2OFDService.CommunicationPorts
{
    /// <summary>
    /// Preset numbers select a profile in the constructor below; Manual has no case there, so it
    /// keeps the field defaults.
    /// </summary>
    public enum SerialDefaultSettings
    {
        Default_1 = 1,
        Default_2 = 2,
        Default_3 = 3,
        Default_4 = 4,
        Manual = 99
    }

    public class SerialPortParams
    {
        /// <summary>
        /// Field initializers double as the Manual profile: 38400 baud, 8 data bits, one stop bit,
        /// and zero-valued Parity.None and Handshake.None, matching Default_1.
        /// </summary>
        private int _baudRate = 38400;
        private Parity _parity;
        private StopBits _stopBits = StopBits.One;
        private int _dataBits = 8;
        /// <summary>
        /// Empty rather than null; no preset assigns it, so it is only set through PortName.
        /// </summary>
        private string _portName = string.Empty;
        private Handshake _handshake;
        private bool _rts;
        private bool _dtr;

        public SerialPortParams()
        { }

        public SerialPortParams(SerialDefaultSettings rs232Settings)
            : this()
        {
            // Values outside the four presets, including Manual or an undefined cast integer,
            // match no case and leave the initializer values untouched.
            switch (rs232Settings)
            {
                case SerialDefaultSettings.Default_1:
                    _baudRate = 38400;
                    _dataBits = 8;
                    _parity = Parity.None;
                    _stopBits = StopBits.One;
                    _handshake = Handshake.None;
                    _rts = false;
                    _dtr = false;
                    break;
                // The only preset with different framing: 19200 baud, 7 data bits with odd parity,
                // and RTS raised.
                case SerialDefaultSettings.Default_2:
                    _baudRate = 19200;
                    _dataBits = 7;
                    _parity = Parity.Odd;
                    _stopBits = StopBits.One;
                    _handshake = Handshake.None;
                    _rts = true;
                    _dtr = false;
                    break;
                case SerialDefaultSettings.Default_3:
                    _baudRate = 57600;
                    _dataBits = 8;
                    _parity = Parity.None;
                    _stopBits = StopBits.One;
                    _handshake = Handshake.None;
                    _rts = false;
                    _dtr = false;
                    break;
                // Fastest preset; apart from the baud rate it is identical to Default_1 and
                // Default_3.
                case SerialDefaultSettings.Default_4:
                    _baudRate = 115200;
                    _dataBits = 8;
                    _parity = Parity.None;
                    _stopBits = StopBits.One;
                    _handshake = Handshake.None;
                    _rts = false;
                    _dtr = false;
                    break;

            }
        }

        public int BaudRate
        {
            get { return _baudRate; }
            set { _baudRate = value; }
        }

        public Parity Parity
        {
            get { return _parity; }
            set { _parity = value; }
        }

        public StopBits StopBits
        {
            get { return _stopBits; }
            set { _stopBits = value; }
        }

        public int DataBits
        {
            get { return _dataBits; }
            set { _dataBits = value; }
        }

        public string PortName
        {
            get { return _portName; }
            set { _portName = value; }
        }

        public Handshake HandshakeProp
        {
            get { return _handshake; }
            set { _handshake = value; }
        }

        public bool Dtr
        {
            get { return _dtr; }
            set { _dtr = value; }
        }

        public bool Rts
        {
            get { return _rts; }
            set { _rts = value; }
        }
    }
}
