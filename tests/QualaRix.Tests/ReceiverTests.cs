/*
 * Checks the form's side of the receiver: pen frames and connect reports fed through the station,
 * OLED row layout, the pad address file and the dongle status label. xUnit builds a new instance
 * per test, so the constructor starts the lesson before each one and PadA and PadB are bound to
 * form slots. Slots are found by the label whose text equals the pad address.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Whl.Tool;
using Xunit;
using static QualaRix.Tests.StationFixture;

namespace QualaRix.Tests
{
    /// <summary>
    /// 窗口和接收器：笔数据、上线状态、OLED 文字、手写板地址文件、接收器是否插入
    /// </summary>
    [Collection("station")]
    public class ReceiverTests
    {
        private readonly StationFixture station;

        public ReceiverTests(StationFixture station)
        {
            this.station = station;
            station.StartLesson();
        }

        /// <summary>
        /// Returns the index of the slot labelled with the address, or -1 when no slot is.
        /// </summary>
        private int Slot(string mac)
        {
            return station.Ui(() => Array.FindIndex(FormQualaRix.labels, l => l.Text == mac));
        }

        /// <summary>
        /// Counts pixels below half brightness over the whole bitmap; an untouched canvas counts 0.
        /// </summary>
        private int DarkPixels(int slot)
        {
            Bitmap bitmap = station.Field<Bitmap[]>("bitmaps")[slot];
            return station.Ui(() => Enumerable.Range(0, bitmap.Width * bitmap.Height).Count(i => bitmap.GetPixel(i % bitmap.Width, i / bitmap.Width).GetBrightness() < 0.5f));
        }

        private bool StateReported(int skip, string mac, int state)
        {
            return station.Records("banzi_stat").Skip(skip).Any(r => (string)r["mac"] == mac && (int)r["state"] == state && (string)r["token"] == "token-1001");
        }

        [Fact]
        public void PenFrameDrawsOnItsPadCanvasAndMarksItOnline()
        {
            int a = Slot(PadA), b = Slot(PadB);
            PictureBox[] boxes = station.Field<PictureBox[]>("pictureBoxes");
            // Both pads are cleared first so that no image is left over from an earlier test.
            station.Keys(PadA, 2);
            station.Keys(PadB, 2);
            Assert.True(Until(() => station.Ui(() => boxes[a].Image == null && boxes[b].Image == null)));
            int states = station.Records("banzi_stat").Count;

            // 0A-0B-0C-0D is not bound in this lesson, so its stroke must neither draw nor be
            // reported.
            station.Feed(Stroke(PadB), Stroke("0A-0B-0C-0D"));

            Assert.True(Until(() => station.Ui(() => boxes[b].Image != null)));
            // Over 50 dark pixels on PadB and none on PadA show the frame reached only its own
            // canvas.
            Assert.True(DarkPixels(b) > 50);
            Assert.Equal(0, DarkPixels(a));
            Assert.Equal(Color.Blue, station.Ui(() => FormQualaRix.labels[b].ForeColor));
            Assert.True(Until(() => StateReported(states, PadB, 1)));
            Assert.DoesNotContain(station.Records("banzi_stat").Skip(states), r => (string)r["mac"] == "0A-0B-0C-0D");
        }

        [Fact]
        public void ConnectFramesColourTheLabelAndReportTheState()
        {
            int a = Slot(PadA);
            int states = station.Records("banzi_stat").Count;
            // An error report turns the label red and sends state 2. An OK report then turns it
            // blue and sends state 1.
            station.Feed(Report(FormQualaRix.CLIENT_CONNECT_TAG, PadA, FormQualaRix.CLIENT_CONNECT_ERROR_TAG));
            Assert.True(Until(() => station.Ui(() => FormQualaRix.labels[a].ForeColor == Color.Red)));
            Assert.True(Until(() => StateReported(states, PadA, 2)));

            states = station.Records("banzi_stat").Count;
            station.Feed(Report(FormQualaRix.CLIENT_CONNECT_TAG, PadA, FormQualaRix.CLIENT_CONNECT_OK_TAG));
            Assert.True(Until(() => station.Ui(() => FormQualaRix.labels[a].ForeColor == Color.Blue)));
            Assert.True(Until(() => StateReported(states, PadA, 1)));
        }

        [Fact]
        public void OledTextIsLaidOutInRowsAndSentAsGb2312()
        {
            int mark = station.Oled().Count;
            // The text is 25 characters long: rows 2, 3 and 4 take 8 each, and the 25th character
            // does not appear.
            LED_ShowMsgHandler.ShowMsgJianNew(PadA, "今天的作业请在下课前提交到平台上谢谢大家的配合好的");

            Assert.True(Until(() => station.Oled().Skip(mark).Count(r => r.y > 1 && r.text.Trim().Length > 0) == 3));
            var rows = station.Oled().Skip(mark).ToList();
            Assert.All(rows, r => Assert.Equal(PadA, r.mac));
            // Rows 1 to 4 are each blanked once with 16 spaces, and the question title is
            // rewritten on row 1 at x 16.
            Assert.Equal(new[] { 1, 2, 3, 4 }, rows.Where(r => r.text == new string(' ', 16)).Select(r => r.y));
            Assert.Contains(rows, r => r.x == 16 && r.y == 1 && r.text == "第1题   ");
            Assert.Equal(new[] { "今天的作业请在下", "课前提交到平台上", "谢谢大家的配合好" }, rows.Where(r => r.y > 1 && r.text.Trim().Length > 0).Select(r => r.text));
            Assert.Equal(new[] { 2, 3, 4 }, rows.Where(r => r.y > 1 && r.text.Trim().Length > 0).Select(r => r.y));
        }

        [Fact]
        public void MacFileRoundTripRebindsWindowAndReceiver()
        {
            station.Form.MacWriteFile(new[] { PadB, "0A-0B-0C-0D" });

            Assert.Equal(new[] { "{1A,2B,3C,4E}", "{0A,0B,0C,0D}" }, File.ReadAllLines(MacHandle.path));
            Assert.Equal(new[] { PadB, "0A-0B-0C-0D" }, MacHandle.GetHaveMacList());
            // Table bytes follow file order: PadB's four bytes, then 0A 0B 0C 0D, then zeros up to
            // 240.
            Assert.Equal(new byte[] { 0x1A, 0x2B, 0x3C, 0x4E, 0x0A, 0x0B, 0x0C, 0x0D }.Concat(new byte[232]), File.ReadAllBytes(station.ZpenTable));
            Assert.True(Until(() => Slot("0A-0B-0C-0D") >= 0));
            var pens = station.Field<System.Collections.Hashtable>("hashtablePen");
            // The pen map is keyed by address: both listed pads must be present and PadA must be
            // gone.
            Assert.True(station.Ui(() => pens.ContainsKey("0A-0B-0C-0D") && pens.ContainsKey(PadB) && !pens.ContainsKey(PadA)));
        }

        [Fact]
        public void ReceiverStatusFollowsWhetherItIsPlugged()
        {
            Label status = station.Field<Label>("labelDongle");
            // The device list is saved and later restored so that later tests still find the
            // receiver plugged in.
            string devices = File.ReadAllText(station.PnpDevices);
            File.WriteAllText(station.PnpDevices, "USB\\VID_046D&PID_C077\\1\n");
            station.Form.InitDongle();
            Assert.True(Until(() => station.Ui(() => status.Text) == "接收器未插入"));

            File.WriteAllText(station.PnpDevices, devices);
            station.Form.InitDongle();
            Assert.True(Until(() => station.Ui(() => status.Text) == "接收器已插入"));
        }
    }
}
