/*
 * Presses keys on pad PadA through the shared station and checks what follows: rows sent to the
 * pad's OLED, the submit_answer and upload_img records, note images saved under biji, and form
 * fields read by name. Each test starts the lesson first, and most clear PadA with key 2 so that
 * letters or strokes left by an earlier test do not leak in. OLED checks look only at rows logged
 * after a Mark() count, because that log grows across tests. The assertions fix the key map: 1
 * submits, 2 clears, 3 upward are the letters A, B, C and so on, 9 moves to the next question and
 * 10 to the previous one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static QualaRix.Tests.StationFixture;

namespace QualaRix.Tests
{
    /// <summary>
    /// 按键：字母、提交、清空、上一题/下一题
    /// </summary>
    [Collection("station")]
    public class KeypadTests
    {
        private readonly StationFixture station;

        public KeypadTests(StationFixture station)
        {
            this.station = station;
        }

        private int Mark()
        {
            return station.Oled().Count;
        }

        private bool Shown(int mark, int y, string text)
        {
            // True once a row for PadA on row y with exactly this text appears after the mark.
            return Until(() => station.Oled().Skip(mark).Any(r => r.mac == PadA && r.y == y && r.text == text));
        }

        /// <summary>
        /// 清空 PadA 的画板和字母，等它处理完
        /// </summary>
        private void Clear()
        {
            int mark = Mark();
            station.Keys(PadA, 2);
            // Waiting for the cleared message on row 2 keeps the clear from mixing with the next
            // keys.
            Assert.True(Shown(mark, 2, "已清空画板"));
        }

        private PictureBox Box()
        {
            return station.Ui(() => (PictureBox)station.Field<System.Collections.Hashtable>("hashtablePictureBox")[PadA]);
        }

        [Fact]
        public void LetterKeysAreCollectedAndShownOnce()
        {
            station.StartLesson();
            Clear();
            int mark = Mark();
            station.Keys(PadA, 4, 3, 4);
            // Keys 4, 3, 4 are B, A, B. The repeated B is kept once, so the row reads " B,A".
            Assert.True(Shown(mark, 2, " B,A"));
        }

        [Fact]
        public void SubmitSavesUploadsAndSendsTheAnswer()
        {
            station.StartLesson();
            Clear();
            int answers = station.Records("submit_answer").Count;
            string biji = Path.Combine(Dir, "biji", PadA);
            int saved = Directory.Exists(biji) ? Directory.GetFiles(biji).Length : 0;
            station.Keys(PadA, 4, 3);
            // A stroke for PadA gives the box an image, so the answer carries both letters and a
            // drawing.
            station.Feed(Stroke(PadA));
            Assert.True(Until(() => station.Ui(() => Box().Image != null)));
            int mark = Mark();

            station.Keys(PadA, 1);

            Assert.True(Until(() => station.Records("submit_answer").Count == answers + 1));
            var answer = station.Records("submit_answer").Last();
            var upload = station.Records("upload_img").Last();
            Assert.Equal("B,A", (string)answer["keypad"]);
            // imgUrl must equal the address from the upload reply, so the upload has completed
            // before the answer is built.
            Assert.Equal((string)upload["address"], (string)answer["imgUrl"]);
            Assert.Equal("20001", (string)answer["stuser_id"]);
            // teles_pra_id 501 and AskContent "第1题" are the first question's id and title.
            // token-1001 and g7 come from the lesson and the question set.
            Assert.Equal(501, (int)answer["teles_pra_id"]);
            Assert.Equal("第1题", (string)answer["AskContent"]);
            Assert.Equal("token-1001", (string)answer["Token"]);
            Assert.Equal("g7", (string)answer["gro_id"]);
            // The last note file by name must match the uploaded bytes exactly, and exactly one
            // file must have been added.
            string jpg = Directory.GetFiles(biji).OrderBy(f => f).Last();
            Assert.Equal(saved + 1, Directory.GetFiles(biji).Length);
            Assert.Equal(File.ReadAllBytes(jpg), File.ReadAllBytes(Path.Combine(station.ServerOut, "uploads", (string)upload["file"])));
            Assert.True(Until(() => station.Oled().Skip(mark).Any(r => r.y == 2 && r.text.StartsWith("第") && r.text.EndsWith("次提交 B,A"))));
            Assert.Empty(station.Field<ConcurrentDictionary<string, List<string>>>("keyValuePairs")[PadA]);
        }

        [Fact]
        public void ClearEmptiesCanvasAndLetters()
        {
            station.StartLesson();
            station.Keys(PadA, 5);
            station.Feed(Stroke(PadA));
            Assert.True(Until(() => station.Ui(() => Box().Image != null)));

            Clear();

            Assert.Null(station.Ui(() => Box().Image));
            Assert.Empty(station.Field<ConcurrentDictionary<string, List<string>>>("keyValuePairs")[PadA]);
        }

        [Fact]
        public void SubmitWithoutLettersOrImageSendsNothing()
        {
            station.StartLesson();
            Clear();
            int answers = station.Records("submit_answer").Count, uploads = station.Records("upload_img").Count;
            int mark = Mark();
            // Submit with nothing collected sends nothing. Waiting for the F from key 8 gives key
            // 1 time to be handled before the counts are compared.
            station.Keys(PadA, 1, 8);
            Assert.True(Shown(mark, 2, " F"));
            Assert.Equal(answers, station.Records("submit_answer").Count);
            Assert.Equal(uploads, station.Records("upload_img").Count);
        }

        [Fact]
        public void SubmitAfterTheLessonEndIsRefused()
        {
            // The lesson ends 4 seconds ahead. The test waits until the clock is past that point,
            // and then B and submit must be refused.
            long end = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 4;
            station.StartLesson(end);
            Clear();
            Assert.True(Until(() => DateTimeOffset.UtcNow.ToUnixTimeSeconds() > end, 10000));
            int answers = station.Records("submit_answer").Count;
            int mark = Mark();
            station.Keys(PadA, 4, 1);
            Assert.True(Shown(mark, 2, "已过课程结束时间"));
            Assert.Equal(answers, station.Records("submit_answer").Count);
        }

        [Fact]
        public void NextAndPreviousKeysSwitchTheQuestion()
        {
            station.StartLesson();
            int mark = Mark();
            station.Keys(PadA, 9);
            Assert.True(Shown(mark, 1, "第2题   "));
            Assert.True(Shown(mark, 2, "已切换题"));

            // 最后一题再按 9 还是最后一题
            mark = Mark();
            station.Keys(PadA, 9);
            Assert.True(Shown(mark, 1, "第2题   "));
            Assert.True(Shown(mark, 2, "已切换题"));
            // No row may show the first question, so pressing next on the last question neither
            // wraps around nor steps back.
            Assert.DoesNotContain(station.Oled().Skip(mark), r => r.y == 1 && r.text == "第1题   ");

            mark = Mark();
            station.Keys(PadA, 10);
            Assert.True(Shown(mark, 1, "第1题   "));
            Assert.True(Shown(mark, 2, "已切换题"));
        }
    }
}
