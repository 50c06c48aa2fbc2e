using System;

namespace DRABEVEX.Services.Core.DTO
{
    /// <summary>
    /// One chat message of a box, as the box REST API carries it.
    /// </summary>
    public class ChatDto
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public string Sender { get; set; }
        public DateTime Time { get; set; }
    }
}
