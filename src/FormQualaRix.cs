/*
 * Receives 64-byte reports from a USB receiver through zpen.dll and turns them into drawing,
 * online state and key handling for up to 60 handwriting tablets. A background thread polls
 * GetHIDData and posts each report to the UI thread. There, SetTextSafePost dispatches on buf[2].
 * Pen points are drawn into one of 60 bitmaps, connect reports recolour the slot's label, and key
 * reports collect letters, submit answers or move between questions. BindMacList ties slots to
 * addresses through two hashtables keyed by the hyphenated address. The Load handler must run
 * before reports are handled, since it captures the context used for posting.
 */
using Whl.Tool;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Caching;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QualaRix
{
    public partial class FormQualaRix : Form
    {
        /// <summary>
        /// 点笔数据放置到picturebox 的委托类型
        /// </summary>
        /// <param name="serialNumber">序号（下标）</param>
        /// <param name="pictureBox"></param>
        /// <param name="pen"></param>
        /// <param name="mac"></param>
        /// <param name="buffer55"></param>
        private delegate void PenDataToPictureBoxDelegate(int serialNumber, PictureBox pictureBox, Pen pen, string mac, byte[] buffer55);

        #region 接收器 zpen.dll
        /// <summary>
        /// Opens the receiver; InitDongle calls this and then InitDevices, but only when the dongle
        /// is detected.
        /// </summary>
        [DllImport("zpen.dll")]
        public static extern int OpenDevices();
        [DllImport("zpen.dll")]
        public static extern int InitDevices();
        [DllImport("zpen.dll")]
        public static extern int CloseDevices();
        /// <summary>
        /// 60 个手写板 × 4 字节地址的表
        /// </summary>
        [DllImport("zpen.dll")]
        public static extern int SetClientArray(byte[] clientArray);
        /// <summary>
        /// 读到一个 64 字节的报告时返回 1
        /// </summary>
        [DllImport("zpen.dll")]
        public static extern int GetHIDData(byte[] buffer);
        /// <summary>
        /// Sends one 64-byte output report to the receiver; SendOLEDMessage builds the report it
        /// passes.
        /// </summary>
        [DllImport("zpen.dll")]
        public static extern int Send2HIDData(byte[] buffer);
        #endregion

        // 接收器报告的第 3 个字节（buf[2]）是数据类型
        public const byte PENDATA_TAG1 = 0x30;
        public const byte PENDATA_TAG2 = 0x31;
        /// <summary>
        /// Connect reports carry the tablet address in buf[4..7] and the state byte in buf[8].
        /// </summary>
        public const byte CLIENT_CONNECT_TAG = 0x12;
        public const byte OFFLINE_PENDATA_TAG = 0x42;
        // 上线状态数据的 buf[8]
        public const byte CLIENT_CONNECT_OK_TAG = 0x01;
        public const byte CLIENT_CONNECT_ERROR_TAG = 0x00;
        /// <summary>
        /// 按键数据的包头（buf[0..2]），地址在 buf[4..7]，键码在 buf[8]
        /// </summary>
        private readonly byte[] anKeyHeadArr = { 0x00, 0x00, 0x51 };
        /// <summary>
        /// A second accepted key-report header; a key report is recognised when either header
        /// matches the first three bytes.
        /// </summary>
        private readonly byte[] anKeyHeadArr2 = { 0x00, 0x00, 0x52 };
        /// <summary>
        /// OLED 输出报告：[1]=OLED_MSG_TAG，[2..5]=地址，[6]=x，[7]=y，[8]=字节数，[9..63]=GB2312 文字
        /// </summary>
        public const byte OLED_MSG_TAG = 0x60;

        /// <summary>
        /// 键码：1 提交，2 清空，3-8 字母 A-F，9 下一题，10 上一题
        /// </summary>
        private readonly Dictionary<byte, string> KeyCodeDict = new Dictionary<byte, string>
        {
            { 1, "OK" }, { 2, "CLEAR" }, { 3, "A" }, { 4, "B" }, { 5, "C" }, { 6, "D" }, { 7, "E" }, { 8, "F" }, { 9, "NEXT" }, { 10, "PREV" }
        };
        /// <summary>
        /// 每个手写板按下的字母
        /// </summary>
        private readonly ConcurrentDictionary<string, List<string>> keyValuePairs = new ConcurrentDictionary<string, List<string>>();

        /// <summary>
        /// Indexed by slot 0-59, like the bitmap, graphics and pen arrays; a slot's index is parsed
        /// from its picture box name.
        /// </summary>
        public static Label[] labels;
        private PictureBox[] pictureBoxes;
        /// <summary>
        /// Each slot's Graphics draws into the bitmap of the same index, and DrawInBitmap assigns
        /// that bitmap to the slot's picture box.
        /// </summary>
        private readonly Bitmap[] bitmaps = new Bitmap[60];
        private readonly Graphics[] graphics = new Graphics[60];
        private readonly Pen[] pens = new Pen[60];
        // 以手写板地址（1A-2B-3C-4D）为 key
        private readonly Hashtable hashtablePen = new Hashtable();
        /// <summary>
        /// Filled together with hashtablePen in BindMacList, so an address bound in one is bound in
        /// the other.
        /// </summary>
        private readonly Hashtable hashtablePictureBox = new Hashtable();
        // 每个手写板上一个笔点，抬笔（压力 0）时去掉
        private readonly Hashtable hashtableLastPoint = new Hashtable();

        /// <summary>
        /// 本机标识（消息里的 apmac）：本机网卡 MAC，形如 02-FC-00-00-00-01
        /// </summary>
        public string deviceId;
        /// <summary>
        /// Raised first in FormClosing, before the receiver is closed.
        /// </summary>
        public event EventHandler CloseConnectMq;
        /// <summary>
        /// Captured on the UI thread in the Load handler and used by the read thread to post
        /// reports there.
        /// </summary>
        private SynchronizationContext syncContext;

        public FormQualaRix()
        {
            InitializeComponent();
            // Creates one blank white 320x240 canvas and one black pen per slot before BindMacList
            // hands slots to addresses.
            for (int i = 0; i < 60; i++)
            {
                bitmaps[i] = new Bitmap(320, 240);
                graphics[i] = Graphics.FromImage(bitmaps[i]);
                graphics[i].Clear(Color.White);
                pens[i] = new Pen(Color.Black);
            }
            // A missing address file yields null, which BindMacList treats as an empty list.
            BindMacList(MacHandle.GetHaveMacList());
        }

        private void FormQualaRix_Load(object sender, EventArgs e)
        {
            // Must be set before the read thread starts, because ReadHidData posts through it as
            // soon as a report arrives.
            syncContext = SynchronizationContext.Current;
            InitDongle();
            // 后台线程循环读接收器，每个报告交给 UI 线程的 SetTextSafePost
            Thread threadReadHid = new Thread(ReadHidData);
            threadReadHid.IsBackground = true;
            threadReadHid.Start();
            // RabbitMQ_Handle 的构造要等 deviceId 和当前课程请求，所以放到后台线程
            Task.Run(() =>
            {
                // deviceId stays null when no interface is up, non-loopback and has a 6-byte
                // address.
                deviceId = GetLocalMac();
                try
                {
                    // Exceptions from this constructor are only logged, and the form keeps
                    // running.
                    new RabbitMQ_Handle(this);
                }
                catch (Exception ex)
                {
                    LogHelpter.AddLog("RabbitMQ启动异常：" + ex.ToString(), mark: "error===FormQualaRix");
                }
            });
        }

        private void FormQualaRix_FormClosing(object sender, FormClosingEventArgs e)
        {
            CloseConnectMq?.Invoke(this, EventArgs.Empty);
            CloseDevices();
        }

        private void ReadHidData()
        {
            while (!IsDisposed)
            {
                // A fresh buffer per read is needed because Post hands the array to the UI thread
                // asynchronously. Reusing one would let the next read overwrite a report before it
                // is handled.
                byte[] buffer = new byte[64];
                if (GetHIDData(buffer) == 1)
                {
                    syncContext.Post(SetTextSafePost, buffer);
                }
                else
                {
                    // When no report is ready, the loop waits 5 ms before polling again instead of
                    // spinning.
                    Thread.Sleep(5);
                }
            }
        }

        private static string GetLocalMac()
        {
            // Picks the first matching interface in enumeration order; bytes 02 FC 00 00 00 01
            // become 02-FC-00-00-00-01.
            NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetPhysicalAddress().GetAddressBytes().Length == 6);
            return nic == null ? null : string.Join("-", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// 显示接收器是否插入，插入时打开并初始化
        /// </summary>
        public void InitDongle()
        {
            bool isInsert = MyContrlHandle.CheckDongleIsInsert();
            if (isInsert)
            {
                OpenDevices();
                InitDevices();
            }
            // BeginInvoke queues the label update to the UI thread, so this method can be called
            // from any thread once the handle exists.
            BeginInvoke(new Action(() =>
            {
                labelDongle.Text = isInsert ? "接收器已插入" : "接收器未插入";
                labelDongle.ForeColor = isInsert ? Color.Blue : Color.Red;
            }));
        }

        /// <summary>
        /// 已显示的地址留在原位置，新地址放到别的位置
        /// </summary>
        private void BindMacList(List<string> macs)
        {
            // A null list from GetHaveMacList becomes empty, so no address is bound.
            macs = macs ?? new List<string>();
            hashtablePen.Clear();
            hashtablePictureBox.Clear();
            // Free slots are those whose label text is not among the new addresses. They are
            // worked out before any label is rewritten, so a label already showing an address
            // keeps its slot and drawing.
            Queue<int> free = new Queue<int>(Enumerable.Range(0, 60).Where(i => !macs.Contains(labels[i].Text)));
            foreach (string mac in macs)
            {
                int i = Array.FindIndex(labels, label => label.Text == mac);
                if (i < 0)
                {
                    // A new address takes the lowest free slot; free slots that are not taken keep
                    // the text they showed.
                    i = free.Dequeue();
                    labels[i].Text = mac;
                    labels[i].ForeColor = Color.Black;
                }
                // With duplicate addresses, FindIndex finds the slot labelled for the first copy,
                // so both copies map to that slot.
                hashtablePen[mac] = pens[i];
                hashtablePictureBox[mac] = pictureBoxes[i];
            }
        }

        /// <summary>
        /// 写 client-mac-list.txt（每行 {1A,2B,3C,4D}），重新绑定窗口，把 240 字节的表交给接收器
        /// </summary>
        public void MacWriteFile(string[] macs)
        {
            // 1A-2B-3C-4D is written as {1A,2B,3C,4D}, the form GetClientListFromFile reads back.
            File.WriteAllLines(MacHandle.path, macs.Select(mac => "{" + mac.Replace("-", ",") + "}"));
            // Rebinding touches labels, so it is queued to the UI thread; it rereads the file just
            // written.
            BeginInvoke(new Action(() => BindMacList(MacHandle.GetHaveMacList())));
            byte[] macAddress = null;
            // macAddress becomes the 240-byte table (60 × 4), zero past the last address, or null
            // when the file cannot be parsed.
            MacHandle.GetMacAddress(out macAddress);
            SetClientArray(macAddress);
        }

        /// <summary>
        /// 把一个笔数据报告的 11 个点画到手写板的画布上
        /// </summary>
        private void DrawInBitmap(int serialNumber, PictureBox pictureBox, Pen pen, string mac, byte[] buffer55)
        {
            // Reports handled by SetTextSafePost already run on the UI thread; Invoke only applies
            // when this is called from another thread.
            if (pictureBox.InvokeRequired)
            {
                pictureBox.Invoke(new PenDataToPictureBoxDelegate(DrawInBitmap), serialNumber, pictureBox, pen, mac, buffer55);
                return;
            }
            // Steps five bytes at a time, so a 55-byte payload holds 11 points; a trailing partial
            // group is skipped.
            for (int i = 0; i + 5 <= buffer55.Length; i += 5)
            {
                ZigPointF point = PointHandle.DecodeData(buffer55[i], buffer55[i + 1], buffer55[i + 2], buffer55[i + 3], buffer55[i + 4]);
                // Zero pressure means pen up. Forgetting the last point keeps the next point from
                // joining the previous stroke.
                if (point.GetP() == 0)
                {
                    hashtableLastPoint.Remove(mac);
                    continue;
                }
                // Device Y is flipped and becomes bitmap X, and device X becomes bitmap Y. Raw Y
                // 1063 gives (21000-1063)/66.455697 ≈ 300, and raw X 6239 gives 6239/62.394958 ≈
                // 100.
                PointF current = new PointF((21000 - point.GetY()) / 66.455697f, point.GetX() / 62.394958f);
                // Scales pressure 0-255 to a width under 2; pressure 128 gives 1.0.
                pen.Width = point.GetP() / 256f * 2;
                // Lines are drawn only from a stored previous point, so the first point of a
                // stroke draws nothing by itself.
                if (hashtableLastPoint[mac] is PointF last)
                {
                    graphics[serialNumber].DrawLine(pen, last, current);
                }
                hashtableLastPoint[mac] = current;
            }
            // The picture box shows the slot's bitmap itself, and Invalidate repaints it with the
            // new lines.
            pictureBox.Image = bitmaps[serialNumber];
            pictureBox.Invalidate();
        }

        /// <summary>
        /// 通过接收器发一行文字到手写板的 OLED
        /// </summary>
        public static void SendOLEDMessage(byte[] mac, byte[] text, byte x, byte y)
        {
            byte[] report = new byte[64];
            report[1] = OLED_MSG_TAG;
            // Copies at most four address bytes, and report[0] stays 0.
            Array.Copy(mac, 0, report, 2, Math.Min(mac.Length, 4));
            report[6] = x;
            report[7] = y;
            // At most 55 text bytes fit after the 9-byte header of a 64-byte report; a 70-byte
            // text is cut to 55.
            report[8] = (byte)Math.Min(text.Length, 55);
            Array.Copy(text, 0, report, 9, report[8]);
            Send2HIDData(report);
        }

        /// <summary>
        /// 设置指定值的text
        /// </summary>
        /// <param name="buffer"></param>
        private async void SetTextSafePost(object buffer)
        {
            try
            {
                AskInfo ask = default;
                // Runs on the UI thread via Post, and continuations after each await resume there.
                // Exceptions are caught below instead of escaping the async void.
                byte[] buf = (byte[])buffer;
                if (buf[2] == PENDATA_TAG1 || buf[2] == PENDATA_TAG2)//笔数据
                {
                    // Bytes 9..63 are the 55-byte point payload. In pen reports the address sits
                    // in buf[3..6], one byte earlier than in connect and key reports.
                    byte[] arrayPenData = buf.Skip(9).Take(55).ToArray();
                    string mac = $"{buf[3]:X2}-{buf[4]:X2}-{buf[5]:X2}-{buf[6]:X2}";
                    Pen pen = (Pen)hashtablePen[mac];
                    PictureBox pictureBox = (PictureBox)hashtablePictureBox[mac];

                    // Reports from unbound addresses are dropped here.
                    if (pen == null) return;
                    // Splits the control name at 'x' and parses the second piece as a 1-based slot
                    // number; a piece of 12 gives index 11.
                    int indexLabelsArray = Convert.ToInt32(pictureBox.Name.Split('x')[1]) - 1;
                    DrawInBitmap(indexLabelsArray, pictureBox, pen, mac, arrayPenData);

                    labels[indexLabelsArray].ForeColor = Color.Blue;
                    // Each pen report also sends state 1 for the address, the same value an OK
                    // connect report sends; the call is not awaited.
                    BindClassToAP.SetBanziStatAsync(mac, 1, RabbitMQ_Handle.LessonInfo.token);
                }
                else if (buf[2] == CLIENT_CONNECT_TAG)
                {
                    //上线状态数据
                    string connectMac = $"{buf[4]:X2}-{buf[5]:X2}-{buf[6]:X2}-{buf[7]:X2}";
                    Console.WriteLine(connectMac);
                    // Connect reports from unbound addresses are ignored.
                    if (!hashtablePen.ContainsKey(connectMac)) return;
                    int serialNumber = Convert.ToInt32(((PictureBox)hashtablePictureBox[connectMac]).Name.Split('x')[1]);
                    string stateName = "在线";
                    byte isOnline = 1;
                    // OK keeps state 1 and colours the label blue, and ERROR switches to state 2
                    // and red. Any other byte logs online and sends 1 without recolouring.
                    if (buf[8] == CLIENT_CONNECT_OK_TAG)
                    {
                        labels[serialNumber - 1].ForeColor = Color.Blue;
                    }
                    else if (buf[8] == CLIENT_CONNECT_ERROR_TAG)
                    {
                        stateName = "掉线";
                        isOnline = 2;
                        labels[serialNumber - 1].ForeColor = Color.Red;
                    }
                    LogHelpter.AddLog($"设备{connectMac}连接状态：{stateName} ");

                    BindClassToAP.SetBanziStatAsync(connectMac, isOnline, RabbitMQ_Handle.LessonInfo.token);
                    return;
                }
                else if (buf[2] != OFFLINE_PENDATA_TAG && (anKeyHeadArr.SequenceEqual(buf.Take(anKeyHeadArr.Length).ToArray()) || anKeyHeadArr2.SequenceEqual(buf.Take(anKeyHeadArr.Length).ToArray())))
                {
                    // The key code sits in buf[8] and the address in buf[4..7].
                    byte keyCode = buf[8];

                    string mac = $"{buf[4]:X2}-{buf[5]:X2}-{buf[6]:X2}-{buf[7]:X2}";
                    // Key presses from unbound addresses are dropped.
                    if (hashtablePen[mac] == null) return;
                    PictureBox pictureBox = (PictureBox)hashtablePictureBox[mac];
                    int indexLabelsArray = Convert.ToInt32(pictureBox.Name.Split('x')[1]) - 1;

                    labels[indexLabelsArray].ForeColor = Color.Blue;
                    BindClassToAP.SetBanziStatAsync(mac, 1, RabbitMQ_Handle.LessonInfo.token);
                    // A key code missing from KeyCodeDict makes the indexer throw; the catch at
                    // the end logs it.
                    string KeyValue = KeyCodeDict[keyCode];
                    if ("A,B,C,D,E,F".Split(',').Contains(KeyValue))
                    {
                        // Letters accumulate per address: pressing A, C, A stores A,C,A and shows
                        // " A,C" on the tablet.
                        if (!keyValuePairs.TryAdd(mac, new List<string>() { KeyValue }))
                        {
                            keyValuePairs[mac].Add(KeyValue);
                        }
                        var valueList = keyValuePairs[mac].Distinct().ToList();
                        LED_ShowMsgHandler.ShowMsgJianNew(mac, " " + string.Join(",", valueList));
                    }
                    // Each tablet's selected question is cached under its address plus "qkz" by
                    // keys 9 and 10; with no entry, ask keeps its default.
                    string cacheKey = mac + "qkz";
                    if (MemoryCache.Default.Contains(cacheKey))
                    {
                        ask = (AskInfo)MemoryCache.Default.Get(cacheKey);
                    }

                    uint teles_pra_id = 0;
                    if (!String.IsNullOrWhiteSpace(ask.question_id))
                    {
                        // A question id that does not parse leaves teles_pra_id at 0.
                        uint.TryParse(ask.question_id, out teles_pra_id);
                    }

                    switch (keyCode)
                    {
                        case 1:
                            Result<ImgView> imgResult = null;
                            // Saving also clears the canvas and picture box, whether or not an
                            // answer is submitted afterwards.
                            string savePath = GraphicHandle.BijiSaveImgJpg(graphics[indexLabelsArray], pictureBox, mac);
                            if (!String.IsNullOrWhiteSpace(savePath))
                            {
                                imgResult = await AnswerQuestion.UploadImgHandwritingAsync(savePath);
                            }

                            string keypad = string.Empty;
                            if (keyValuePairs.ContainsKey(mac) && keyValuePairs[mac].Count > 0)
                            {
                                keypad = string.Join(",", keyValuePairs[mac].Distinct());
                            }

                            // Nothing is submitted when there are no letters and no uploaded image
                            // address.
                            if (String.IsNullOrWhiteSpace(keypad) && String.IsNullOrWhiteSpace(imgResult?.data?.address))
                            {
                                return;
                            }

                            var userInfo = RabbitMQ_Handle.userInfoViews.FirstOrDefault(d => d.banziMac == mac);

                            // With no current problem view, no answer is sent and the collected
                            // letters are kept.
                            if (RabbitMQ_Handle.problemView != null)
                            {
                                if (userInfo == null)
                                {
                                    LED_ShowMsgHandler.ShowMsgJianNew(mac, $"userMac=null,用户没数据");
                                    return;
                                }
                                // A LessonId containing 'x' skips the end-time check; otherwise
                                // answers after teaclaEndTime are refused on the tablet display.
                                if (RabbitMQ_Handle.LessonId.Contains("x") == false && RabbitMQ_Handle.LessonInfo.teaclaEndTime < DatetimeHandle.GetCurrentUnixStamp())
                                {
                                    LED_ShowMsgHandler.ShowMsgJianNew(mac, $"已过课程结束时间");
                                    return;
                                }

                                AnswerInfo answerInfo = new AnswerInfo();
                                answerInfo.Token = RabbitMQ_Handle.LessonInfo.token;
                                answerInfo.mac = mac;
                                answerInfo.keypad = keypad;
                                answerInfo.imgUrl = imgResult?.data?.address;
                                answerInfo.tecla_id = RabbitMQ_Handle.LessonId;
                                answerInfo.question_type = (uint)RabbitMQ_Handle.problemView.question_type;
                                answerInfo.teles_pra_id = teles_pra_id;
                                answerInfo.stuser_id = userInfo.stuser_id;
                                answerInfo.gro_id = RabbitMQ_Handle.problemView.gro_id;
                                answerInfo.AskContent = ask.question_title;

                                var result = await AnswerQuestion.SubmitAnswer2Async(answerInfo);
                                // Shows the returned message and the letters sent, then clears the
                                // letters for the next answer.
                                LED_ShowMsgHandler.ShowMsgJianNew(mac, result.msg + " " + keypad);
                                if (keyValuePairs.ContainsKey(mac))
                                {
                                    List<string> list = keyValuePairs[mac];
                                    list?.Clear();
                                }
                            }
                            break;
                        // 清空画布。
                        case 2:
                            pictureBox.Image = null;
                            lock (MacHandle.addressListPath)
                            {
                                graphics[indexLabelsArray].Clear(Color.White);
                            }
                            LED_ShowMsgHandler.ShowMsgJianNew(mac, "已清空画板");
                            if (keyValuePairs.ContainsKey(mac))
                            {
                                keyValuePairs[mac].Clear();
                            }
                            break;
                        // Letter keys were already handled above and need nothing more here.
                        case 3:
                            break;
                        case 4:
                            break;
                        case 5:
                            break;
                        case 6:
                            break;
                        case 8:
                            break;
                        case 9:
                            if (RabbitMQ_Handle.problemList != null)
                            {
                                // IndexOf gives -1 when the cached question is not in the list, so
                                // Next moves to the first question. At the last index ask stays
                                // put; in a 3-item list, index 2 stays 2.
                                int idxNow = RabbitMQ_Handle.problemList.IndexOf(ask);
                                if (idxNow < RabbitMQ_Handle.problemList.Count - 1)
                                {
                                    ask = RabbitMQ_Handle.problemList[idxNow + 1];
                                }
                                // Caches the selection for 8 hours; later key reports from this
                                // tablet read it back.
                                MemoryCache.Default.Set(cacheKey, ask, DateTime.Now.AddHours(8));

                                if (RabbitMQ_Handle.problemList != null && RabbitMQ_Handle.problemList.Count > 1)
                                {
                                    LED_ShowMsgHandler.ShowMsgJianNew(mac, "已切换题");
                                }
                            }
                            break;
                        case 10:
                            if (RabbitMQ_Handle.problemList != null)
                            {
                                // For Prev, an index of -1 or 0 leaves ask unchanged.
                                int idxNow = RabbitMQ_Handle.problemList.IndexOf(ask);
                                if (idxNow > 0)
                                {
                                    ask = RabbitMQ_Handle.problemList[idxNow - 1];
                                }
                                MemoryCache.Default.Set(cacheKey, ask, DateTime.Now.AddHours(8));

                                // The switch message appears whenever the list has more than one
                                // question, even when the index did not move.
                                if (RabbitMQ_Handle.problemList != null && RabbitMQ_Handle.problemList.Count > 1)
                                {
                                    LED_ShowMsgHandler.ShowMsgJianNew(mac, "已切换题");
                                }
                            }
                            break;
                    }
                    ask = default;
                }
            }
            catch (Exception ex)
            {
                // Logs any exception from the whole handler, including parse, cast and lookup
                // failures.
                LogHelpter.AddLog($"出错：{ex.ToString()}", mark: "error===FormQualaRix.SetTextSafePost");
            }
        } //end of SetTextSafePost
    }
}
