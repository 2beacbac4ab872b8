/*
 * Event plumbing for port status changes: the delegate passes a sender plus arguments holding one
 * read-only Closed or Opened value set at construction.
 */
using System;

namespace Serial2OFDService.CommunicationPorts
{
    internal delegate void PortStatusEventHandler(object sender, PortStatusEventArgs e);

    internal class PortStatusEventArgs : EventArgs
    {
        public PortStatusEventArgs(StatusType newStatus)
        {
            this.status = newStatus;
        }

        public enum StatusType { Closed, Opened }

        private StatusType status;
        public StatusType Status
        {
            get { return this.status; }
        }

    }
}
