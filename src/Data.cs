/*
 * One queued entry: sender, gift and count, its display line, and whether it was shown.
 */
using System;

namespace BilibiliThanksBLL
{
    class Data
    {
        public String giftName;
        public int giftNumber;
        public String userName;
        // Unix time in seconds.
        public long sendTime;
        public String showString;
        public bool isShowed;
    }
}
