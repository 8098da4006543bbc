/*
 * Shows a message on a pad's LED screen in the background. The MAC text is parsed to bytes and
 * rows 1 to 4 are blanked. A header, either a rolling number or the cached question title, goes to
 * row 1, and the message body is wrapped into lines of at most 16 width units for rows 2 to 4.
 * Every write goes through LedMsgCheckTimeToShow, which lets one caller send at a time and keeps a
 * 50 ms gap between sends. The wrapping loop and GetStrByByteLength share one width rule:
 * characters in the 一-龥 range and the listed full-width punctuation count 2, and everything else
 * counts 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Runtime.CompilerServices;
using System.Text;

using Whl.Tool;

namespace QualaRix
{
    public class LED_ShowMsgHandler
    {
        /// <summary>
        /// Rolling header number shared by all calls. It runs from 1 to 999 and then restarts at 1,
        /// and it advances on every call, including calls whose header is a question title.
        /// </summary>
        static int msgCode = 1;

        public static void ShowMsgJianNew(string mac, string msg)
        {
            // The work runs on the thread pool, so the caller returns at once and any exception is
            // only logged by the catch below.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // A segment that is not hex makes Convert.ToByte throw, and that ends in the
                    // catch. An empty string gives an empty array, and the method returns before
                    // anything is sent.
                    byte[] mac_bytes = CalculateMacStrToByte(mac);
                    if (mac_bytes == null || mac_bytes.Length == 0)
                    {
                        return;
                    }

                    List<byte> wordKongge = new List<byte> { };
                    for (int i = 0; i < 16; i++)
                    {
                        wordKongge.Add(32);//空格
                    }

                    var wordKonggeArr = wordKongge.ToArray();
                    // Sixteen spaces blank row 1 from x 16, then rows 2 to 4 from x 0, so text
                    // from an earlier message does not stay on screen.
                    LedMsgCheckTimeToShow(mac_bytes, wordKonggeArr, 16, 1);

                    for (int i = 2; i <= 4; i++)
                    {
                        LedMsgCheckTimeToShow(mac_bytes, wordKonggeArr, 0, (byte)i);
                    }

                    string msgContent = msg;

                    string msgHead = msgCode.ToString() + ".";
                    // The key is the MAC plus "qkz", the entry RabbitMQ_Handle stores for each
                    // bound pad; when that entry has a title, the title replaces the number.
                    if (MemoryCache.Default.Contains(mac + "qkz"))
                    {
                        var problemItem = (AskInfo)MemoryCache.Default.Get(mac + "qkz");
                        if (!string.IsNullOrWhiteSpace(problemItem.question_title))
                        {
                            msgHead = problemItem.question_title;

                            // Pads the title with spaces to 10 UTF-8 bytes and cuts anything over
                            // 12 by the width rule. For example, "Q1" is 2 bytes and gets 8
                            // spaces, while seven 一-龥 characters are 21 bytes, get no padding, and
                            // GetStrByByteLength(12) keeps the first six.
                            int len = 10 - Encoding.UTF8.GetBytes(msgHead).Length;
                            if (len >= 0)
                            {
                                StringBuilder stringBuilder = new StringBuilder();

                                for (int i = 0; i < len; i++)
                                {
                                    stringBuilder.Append(" ");
                                }
                                msgHead += stringBuilder.ToString();
                            }

                            if (Encoding.UTF8.GetBytes(msgHead).Length > 12)
                            {
                                msgHead = GetStrByByteLength(12, msgHead);
                            }
                        }
                    }

                    // The header is sent as GB2312 bytes, although its length above was measured
                    // in UTF-8.
                    byte[] msgHeadBytes = Encoding.GetEncoding("GB2312").GetBytes(msgHead);
                    LedMsgCheckTimeToShow(mac_bytes, msgHeadBytes, 16, 1);
                    msgCode++;
                    if (msgCode > 999)
                    {
                        msgCode = 1;
                    }
                    List<string> msgList = new List<string> { };

                    // Splits the body into display lines. Text whose GB2312 form fits in 16 bytes
                    // is taken whole. Otherwise characters move one at a time from msgContent into
                    // a line until the width reaches the line end; the line is stored and the
                    // outer loop starts again on the rest, and a short tail is finally taken
                    // whole.
                    while (true)
                    {
                        if (Encoding.GetEncoding("GB2312").GetBytes(msgContent).Length <= 16)
                        {
                            msgList.Add(msgContent);
                        }
                        else
                        {
                            char[] msgContent_chars = msgContent.ToArray();
                            int contentCurrentByteLength = 0;
                            bool nextLine = false;
                            StringBuilder msgSubstringBuilder = new StringBuilder();
                            foreach (var word in msgContent_chars)
                            {
                                string specialChars = "【】！~（）《》？，。“”；、：";
                                // A wide character closes the line once the width reaches 15 to
                                // 17, and below 15 the loop continues past the narrow-character
                                // steps. At 17 the character is not appended and stays at the
                                // front of msgContent, so it starts the next line. Example: "a"
                                // then eight 一-龥 characters reaches 15 on the seventh, so the line
                                // holds "a" and seven characters, and the eighth becomes the tail.
                                if (System.Text.RegularExpressions.Regex.IsMatch(word.ToString(), "[一-龥]") || specialChars.Contains(word))
                                {
                                    contentCurrentByteLength += 2;
                                    if (contentCurrentByteLength <= 16)
                                    {
                                        msgSubstringBuilder.Append(word);
                                        msgContent = msgContent.Remove(0, 1);
                                    }

                                    if (contentCurrentByteLength >= 15 && contentCurrentByteLength <= 17)
                                    {
                                        msgList.Add(msgSubstringBuilder.ToString());
                                        msgSubstringBuilder.Clear();
                                        if (msgContent.Length <= 0)
                                        {
                                            break;
                                        }
                                        else
                                        {
                                            nextLine = true;
                                            break;

                                        }
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                                // Narrow characters add 1 and close the line at exactly 16, which
                                // a step of one cannot jump past.
                                contentCurrentByteLength += 1;

                                if (contentCurrentByteLength <= 16)
                                {
                                    msgSubstringBuilder.Append(word);
                                    // 移除已取的字符（按字符数，而非字节数）
                                    msgContent = msgContent.Remove(0, 1); // 移除前1个字符（GB编码单文字=2字节）

                                }
                                if (contentCurrentByteLength == 16)
                                {
                                    msgList.Add(msgSubstringBuilder.ToString());
                                    msgSubstringBuilder.Clear();
                                    if (msgContent.Length <= 0)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        nextLine = true;
                                        break;

                                    }
                                }

                            }
                            // nextLine is set only when characters remain after a stored line;
                            // otherwise the outer loop ends.
                            if (nextLine)
                            {
                                continue;
                            }
                            break;
                        }
                        break;
                    }


                    // Lines go to rows 2, 3 and 4. The loop stops after row 4, so any lines beyond
                    // the third are not shown, and there is a 50 ms pause between sends.
                    byte index = 2;
                    foreach (var item in msgList)
                    {
                        var lineBytes = Encoding.GetEncoding("GB2312").GetBytes(item);
                        LedMsgCheckTimeToShow(mac_bytes, lineBytes, 0, index);
                        index += 1;
                        if (index >= 5)
                        {
                            break;

                        }
                        System.Threading.Thread.Sleep(50);
                    }

                }
                catch (Exception ex)
                {
                    LogHelpter.AddLog("led显示消息异常：" + ex.ToString(), null, "error===LED_ShowMsgHandler.ShowMsgJianNew");
                }
            });
        }

        /// <summary>
        /// Turns a dash-separated hex MAC such as "0A-1B" into the bytes 0x0A, 0x1B. Empty segments
        /// are dropped, and a segment that is not hex throws FormatException.
        /// </summary>
        private static byte[] CalculateMacStrToByte(string mac)
        {
            List<byte> buOutMac = new List<byte>();
            var macArr = mac.Split(new string[] { "-" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var item in macArr)
            {
                byte binTemp = Convert.ToByte(item, 16);
                buOutMac.Add(binTemp);
            }
            return buOutMac.ToArray();
        }

        /// <summary>
        /// Returns the longest prefix whose width, counted by the 2-or-1 rule, stays within
        /// byteLimit; null or whitespace-only text returns null. Example: with limit 12, "ab"
        /// followed by six 一-龥 characters reaches width 12 after the fifth character, the sixth
        /// would make 14, so "ab" and five characters are returned.
        /// </summary>
        public static string GetStrByByteLength(int byteLimit, string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            uint byteNum = 0;
            StringBuilder title = new StringBuilder();
            foreach (var word in text.ToCharArray())
            {
                var isChinese = System.Text.RegularExpressions.Regex.IsMatch(word.ToString(), "[一-龥]");
                string specialChars = "【】！~（）《》？，。“”；、：";

                if (isChinese || specialChars.Contains(word))
                {
                    byteNum += 2;
                }
                else
                {
                    byteNum += 1;
                }

                // The character that would pass the limit is dropped, together with everything
                // after it.
                if (byteNum > byteLimit)
                {
                    break;
                }
                title.Append(word);
            }
            return title.ToString();
        }


        /// <summary>
        /// Synchronized locks on the type, so only one send in the process proceeds at a time, and
        /// that includes its wait for the cooldown.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static void LedMsgCheckTimeToShow(byte[] mac_bytes, byte[] message, byte x, byte y)
        {
            // An array's ToString returns its type name, so this key is the same for every MAC and
            // the 50 ms gap applies across all pads together.
            string only_key = mac_bytes.ToString() + "ledTimeCheck";
            while (MemoryCache.Default.Contains(only_key))
            {
                // Polls every 8 ms until the cache entry set by the previous send expires.
                System.Threading.Thread.Sleep(8);
            }

            FormQualaRix.SendOLEDMessage(mac_bytes, message, x, y);
            // 50毫秒之内不能再次发送
            MemoryCache.Default.Set(only_key, 1, DateTime.Now.AddMilliseconds(50));
        }
    }
}
