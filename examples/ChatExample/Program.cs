using System;
using System.Threading;
using DRABEVEX.Services.Core.Configuration;
using DRABEVEX.Services.Core.DTO;
using DRABEVEX.Services.Core.Objects;
using TortaRex;

namespace ChatExample
{
    /// <summary>
    /// Logs in to the notification stream, sends two chat messages to a box, reads them back by
    /// page and by id, and prints the notifications it receives.
    /// Usage: ChatExample.exe [box id]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var box = args.Length > 0 ? args[0] : "box-1";
            var session = new UserSession { DrabeVexID = "ann", JSessionID = "example-session" };
            var chat = new ChatService(session, ProxySettings.Instance);
            var notifications = 0;
            ChatService.httpHandler.NotificationOccured += (sender, e) =>
            {
                Console.WriteLine("Notification: " + e.Json);
                Interlocked.Increment(ref notifications);
            };

            chat.Login().Wait();
            // The stream opens in the background; give it a moment before sending.
            Thread.Sleep(1000);

            var first = chat.SendChatMessage(new ChatDto { Text = "Hello team", Sender = "ann" }, box);
            var second = chat.SendChatMessage(new ChatDto { Text = "The plan is in the box", Sender = "ann" }, box);
            Console.WriteLine($"Sent: #{first.Id} at {first.Time:u}, #{second.Id} at {second.Time:u}");

            var page = chat.GetLastChats(box, session, 0).Result;
            Console.WriteLine("Page 0 of " + box + ":");
            foreach (var message in page)
            {
                Console.WriteLine($"  #{message.Id} {message.Sender}: {message.Text}");
            }

            var single = chat.GetSingleMessage(box, first.Id);
            Console.WriteLine($"Message #{single.Id}: {single.Text}");

            for (var i = 0; i < 50 && Volatile.Read(ref notifications) < 2; i++)
            {
                Thread.Sleep(100);
            }
            Console.WriteLine("Notifications received: " + notifications);
            // The notification stream that Login opened stays open and would keep the process alive.
            Environment.Exit(0);
            return 0;
        }
    }
}
