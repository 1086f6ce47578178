/*
 * Loads settings.json from the application folder into the static settings and takes the room name
 * from the first argument, or empty when there is none. It then runs a LongzhuThanksThread on its
 * own thread. When a line is entered on the console, it calls stop and waits for that thread to
 * end.
 */
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace BilibiliThanksBLL
{
    class Program
    {
        static void Main(String[] args)
        {
            loadSettings();
            BilibiliThanksBLL.RoomName = args.Length > 0 ? args[0] : "";
            LongzhuThanksThread longzhu = new LongzhuThanksThread();
            Thread thread = new Thread(longzhu.start);
            thread.Start();
            Console.ReadLine();
            longzhu.stop();
            thread.Join();
        }

        public static void loadSettings()
        {
            // A missing ShowSecond, ShowSize, isNoThanks or isOnlyGift makes its cast throw, while
            // a missing string key gives null.
            JObject settings = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json")));
            BilibiliThanksBLL.ThanksString = (String)settings["ThanksString"];
            BilibiliThanksBLL.NoThanksString = (String)settings["NoThanksString"];
            BilibiliThanksBLL.ShowSecond = (int)settings["ShowSecond"];
            BilibiliThanksBLL.ShowSize = (int)settings["ShowSize"];
            BilibiliThanksBLL.isNoThanks = (bool)settings["isNoThanks"];
            ControlBLL.isOnlyGift = (bool)settings["isOnlyGift"];
        }
    }
}
