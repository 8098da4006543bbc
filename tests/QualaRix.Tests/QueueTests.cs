/*
 * Publishes messages to the station's RabbitMQ queues and checks their effects on the log,
 * lesson.json and problem.json, the pad address file, the receiver table file, RabbitMQ_Handle's
 * static state and the pads' OLED rows. Log checks read only text appended after a length taken
 * beforehand, since the log keeps earlier tests' lines. A MessageCount of zero after each message
 * shows nothing was left ready in the queue. The last test shuts the form down through mq_shutdown
 * and starts a new station, so later tests in the collection still have one.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using RabbitMQ.Client;
using Xunit;
using static QualaRix.Tests.StationFixture;

namespace QualaRix.Tests
{
    /// <summary>
    /// RabbitMQ 队列：上课、题目、移除手写板、关闭
    /// </summary>
    [Collection("station")]
    public class QueueTests
    {
        private readonly StationFixture station;

        public QueueTests(StationFixture station)
        {
            this.station = station;
        }

        /// <summary>
        /// Builds a lesson message by hand for the given station, lesson id and end time. The token
        /// is always token-1001, which is the value the other checks expect.
        /// </summary>
        private string LessonJson(string apmac, string teclaId, long end)
        {
            return $"{{\"apmac\":\"{apmac}\",\"tecla_id\":\"{teclaId}\",\"teaclaEndTime\":{end},\"token\":\"token-1001\"}}";
        }

        private bool Logged(int before, string text)
        {
            return Until(() => station.Log().Substring(before).Contains(text));
        }

        [Fact]
        public void LessonBindsItsPadsInFileWindowAndReceiver()
        {
            // The file starts with an unrelated pad, so the result shows that the lesson's list
            // replaces it rather than adding to it.
            station.Form.MacWriteFile(new[] { "0A-0B-0C-0D" });
            int before = station.Log().Length;

            station.StartLesson();

            Assert.True(Logged(before, "课程，MQ已确认ack"));
            // Each pad is one line of hex pairs in braces, so PadA, 1A-2B-3C-4D, is stored as
            // {1A,2B,3C,4D}.
            Assert.Equal(new[] { "{1A,2B,3C,4D}", "{1A,2B,3C,4E}" }, File.ReadAllLines(MacHandle.path));
            // The table holds four bytes per pad in binding order, then zeros: 8 bytes for two
            // pads plus 232 zeros makes 240.
            Assert.Equal(new byte[] { 0x1A, 0x2B, 0x3C, 0x4D, 0x1A, 0x2B, 0x3C, 0x4E }.Concat(new byte[232]), File.ReadAllBytes(station.ZpenTable));
            Assert.Equal("1001", RabbitMQ_Handle.LessonId);
            Assert.Equal(0u, station.Channel.MessageCount("mq_lessons"));
        }

        [Fact]
        public void LessonForAnotherStationIsRequeued()
        {
            station.StartLesson();
            int before = station.Log().Length;
            // 2 秒后过期，不然会一直被拒、回队列、再投给这里
            IBasicProperties properties = station.Channel.CreateBasicProperties();
            // RabbitMQ takes the per-message TTL as a string in milliseconds.
            properties.Expiration = "2000";
            station.Channel.BasicPublish("", "mq_lessons", properties, Encoding.UTF8.GetBytes(LessonJson("AA-BB-CC-DD-EE-FF", "2002", DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600)));

            // More than one rejection line means the message returned after requeueing and was
            // refused again.
            Assert.True(Until(() => Regex.Matches(station.Log().Substring(before), "课程，MQ拒绝消息，AP标识不一致").Count > 1));
            // A log length that stays unchanged across 500 ms shows the cycle stopped once the
            // message expired.
            Assert.True(Until(() =>
            {
                int length = station.Log().Length;
                Thread.Sleep(500);
                return station.Log().Length == length;
            }));
            Assert.Equal("1001", RabbitMQ_Handle.LessonId);
        }

        [Fact]
        public void ExpiredLessonIsAckedAndDropped()
        {
            station.StartLesson();
            // This saved copy lets the test prove that the expired lesson leaves lesson.json
            // unchanged.
            string lesson = File.ReadAllText(Path.Combine(Dir, "lesson.json"));
            int before = station.Log().Length;
            // The message is for the right station but ended 60 seconds ago, so it must be
            // acknowledged and dropped.
            station.Publish("mq_lessons", LessonJson(station.Form.deviceId, "2002", DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60));

            Assert.True(Logged(before, "课程已经过了结束时间，默认消费掉，MQ已确认ack"));
            Assert.Equal(0u, station.Channel.MessageCount("mq_lessons"));
            Assert.Equal("1001", RabbitMQ_Handle.LessonId);
            Assert.Equal(lesson, File.ReadAllText(Path.Combine(Dir, "lesson.json")));
        }

        [Fact]
        public void MalformedOrUnaddressedMessagesAreAcked()
        {
            long end = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600;
            // There are four cases: cut-off JSON on each of three queues, and a lesson without
            // apmac. Each must be logged and leave its queue empty.
            foreach (var (queue, body, logLine) in new[]
            {
                ("mq_lessons", "{\"apmac\":", "课程，MQ消息json不对"),
                ("mq_problem", "{\"apmac\":", "题目，MQ消息json不对"),
                ("mq_remove_hand_pad", "{\"apmac\":", "移除手写板队列，MQ消息json不对"),
                // 没有 apmac 的课不属于任何工作站
                ("mq_lessons", $"{{\"tecla_id\":\"1001\",\"teaclaEndTime\":{end},\"token\":\"token-1001\"}}", "课程，没有AP标识"),
            })
            {
                int before = station.Log().Length;
                station.Publish(queue, body);
                Assert.True(Logged(before, logLine));
                Assert.Equal(0u, station.Channel.MessageCount(queue));
            }
        }

        [Fact]
        public void QuestionSetIsSavedAndItsFirstQuestionShownOnEveryPad()
        {
            station.StartLesson();
            // Deleting problem.json first makes its reappearance proof that this set was saved.
            File.Delete(Path.Combine(Dir, "problem.json"));
            int mark = station.Oled().Count;

            station.Publish("mq_problem", station.ProblemJson(DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600));

            Assert.True(Until(() => File.Exists(Path.Combine(Dir, "problem.json"))));
            foreach (string pad in new[] { PadA, PadB })
            {
                Assert.True(Until(() => station.Oled().Skip(mark).Any(r => r.mac == pad && r.y == 1 && r.text == "第1题   ")));
                Assert.True(Until(() => station.Oled().Skip(mark).Any(r => r.mac == pad && r.y == 2 && r.text == "第1题")));
            }
            // problemList keeps the message order, 501 then 502.
            Assert.Equal(new[] { "501", "502" }, RabbitMQ_Handle.problemList.Select(q => q.question_id));
            Assert.Equal(0u, station.Channel.MessageCount("mq_problem"));
        }

        [Fact]
        public void ExpiredQuestionSetLeavesTheCurrentQuestions()
        {
            station.StartLesson();
            int before = station.Log().Length;

            // This expired set has group g8 instead of g7, so gro_id staying g7 shows the current
            // set was not replaced.
            station.Publish("mq_problem", station.ProblemJson(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60).Replace("g7", "g8"));

            Assert.True(Logged(before, "课程已经过了结束时间，默认消费掉题目"));
            Assert.Equal(new[] { "501", "502" }, RabbitMQ_Handle.problemList.Select(q => q.question_id));
            Assert.Equal("g7", RabbitMQ_Handle.problemView.gro_id);
        }

        [Fact]
        public void QuestionSetWithNoPadBoundIsSavedAndAcked()
        {
            station.StartLesson();
            File.Delete(Path.Combine(Dir, "problem.json"));
            // With no pad bound, the set must still be saved and acknowledged, and the log must
            // show no requeue.
            MacHandle.WriteEmpty();
            int before = station.Log().Length;

            station.Publish("mq_problem", station.ProblemJson(DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600));

            Assert.True(Logged(before, "题目数据，已确认"));
            Assert.True(File.Exists(Path.Combine(Dir, "problem.json")));
            Assert.DoesNotContain("重新排队", station.Log().Substring(before));
        }

        [Fact]
        public void SameLessonAgainReloadsTheQuestionsAndShowsUpdate()
        {
            station.StartLesson();
            int mark = station.Oled().Count;
            // Nulling problemList lets its refill to two questions prove that the repeated lesson
            // reloaded the set.
            RabbitMQ_Handle.problemList = null;

            station.Publish("mq_lessons", LessonJson(station.Form.deviceId, "1001", DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600));

            foreach (string pad in new[] { PadA, PadB })
            {
                Assert.True(Until(() => station.Oled().Skip(mark).Any(r => r.mac == pad && r.y == 2 && r.text == "更新")));
            }
            Assert.Equal(2, RabbitMQ_Handle.problemList.Count);
        }

        [Fact]
        public void RemovalTurnsLabelsRedAndDropsThePads()
        {
            station.StartLesson();
            station.Publish("mq_remove_hand_pad", $"{{\"apmac\":\"{station.Form.deviceId}\",\"stboa_macs\":\"{PadB}\"}}");

            Assert.True(Until(() => File.ReadAllLines(MacHandle.path).SequenceEqual(new[] { "{1A,2B,3C,4D}" })));
            Assert.True(Until(() => station.Ui(() => FormQualaRix.labels.Single(l => l.Text == PadB).ForeColor == Color.Red)));
            // Everything after PadA's first four bytes must be zero, so PadB's entry is gone from
            // the table.
            Assert.True(Until(() => File.ReadAllBytes(station.ZpenTable).Skip(4).All(b => b == 0)));
            Assert.Equal(0u, station.Channel.MessageCount("mq_remove_hand_pad"));
        }

        [Fact]
        public void ShutdownMessageClosesTheWindow()
        {
            station.Publish("mq_shutdown", "shutdown");
            Assert.True(Until(() => station.Form.IsDisposed));
            // The consumer count on mq_lessons dropping to zero shows that closing also stops
            // consuming.
            Assert.True(Until(() => station.ConsumerCount("mq_lessons") == 0));
            // 后面的测试还要窗口
            station.StartStation();
        }
    }
}
