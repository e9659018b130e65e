/*
 * Event data holding one status string, raised by UpdateUtility's FileUpdateError event when a
 * file cannot be copied.
 */
using System;

namespace IOT.Common.Update
{
    public class StatusEventArgs : EventArgs
    {
        public String Status { get; set; }

        public StatusEventArgs() : base() { }

        public StatusEventArgs(string status)
            : this()
        {
            this.Status = status;
        }
    }
}
