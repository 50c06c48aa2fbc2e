/*
 * Carries one raw line of the notification stream to NotificationOccured handlers.
 */
using System;

namespace TortaRex
{
    public class NotificationEventArgs : EventArgs
    {
        public string Json { get; internal set; }

        public NotificationEventArgs(String Json)
        {
            this.Json = Json;


        }
    }
}
