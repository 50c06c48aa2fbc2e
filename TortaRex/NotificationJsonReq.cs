using System;
using System.Runtime.Serialization;

namespace TortaRex
{
    /// <summary>
    /// NotificationJsonReq
    /// </summary>
    [DataContract()]
    public class NotificationJsonReq
    {
        /// <summary>
        /// Gets or sets ID.
        /// </summary>
        [DataMember(Name = "ID")]
        public string ID { get; set; }

        /// <summary>
        /// Gets or sets Notification.
        /// </summary>
        [DataMember(Name = "P")]
        public NotificationInfo Notification { get; set; }
    }
    /// <summary>
    /// The DataMember names must match the short JSON keys the service sends. Properties can be
    /// renamed freely, but the Name values cannot.
    /// </summary>
    [DataContract()]
    public class NotificationInfo
    {
        /// <summary>
        /// Gets or sets BoxId.
        /// </summary>
        [DataMember(Name = "B")]
        public string BoxId { get; set; }

        /// <summary>
        /// Gets or sets Type.
        /// </summary>
        [DataMember(Name = "A")]
        public string Type { get; set; }

        /// <summary>
        /// Read from the JSON key "IT".
        /// </summary>
        [DataMember(Name = "IT")]
        public string ItemId { get; set; }

        /// <summary>
        /// Gets or sets FolderId.
        /// </summary>
        [DataMember(Name = "FO")]
        public string FolderId { get; set; }
    }
}
