/*
 * Reads and updates the reported state of a Windows service through the Win32 QueryServiceStatus
 * and SetServiceStatus calls on a stored handle. SetStatus queries first, so the other fields of
 * the status structure keep their current values, and then changes only the state and the wait
 * hint. With a zero handle, SetStatus only logs and GetStatus reports stopped.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace Serial2OFDService.Tools
{
    [Obfuscation(Exclude = true, Feature = "preserve-identity")]
    public class ServiceStatusManager
    {
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool SetServiceStatus(System.IntPtr handle, ref ServiceStatus serviceStatus);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool QueryServiceStatus(System.IntPtr handle, ref ServiceStatus serviceStatus);


        /// <summary>
        /// A single buffer reused by both API calls, holding whatever the last query returned.
        /// </summary>
        private ServiceStatus serviceStatus;
        private System.IntPtr ServiceHandle = System.IntPtr.Zero;

        //------------------------------------------------------------------------//
        public ServiceStatusManager(System.IntPtr handle)
        {
            ServiceHandle = handle;
        }

        //------------------------------------------------------------------------//
        public void SetStatus(ServiceState ssvalue)
        {
            Log.Write(Log.MFNAMECLASS(), Log.VERBOSITY_VERBOSE, "Service Status:" + ssvalue);

            if (ServiceHandle != System.IntPtr.Zero)
            {
                QueryServiceStatus(ServiceHandle, ref serviceStatus);

                // The wait hint is in milliseconds, so 100000 gives the service control manager
                // 100 s before it expects the next status update while a state is pending.
                serviceStatus.dwWaitHint = 100000;
                serviceStatus.dwCurrentState = ssvalue;
                SetServiceStatus(ServiceHandle, ref serviceStatus);
            }
        }

        //------------------------------------------------------------------------//
        public ServiceState GetStatus()
        {
            if (ServiceHandle != System.IntPtr.Zero)
            {
                QueryServiceStatus(ServiceHandle, ref serviceStatus);
                return serviceStatus.dwCurrentState;
            }
            return ServiceState.SERVICE_STOPPED;
        }

        //------------------------------------------------------------------------//
        public enum ServiceState : int
        {
            /// <summary>
            /// These values equal the Win32 service state codes, because they are passed straight
            /// to the API.
            /// </summary>
            SERVICE_STOPPED = 0x00000001,
            SERVICE_START_PENDING = 0x00000002,
            SERVICE_STOP_PENDING = 0x00000003,
            SERVICE_RUNNING = 0x00000004,
            SERVICE_CONTINUE_PENDING = 0x00000005,
            SERVICE_PAUSE_PENDING = 0x00000006,
            SERVICE_PAUSED = 0x00000007,
        }

        //------------------------------------------------------------------------//
        public struct ServiceStatus
        {
            /// <summary>
            /// Seven sequential int-sized fields in this order let the struct marshal directly as
            /// the native service status record.
            /// </summary>
            public int dwServiceType;
            public ServiceState dwCurrentState;
            public int dwControlsAccepted;
            public int dwWin32ExitCode;
            public int dwServiceSpecificExitCode;
            public int dwCheckPoint;
            public int dwWaitHint;
        };
    }
}
