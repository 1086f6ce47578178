/*
 * Runs LongzhuThanksThread against a local LongzhuServer that is reached through the default HTTP
 * proxy. Tests post chat messages to a room id and poll BilibiliThanksBLL.CurrentStr until the
 * expected display appears. Each test reloads settings, clears the shared list and display, starts
 * the worker on its own thread, and stops and joins it on dispose.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace BilibiliThanksBLL
{
    // One class, so that the tests of the static settings and list never run at the same time.
    public class BackEndTests : IDisposable
    {
        /// <summary>
        /// These are the texts the worker shows after connecting and when the room is offline or
        /// cannot be reached.
        /// </summary>
        const String welcome = "o(∩_∩)o 哈哈欢迎送礼物o(∩_∩)o ";
        const String offline = "******当前主播不在线或连接失败******";
        /// <summary>
        /// Port 0 lets the system pick a free port; server.Urls then holds the bound address used
        /// for the proxy and the posts.
        /// </summary>
        static readonly WebApplication server = LongzhuServer.Start(new String[]
        {
            "--urls", "http://127.0.0.1:0", "--Rooms:gifts=1", "--Rooms:queue=2", "--Rooms:raw=3", "--Rooms:ending=4",
            "--Rooms:failing=5"
        });
        LongzhuThanksThread longzhu;
        Thread thread;

        static BackEndTests()
        {
            // Routes every client that uses the default proxy, Common's included, to the local
            // server, so room pages and chat URLs on any host land there.
            HttpClient.DefaultProxy = new WebProxy(server.Urls.First());
        }

        public BackEndTests()
        {
            // Restores settings that earlier tests changed, such as ShowSize or isOnlyGift.
            Program.loadSettings();
            ControlBLL.list.Clear();
            BilibiliThanksBLL.SetCurrentStr("");
        }

        public void Dispose()
        {
            // Null when no worker was started; the bounded join keeps a stuck thread from hanging
            // the run.
            longzhu?.stop();
            thread?.Join(3000);
        }

        void start(String roomName)
        {
            BilibiliThanksBLL.RoomName = roomName;
            longzhu = new LongzhuThanksThread();
            thread = new Thread(longzhu.start);
            thread.Start();
        }

        static void showsSoon(Func<String, bool> shown)
        {
            // Polls every 50 ms for up to 200 tries, about 10 seconds, then asserts with the last
            // text as the message.
            for (int i = 0; i < 200 && !shown(BilibiliThanksBLL.CurrentStr); i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(shown(BilibiliThanksBLL.CurrentStr), BilibiliThanksBLL.CurrentStr);
        }

        static void post(String path, String body)
        {
            using HttpClient client = new HttpClient();
            client.PostAsync(server.Urls.First() + path, new StringContent(body)).Result.EnsureSuccessStatusCode();
        }

        static String gift(String itemType, int number, String username)
        {
            return "{\"type\":\"gift\",\"msg\":{\"itemType\":\"" + itemType + "\",\"number\":" + number + ",\"user\":{\"username\":\"" + username + "\"}}}";
        }

        const String chat = "{\"type\":\"chat\",\"msg\":{\"content\":\"hi\",\"user\":{\"username\":\"Carol\"}}}";

        [Fact]
        public void thanksStringIsPickedFromTemplates()
        {
            // Only blank or whitespace lines are given, so the default comes back.
            Assert.Equal("default", ControlBLL.getRandomThanksString("\n \r\n", "default"));
            for (int i = 0; i < 20; i++)
            {
                // The \r is trimmed and the empty middle line skipped, which leaves two
                // candidates.
                Assert.Contains(ControlBLL.getRandomThanksString("a $sender$\r\n\nb $gift$\n", "default"), new[] { "a $sender$", "b $gift$" });
            }
        }

        [Fact]
        public void lowerSlotsAreCutToTheirShare()
        {
            long now = Common.Common.GetTimeStamp();
            // Slot 0 returns sendTime unchanged, even when it lies in the future.
            Assert.Equal(now + 5, ControlBLL.optimizShowTime(0, 3, 9, now + 5));
            // Slot 2 of 3 over 9 s gives 2 * 9 / 3 = 6, so the bound is now - 6; that is older
            // than now - 1 and wins, while now - 8 on the next line is older still and stays.
            Assert.Equal(now - 6, ControlBLL.optimizShowTime(2, 3, 9, now - 1));
            Assert.Equal(now - 8, ControlBLL.optimizShowTime(2, 3, 9, now - 8));
        }

        [Fact]
        public void giftsAreThanked()
        {
            start("gifts");
            showsSoon(s => s == welcome);
            post("/chatroom/send/1", gift("flower", 3, "Alice"));
            post("/chatroom/send/1", chat);
            post("/chatroom/send/1", gift("xyz", 1, " Bob "));
            // The chat line is left out, the padded name appears trimmed, and the unknown item
            // type is shown as given.
            showsSoon(s => s == "感谢 Alice 送的 3 个 鲜花\n感谢 Bob 送的 1 个 xyz");
            longzhu.stop();
            Assert.True(thread.Join(2000));
        }

        [Fact]
        public void waitingGiftsShowAsLinesLeave()
        {
            // One slot held for one second, so the second gift waits until the first line's time
            // runs out, and then the welcome returns.
            BilibiliThanksBLL.ShowSize = 1;
            BilibiliThanksBLL.ShowSecond = 1;
            start("queue");
            showsSoon(s => s == welcome);
            post("/chatroom/send/2", gift("flower", 1, "Alice"));
            post("/chatroom/send/2", gift("kobe", 2, "Bob"));
            showsSoon(s => s == "感谢 Alice 送的 1 个 鲜花");
            showsSoon(s => s == "感谢 Bob 送的 2 个 科比");
            showsSoon(s => s == welcome);
        }

        [Fact]
        public void rawMessagesAreShown()
        {
            // With isOnlyGift off, non-gift messages are shown raw after a "Msgs: " prefix.
            ControlBLL.isOnlyGift = false;
            start("raw");
            showsSoon(s => s == welcome);
            post("/chatroom/send/3", chat);
            showsSoon(s => s.StartsWith("Msgs: ") && s.Contains("\"hi\""));
        }

        [Fact]
        public void endedStreamShowsOffline()
        {
            start("ending");
            showsSoon(s => s == welcome);
            // Once the room is removed, polls get a bare empty result with no callback wrapper;
            // the worker then shows the offline text and its thread ends by itself.
            post("/chatroom/close/4", "");
            showsSoon(s => s == offline);
            Assert.True(thread.Join(2000));
        }

        [Fact]
        public void errorsAreReported()
        {
            // An unknown room gets the not-live page, which leads to the offline text.
            start("nobody");
            showsSoon(s => s == offline);

            BilibiliThanksBLL.SetCurrentStr("shown");
            BilibiliThanksBLL.RoomName = "";
            // With an empty room name, start returns on the calling thread and leaves the display
            // untouched.
            new LongzhuThanksThread().start();
            Assert.Equal("shown", BilibiliThanksBLL.CurrentStr);

            // The site answers 404 for a page under a deeper path.
            start("a/b");
            showsSoon(s => s == "错误301: 线程出错, 请重试");

            // The chat server stops answering mid-stream: the polls keep their pace and stop() ends the thread.
            start("failing");
            showsSoon(s => s == welcome);
            WebProxy proxy = (WebProxy)HttpClient.DefaultProxy;
            Uri address = proxy.Address;
            // Port 1 refuses connections, so every request fails while the worker keeps running.
            proxy.Address = new Uri("http://127.0.0.1:1");
            try
            {
                Thread.Sleep(2000);
                longzhu.stop();
                Assert.True(thread.Join(2000));
            }
            finally
            {
                // Restores the shared proxy so later tests reach the server again.
                proxy.Address = address;
            }
        }
    }
}
