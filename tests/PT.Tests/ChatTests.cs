/*
 * Exercises the TortaRex ChatService and HttpHandler over HTTP: sending and paging messages,
 * fetching one by id, failing on an unknown id, the notification stream and its reconnect timing,
 * a login without a session, and a client configured for a port with no server. Each test instance
 * gets its own box name, so counts and pages are not disturbed by messages other tests leave on
 * the shared server. The last test runs its client in a separate application domain with an edited
 * copy of the configuration file and passes results back through domain data.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using DRABEVEX.Services.Core.Configuration;
using DRABEVEX.Services.Core.DTO;
using DRABEVEX.Services.Core.Objects;
using TortaRex;
using Xunit;

namespace PT.Tests
{
    /// <summary>
    /// TortaRex against the chat server stand-in, which .ci/run starts on localhost:8443
    /// (stubs/ChatServer/start.sh); the test settings in App.config point the library at it.
    /// </summary>
    public class ChatTests
    {
        readonly UserSession session = new UserSession { DrabeVexID = "ann", JSessionID = "test-session" };
        /// <summary>
        /// xUnit builds a new instance for each test, so every test writes to a fresh, empty box.
        /// </summary>
        readonly string box = "box-" + Guid.NewGuid().ToString("N");
        readonly ChatService chat;

        public ChatTests()
        {
            chat = new ChatService(session, ProxySettings.Instance);
        }

        [Fact]
        public void SentMessagesAreReadBackByPageAndById()
        {
            // 22 messages with pages of 20: page 0 holds the newest twenty, "message 22" down to
            // "message 3", and page 1 holds the remaining "message 2" and "message 1", newest
            // first.
            var sent = Enumerable.Range(1, 22).Select(i => chat.SendChatMessage(new ChatDto { Text = "message " + i, Sender = "ann" }, box)).ToList();

            Assert.All(sent, m => Assert.False(string.IsNullOrEmpty(m.Id)));
            // The send returns the message with its id and time filled in; the time must be within
            // the last minute.
            Assert.True(sent[0].Time > DateTime.Now.AddMinutes(-1));
            var page0 = chat.GetLastChats(box, session, 0).Result;
            var page1 = chat.GetLastChats(box, session, 1).Result;
            Assert.Equal(20, page0.Count);
            Assert.Equal("message 22", page0[0].Text);
            Assert.Equal(new[] { "message 2", "message 1" }, page1.Select(m => m.Text));
            // sent[4] is the fifth message sent, "message 5".
            var single = chat.GetSingleMessage(box, sent[4].Id);
            Assert.Equal("message 5", single.Text);
            Assert.Equal("ann", single.Sender);
        }

        [Fact]
        public void AnUnknownMessageFailsAsNoResponse()
        {
            var error = Assert.Throws<Exception>(() => chat.GetSingleMessage(box, "no-such-id"));

            Assert.Equal("Response object is null", error.Message);
        }

        [Fact]
        public void TheNotificationStreamReportsEachStoredMessage()
        {
            var lines = new BlockingCollection<string>();
            // httpHandler is reached through the type, so the handler attached here stays on an
            // object shared by every ChatService.
            ChatService.httpHandler.NotificationOccured += (sender, e) => lines.Add(e.Json);
            chat.Login().Wait();
            // The pause gives the notification stream time to connect before the message is sent,
            // so its notification is not missed.
            Thread.Sleep(1000);

            var sent = chat.SendChatMessage(new ChatDto { Text = "hello", Sender = "ann" }, box);

            NotificationJsonReq notification = null;
            // Lines for other boxes are skipped; the loop ends on a matching box or after five
            // seconds with no new line.
            while (notification?.Notification.BoxId != box && lines.TryTake(out var line, TimeSpan.FromSeconds(5)))
            {
                notification = (NotificationJsonReq)new DataContractJsonSerializer(typeof(NotificationJsonReq)).ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(line)));
            }
            Assert.Equal(box, notification.Notification.BoxId);
            Assert.Equal(sent.Id, notification.Notification.ItemId);
            Assert.Equal("CHAT", notification.Notification.Type);
        }

        [Fact]
        public void TheNotificationStreamWaitsBeforeItTriesAgain()
        {
            // A server that takes each connection and closes it at once.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var connections = 0;
            System.Threading.Tasks.Task.Run(() =>
            {
                while (true)
                {
                    using (listener.AcceptTcpClient()) Interlocked.Increment(ref connections);
                }
            });

            // After the first connection closes, a count of exactly one two seconds later shows
            // the handler did not reconnect within that time.
            new HttpHandler().DoGetRequestLogin("http://localhost:" + ((System.Net.IPEndPoint)listener.LocalEndpoint).Port + "/notifications", session);
            Thread.Sleep(2000);
            listener.Stop();

            Assert.Equal(1, connections);
        }

        [Fact]
        public async System.Threading.Tasks.Task LoginWithoutASessionFails()
        {
            // A null session makes Login throw NullReferenceException.
            await Assert.ThrowsAsync<NullReferenceException>(() => new ChatService(null, ProxySettings.Instance).Login());
        }

        [Fact]
        public void GetLastChatsGivesNullWhenNoServerAnswers()
        {
            // A program whose settings point at a port where no server runs: its own application
            // domain with its own .config file, while the shared chat server keeps running.
            var configFile = Path.GetTempFileName();
            // The copied configuration is the current one with every "localhost:8443" replaced by
            // "localhost:1", where nothing listens.
            File.WriteAllText(configFile, File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile).Replace("localhost:8443", "localhost:1"));
            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = configFile };
            var program = AppDomain.CreateDomain("stopped-server", null, setup);
            try
            {
                // DoCallBack runs the static method inside the new domain, where ConfigManager
                // reads the edited file; results come back only through SetData and GetData.
                program.DoCallBack(LoadLastChats);

                // Checking the domain value first proves the client really used the edited
                // settings, so the null result is due to the unreachable port.
                Assert.Equal("localhost:1", program.GetData("domain"));
                Assert.Equal(true, program.GetData("isNull"));
            }
            finally
            {
                // Unloading first releases the domain before its configuration file is deleted.
                AppDomain.Unload(program);
                File.Delete(configFile);
            }
        }

        static void LoadLastChats()
        {
            var session = new UserSession { DrabeVexID = "ann" };
            AppDomain.CurrentDomain.SetData("domain", DRABEVEX.Services.Core.Configurations.ConfigManager.DrabeVexDomain);
            // GetLastChats yields null rather than throwing when no server answers.
            AppDomain.CurrentDomain.SetData("isNull", new ChatService(session, ProxySettings.Instance).GetLastChats("box-1", session, 0).Result == null);
        }
    }
}
