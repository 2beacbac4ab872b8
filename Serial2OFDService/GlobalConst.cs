/*
 * Reads the service settings once from appSettings into static fields, falling back to built-in
 * defaults when a key is missing or empty, and holds fixed names and switches.
 */
using System.Configuration;

namespace Serial2OFDService
{
    /// <summary>
    /// Summary description for Constants.
    /// </summary>
    public class GlobalConst
    {
        public const string PIPE_NAME = "Serial2OFDServicePipe";
        
        public const char DATA_SEPARATOR = '|';
        /// <summary>
        /// Timeouts default to 2000 when the key is missing or empty; any other value goes through
        /// int.Parse, so a non-numeric entry throws while the class initializes and every later use
        /// of GlobalConst fails with TypeInitializationException.
        /// </summary>
        public static readonly int OFD_READ_DATA_TIMEOUT = int.Parse(string.IsNullOrEmpty(ConfigurationManager.AppSettings.Get("OfdReadDataTimeout")) ? "2000" : ConfigurationManager.AppSettings["OfdReadDataTimeout"]);
        public static readonly int PRN_READ_DATA_TIMEOUT = int.Parse(string.IsNullOrEmpty(ConfigurationManager.AppSettings.Get("PrnReadDataTimeout")) ? "2000" : ConfigurationManager.AppSettings["PrnReadDataTimeout"]);
        /// <summary>
        /// These switches are fixed in code and are not read from configuration.
        /// </summary>
        public static readonly bool COM_COMMUNICATION_PRINTER_OFD_ASYNC = false;
        public static readonly bool COM_COMMUNICATION_ENABLE_UI_COMMUNICATION = true;
        public static readonly bool COM_BYPASS_OFD_PING = true;

        //OFD 
        public static string OFDIp = string.IsNullOrEmpty(ConfigurationManager.AppSettings.Get("OFDIp")) ? "109.73.43.4" : ConfigurationManager.AppSettings["OFDIp"];
        /// <summary>
        /// The port falls back to 19086; like the timeouts, a non-numeric value makes the static
        /// initializer throw.
        /// </summary>
        public static int OFDPort =  string.IsNullOrEmpty(ConfigurationManager.AppSettings.Get("OFDPort")) ? 19086 : int.Parse(ConfigurationManager.AppSettings["OFDPort"]);

        //Printer
        public static string PrinterPortName = string.IsNullOrEmpty(ConfigurationManager.AppSettings.Get("PrinterPortName")) ? "COM1" : ConfigurationManager.AppSettings["PrinterPortName"];
        public static string PrinterPortConfig = string.IsNullOrEmpty(ConfigurationManager.AppSettings.Get("PrinterPortConfig")) ? "8N1" : ConfigurationManager.AppSettings["PrinterPortConfig"];
        /// <summary>
        /// The indexer and Get read the same appSettings entry; the baud rate defaults to 57600 and
        /// the handshake to 0.
        /// </summary>
        public static int PrinterBaudare = string.IsNullOrEmpty(ConfigurationManager.AppSettings["PrinterBaudare"]) ? 57600 : int.Parse(ConfigurationManager.AppSettings["PrinterBaudare"]);
        public static int PrinterHandshake =  string.IsNullOrEmpty(ConfigurationManager.AppSettings["PrinterHandshake"]) ? 0 : int.Parse(ConfigurationManager.AppSettings["PrinterHandshake"]);

    }
}
