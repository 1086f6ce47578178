/*
 * Holds process-wide settings and the current display text in static fields shared by every
 * thread. SetCurrentStr prints text only when it differs from what is stored, so repeated updates
 * stay quiet. Log appends a timestamped line to log.txt, resolved against the working directory.
 */
using System;
using System.IO;

namespace BilibiliThanksBLL
{
    class BilibiliThanksBLL
    {
        public static String RoomName = "";
        public static String ThanksString = "";
        public static String NoThanksString = "";
        public static int ShowSecond;
        public static int ShowSize;
        public static bool isNoThanks;
        /// <summary>
        /// Starts empty, so SetCurrentStr("") neither changes it nor prints.
        /// </summary>
        public static String CurrentStr = "";

        /// <summary>
        /// Keeps the display text and prints it when it changes.
        /// </summary>
        public static void SetCurrentStr(String str)
        {
            if (str != CurrentStr)
            {
                CurrentStr = str;
                Console.WriteLine(str);
            }
        }

        public static void Log(String str)
        {
            File.AppendAllText("log.txt", DateTime.Now + " " + str + Environment.NewLine);
        }
    }
}
