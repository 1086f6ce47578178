using System;
using System.Collections;
using System.Linq;

namespace BilibiliThanksBLL
{
    class ControlBLL
    {
        public static bool isOnlyGift;
        // The Data entries waiting or shown.
        public static ArrayList list = new ArrayList();

        public static void addInfo2List(String info)
        {
            Console.WriteLine(info);
        }

        /// <summary>
        /// One template a line, blank lines skipped; defaultString when there is none.
        /// </summary>
        public static String getRandomThanksString(String templates, String defaultString)
        {
            String[] lines = templates.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0).ToArray();
            if (lines.Length == 0)
            {
                return defaultString;
            }
            return lines[Random.Shared.Next(lines.Length)];
        }

        public static String getShowString(ArrayList showList)
        {
            return String.Join("\n", showList.Cast<Data>().Select(d => d.showString));
        }

        /// <summary>
        /// The line in display slot index (0 is the top) keeps at most
        /// showSecond - index * showSecond / showSize seconds, so lower lines make room sooner.
        /// </summary>
        public static long optimizShowTime(int index, int showSize, int showSecond, long sendTime)
        {
            if (index == 0)
            {
                return sendTime;
            }
            return Math.Min(sendTime, Common.Common.GetTimeStamp() - index * showSecond / showSize);
        }
    }
}
