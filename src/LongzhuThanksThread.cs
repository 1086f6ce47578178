/*
 * Polls a Longzhu live room's chat for gifts and turns them into rotating thanks text on screen.
 * The constructor and updatePara copy display settings from BilibiliThanksBLL's static members.
 * start() scrapes the room page for a numeric room id, then loops: it fetches a JSONP batch of
 * messages using the cursor values returned by the previous batch, appends gift entries to the
 * shared ControlBLL.list, prunes entries shown too long, and pushes the display string through
 * SetCurrentStr. stop() only clears isRunning, which the sleep loop checks between polls.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using Common;
using Newtonsoft.Json.Linq;

namespace BilibiliThanksBLL
{
    class LongzhuThanksThread: BasicThread
    {
        /// <summary>
        /// Maps gift codes to display names; static, so all instances share it, and lookups fall
        /// back to the raw code when a code is absent.
        /// </summary>
        static Dictionary<String,String> giftDict;
        /// <summary>
        /// roomName is read only here, so a later change to BilibiliThanksBLL.RoomName needs a new
        /// instance to take effect.
        /// </summary>
        public LongzhuThanksThread()
        {
            isRunning = true;
            updatePara();

            roomName = BilibiliThanksBLL.RoomName;
        }

        /// <summary>
        /// Called at the top of every poll, so edited thank strings, show duration and show size
        /// apply to the next batch without a restart.
        /// </summary>
        public void updatePara()
        {
            noThanksString = BilibiliThanksBLL.NoThanksString;
            thanksString = BilibiliThanksBLL.ThanksString;
            showSecond = BilibiliThanksBLL.ShowSecond;
            showSize = BilibiliThanksBLL.ShowSize;
            isNoThanks = BilibiliThanksBLL.isNoThanks;
        }

        /// <summary>
        /// Builds a fresh dictionary on each call; because Add throws on a duplicate key, repeating
        /// a code here would make start() fail into its error-301 handler.
        /// </summary>
        public static void initDict()
        {
            giftDict = new Dictionary<string, string>();
            giftDict.Add("flower", "鲜花");
            giftDict.Add("dragon0513", "龙蛋");
            giftDict.Add("admire", "赞");
            giftDict.Add("cute", "萌");
            giftDict.Add("godlike", "神");
            giftDict.Add("liu", "溜");
            giftDict.Add("donate", "赏");
            giftDict.Add("thelittleprince", "小王子");
            giftDict.Add("jaymask", "口罩");
            giftDict.Add("egg", "然并卵");
            giftDict.Add("sleep", "睡起嗨");
            giftDict.Add("cake03", "蛋糕");
            giftDict.Add("chocolates", "巧克力");
            giftDict.Add("lolfb", "LOL滴血");
            giftDict.Add("rose003", "玫瑰");
            giftDict.Add("sportscar", "跑车");
            giftDict.Add("banana", "香蕉");
            giftDict.Add("hole119", "坑");
            giftDict.Add("yuwan", "鱼玩");
            giftDict.Add("kobe", "科比");
        }

        /// <summary>
        /// Does not interrupt an HTTP request in progress; the polling loop notices the flag at its
        /// next 50 ms check.
        /// </summary>
        public override void stop()
        {
            isRunning = false;
        }

        public override void start()
        {
            try
            {
                int noGiftCount = 0;
                isRunning = true;
                initDict();
            
                ControlBLL.addInfo2List("开始连接弹幕服务器, 房间名称: " + roomName);
                // An empty room name stops here, before any request is made.
                if (roomName.Length == 0)
                {
                    ControlBLL.addInfo2List("房间名称输入错误");
                    isRunning = false;
                    return;
                }

                //通过直播间链接获取到真实ID
                String url = "http://star.longzhu.com/" + roomName + "?from=challcontent";
                String html = Common.Common.HttpGetConnectToServer(url);

                // Takes the digits after "roomId: " and keeps only the first match, e.g. "roomId:
                // 12345" gives 12345. With no match the id stays -1, the poll loop is skipped and
                // the offline message is shown.
                String REGPARSE = @"\broomId: (?<room_id>[0-9]+)\b";
                MatchCollection ms = Regex.Matches(html, REGPARSE);
                int realRoomId = -1;
                foreach (Match m in ms)
                {
                    realRoomId = int.Parse(m.Groups["room_id"].Value);
                    break;
                }

                // Both cursors start at zero; each response's next and from values become the path
                // segments of the following request.
                int startId = 0;
                int from = 0;
                if (realRoomId > 0)
                {
                    ControlBLL.addInfo2List("连接成功");
                    while (true)
                    {
                        try
                        {
                            updatePara();

                            url = "http://mb.tga.plu.cn/chatroom/msgs/" + realRoomId + "/"+from+"/"+startId+"/_c_1i90a7a";
                            html = Common.Common.HttpGetConnectToServer(url);
                            
                            String subHtml = html.Replace("_c_1i90a7a(","");
                            // If the callback prefix is absent, the length is unchanged: the stream
                            // has ended, so the loop ends into the offline message after it.
                            if (html.Length == subHtml.Length)
                            {
                                break;
                            }
                            // Drops the last character, expected to be the wrapper's closing
                            // parenthesis, so that only the JSON object is left to parse.
                            subHtml = subHtml.Substring(0, subHtml.Length-1);

                            JObject o = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(subHtml);

                            // count, not the array length, bounds the message loop; if it exceeds
                            // msgs, the extra indexes throw inside the per-message try and are
                            // skipped.
                            int count = int.Parse(o["count"].ToString());
                            startId = int.Parse(o["next"].ToString());
                            from = int.Parse(o["from"].ToString());

                            JArray arrayTemp = (JArray)o["msgs"];
                            // Each message has its own try, so a malformed entry is skipped
                            // without losing the rest of the batch.
                            for (int x = 0; x < count; x++)
                            {
                                try
                                {
                                    //龙珠比较特殊,一个数据里面默认只有一个礼物或公告或....
                                    if (ControlBLL.isOnlyGift)
                                    {
                                        // With isOnlyGift set, only entries of type "gift" become
                                        // Data; otherwise each raw message is sent straight to
                                        // SetCurrentStr, each one overwriting the previous.
                                        if ( ((JValue)arrayTemp[x]["type"]).ToString().CompareTo("gift")==0 )
                                        {
                                            Data o2 = new Data();
                                            o2.giftName = ((JValue)arrayTemp[x]["msg"]["itemType"]).ToString();
                                            if (giftDict.ContainsKey(o2.giftName))
                                            {
                                                o2.giftName = giftDict[o2.giftName];
                                            }
                                            o2.giftNumber = int.Parse(((JValue)arrayTemp[x]["msg"]["number"]).ToString());
                                            o2.userName = ((JValue)arrayTemp[x]["msg"]["user"]["username"]).ToString().Trim();
                                            o2.sendTime = Common.Common.GetTimeStamp();
                                            // A random template gets $sender$, $num$ and $gift$
                                            // filled in, e.g. "thanks $sender$ for $num$ $gift$"
                                            // with user a, 2 and flower becomes "thanks a for 2
                                            // 鲜花".
                                            o2.showString = ControlBLL.getRandomThanksString(thanksString, "");
                                            o2.showString = o2.showString.Replace("$sender$", o2.userName);
                                            o2.showString = o2.showString.Replace("$num$", o2.giftNumber + "");
                                            o2.showString = o2.showString.Replace("$gift$", o2.giftName);
                                            ControlBLL.list.Add(o2);
                                        }
                                    }
                                    else
                                    {
                                        BilibiliThanksBLL.SetCurrentStr("Msgs: " + arrayTemp[x].ToString());
                                    }
                                }
                                catch (Exception)
                                {

                                }
                            }

                            System.Collections.ArrayList showList = new System.Collections.ArrayList();
                            System.Collections.ArrayList deleteList = new System.Collections.ArrayList();

                            // Entries already shown for longer than showSecond are marked for
                            // removal; up to showSize others are displayed. On first display
                            // sendTime is reset to now, so the display period counts from when it
                            // appears rather than when it was sent.
                            for (int dataIndex = 0; dataIndex < ControlBLL.list.Count; dataIndex++)
                            {
                                Data o2 = (Data)ControlBLL.list[dataIndex];
                                long currentTime = Common.Common.GetTimeStamp();
                                if (o2.isShowed && currentTime - o2.sendTime > showSecond)
                                {
                                    deleteList.Add(dataIndex);
                                }
                                else if (showList.Count < showSize)
                                {
                                    // optimizShowTime adjusts the entry's timestamp according to
                                    // its slot among the displayed entries.
                                    o2.sendTime = ControlBLL.optimizShowTime(showList.Count, showSize, showSecond, o2.sendTime);
                                    showList.Add(o2);
                                    if (!o2.isShowed)
                                    {
                                        o2.isShowed = true;
                                        o2.sendTime = currentTime;
                                    }
                                }
                            }
                            // Removes from the highest index down so that earlier removals do not
                            // shift the indexes still waiting.
                            for (int dataIndex = deleteList.Count - 1; dataIndex >= 0; dataIndex--)
                            {
                                int deleteIndex = (int)deleteList[dataIndex];
                                ControlBLL.list.RemoveAt(deleteIndex);
                            }

                            String s = ControlBLL.getShowString(showList);
                            // When nothing is shown, noGiftCount throttles the idle message. At 0
                            // it shows and becomes 1; polls at 1 through 6 only increment; at 7 it
                            // shows again, so it appears about every 7 polls, roughly 10.5 s.
                            if (s.Length == 0 && isNoThanks)
                            {
                                if (noGiftCount == 0 || noGiftCount > 6)
                                {
                                    s = ControlBLL.getRandomThanksString(noThanksString, "o(∩_∩)o 哈哈欢迎送礼物o(∩_∩)o ");
                                    BilibiliThanksBLL.SetCurrentStr(s);
                                    noGiftCount = 0;
                                }
                                noGiftCount++;
                            }
                            else
                            {
                                // Any visible thanks resets the counter, so the idle message
                                // returns immediately once the list empties.
                                noGiftCount = 0;
                                BilibiliThanksBLL.SetCurrentStr(s);
                            }
                        }
                        catch (Exception)
                        {
                        }

                        // Sleeps 30 × 50 ms, about 1.5 s between polls, failed ones too, checking
                        // isRunning each slice so stop() takes effect within about 50 ms.
                        for (int i = 0; i < 30; i++)
                        {
                            if (!isRunning)
                            {
                                break;
                            }
                            Thread.Sleep(50);
                        }
                        if (!isRunning)
                        {
                            return;
                        }
                    }
                }
                // Reached when the page gave no room id or the stream has ended.
                BilibiliThanksBLL.SetCurrentStr("******当前主播不在线或连接失败******");
            }
            catch (Exception eGetLiveState)
            {
                // Any failure outside the per-poll try, such as fetching the room page or parsing
                // the room id, ends the thread with this message and then logs the exception text.
                String t = "错误301: 线程出错, 请重试";
                BilibiliThanksBLL.Log(t);
                BilibiliThanksBLL.SetCurrentStr(t);
                try
                {
                    BilibiliThanksBLL.Log(eGetLiveState.ToString());
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
