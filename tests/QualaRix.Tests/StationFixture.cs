/*
 * Builds the environment shared by every test in the "station" collection and runs FormQualaRix
 * inside the test process. The constructor works in order: it creates a fresh work directory and
 * files for the receiver and WMI stubs and exports their paths as environment variables. It then
 * starts the Python stub server and downloads the online config. Next it connects to RabbitMQ and
 * purges the queues, and only then opens the form. Tests then publish queue messages, append
 * 64-byte receiver reports to ZpenIn, decode OLED reports written to ZpenOut, and read the stub
 * server's records and the program log. Parallel test runs are switched off for the assembly
 * because the environment variables, files and static lists are shared.
 */
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QualaRix.Tests
{
    /// <summary>
    /// Binds a single StationFixture to every class marked [Collection("station")]; it is created
    /// before the first test and disposed after the last.
    /// </summary>
    [CollectionDefinition("station")]
    public class StationCollection : ICollectionFixture<StationFixture>
    {
    }

    /// <summary>
    /// 整个工作站跑在测试进程里：课堂平台替身（端口 18090）、接收器替身的文件、WMI 设备表和真实的 RabbitMQ，
    /// 窗口在自己的 UI 线程上。
    /// </summary>
    public class StationFixture : IDisposable
    {
        /// <summary>
        /// The same two addresses are written to MacHandle.path below in brace-and-comma form.
        /// </summary>
        public const string PadA = "1A-2B-3C-4D", PadB = "1A-2B-3C-4E";
        public static readonly string Dir = AppContext.BaseDirectory;
        public readonly string ZpenIn, ZpenOut, ZpenTable, PnpDevices, ServerOut;
        public FormQualaRix Form;
        private readonly Process server;
        private Thread ui;
        /// <summary>
        /// Lets the UI thread's loop open a new form after the previous one closes.
        /// </summary>
        private readonly AutoResetEvent restart = new AutoResetEvent(false);
        private readonly IConnection connection;
        public readonly IModel Channel;

        public StationFixture()
        {
            string work = Path.Combine(Dir, "station");
            // Deleting the whole directory first keeps files from earlier runs out of this one.
            if (Directory.Exists(work)) Directory.Delete(work, true);
            Directory.CreateDirectory(work);
            ZpenIn = Path.Combine(work, "zpen_in.bin");
            ZpenOut = Path.Combine(work, "zpen_out.bin");
            ZpenTable = Path.Combine(work, "zpen_table.bin");
            PnpDevices = Path.Combine(work, "pnp_devices.txt");
            ServerOut = Path.Combine(work, "server");
            // The receiver files start empty, so reports are read and written from offset 0.
            File.WriteAllBytes(ZpenIn, new byte[0]);
            File.WriteAllBytes(ZpenOut, new byte[0]);
            File.WriteAllText(PnpDevices, "USB\\VID_2FE3&PID_0100\\5&1&0&1\n");
            // These variables are set before any form is created, so the program's receiver and
            // WMI code see them.
            Environment.SetEnvironmentVariable("ZPEN_IN", ZpenIn);
            Environment.SetEnvironmentVariable("ZPEN_OUT", ZpenOut);
            Environment.SetEnvironmentVariable("ZPEN_TABLE", ZpenTable);
            Environment.SetEnvironmentVariable("WMI_PNP_DEVICES", PnpDevices);
            foreach (string file in new[] { "lesson.json", "problem.json" }) File.Delete(Path.Combine(Dir, file));
            File.WriteAllLines(MacHandle.path, new[] { "{1A,2B,3C,4D}", "{1A,2B,3C,4E}" });

            string root = Dir;
            while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root);
            server = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(root, "stubs", "server", "server.py")}\" --port 18090 --out \"{ServerOut}\"") { UseShellExecute = false });
            // Polls until a TCP connect to the stub port succeeds.
            Assert.True(Until(() => { try { new TcpClient("127.0.0.1", 18090).Close(); return true; } catch (SocketException) { return false; } }));
            // If the server exits within 500 ms, it could not bind the port, and the earlier
            // connect reached some other process.
            Assert.False(server.WaitForExit(500), "127.0.0.1:18090 is taken by another process");
            Assert.True((bool)Call(typeof(Program), "GetOnlineConfig"));

            connection = new ConnectionFactory() { HostName = "127.0.0.1" }.CreateConnection();
            Channel = connection.CreateModel();
            foreach (string queue in new[] { "mq_lessons", "mq_problem", "mq_remove_hand_pad" })
            {
                // Declared durable, non-exclusive and not auto-deleted; the purge drops messages
                // left by earlier runs.
                Channel.QueueDeclare(queue, true, false, false, null);
                Channel.QueuePurge(queue);
            }
            StartStation();
        }

        /// <summary>
        /// 像 Program.Main 一样打开窗口，等到它的 RabbitMQ_Handle 连上。窗口关掉后再开，用同一个 UI 线程
        /// （Mono 的 WindowsFormsSynchronizationContext 总是投递到第一个 UI 线程）。
        /// </summary>
        public void StartStation()
        {
            // The previous form is kept so the wait below can tell that a new one has replaced it.
            FormQualaRix old = Form;
            if (ui == null)
            {
                ui = new Thread(() =>
                {
                    while (true)
                    {
                        Form = new FormQualaRix();
                        // Application.Run blocks until the form closes; the thread then waits on
                        // restart and loops to build the next form.
                        Application.Run(Form);
                        restart.WaitOne();
                    }
                });
                // A background thread does not keep the test process alive after the tests end.
                ui.IsBackground = true;
                ui.Start();
            }
            else
            {
                restart.Set();
            }
            // Ready means the handle exists, deviceId is set and exactly one consumer sits on each
            // of mq_lessons and mq_shutdown, within 30 seconds.
            Assert.True(Until(() => Form != old && Form.IsHandleCreated && Form.deviceId != null && ConsumerCount("mq_lessons") == 1 && ConsumerCount("mq_shutdown") == 1, 30000));
        }

        public uint ConsumerCount(string queue)
        {
            try
            {
                // A passive declare of a missing queue closes its channel, so a throwaway channel
                // is used, and that case counts as 0 consumers.
                using (IModel model = connection.CreateModel())
                {
                    return model.QueueDeclarePassive(queue).ConsumerCount;
                }
            }
            catch (RabbitMQ.Client.Exceptions.OperationInterruptedException)
            {
                return 0;
            }
        }

        public static object Call(Type type, string method, object target = null, params object[] args)
        {
            // Finds the method by name whatever its visibility; target stays null for static
            // methods, and an overloaded name throws AmbiguousMatchException.
            return type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance).Invoke(target, args);
        }

        public T Field<T>(string name)
        {
            return (T)typeof(FormQualaRix).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public T Ui<T>(Func<T> func)
        {
            // Runs func on the form's UI thread and blocks until it returns.
            return (T)Form.Invoke(func);
        }

        /// <summary>
        /// Polls every 50 ms and returns false once the timeout passes; the 15000 ms default allows
        /// about 300 checks.
        /// </summary>
        public static bool Until(Func<bool> condition, int timeoutMs = 15000)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                if (stopwatch.ElapsedMilliseconds > timeoutMs) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public void Publish(string queue, string body)
        {
            // The default exchange "" routes the message straight to the queue of that name.
            Channel.BasicPublish("", queue, null, Encoding.UTF8.GetBytes(body));
        }

        /// <summary>
        /// 这个工作站的课（token-1001，替身数据里有 PadA、PadB）和两道题的题目组，走队列
        /// </summary>
        public void StartLesson(long endTime = 0)
        {
            // An endTime of 0 means one hour from now, e.g. 1700000000 + 3600.
            long end = endTime != 0 ? endTime : DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600;
            File.Delete(Path.Combine(Dir, "lesson.json"));
            Publish("mq_lessons", $"{{\"apmac\":\"{Form.deviceId}\",\"tecla_id\":\"1001\",\"teaclaEndTime\":{end},\"token\":\"token-1001\"}}");
            // Both pads in the lesson must have a user view before the labels are checked.
            Assert.True(Until(() => File.Exists(Path.Combine(Dir, "lesson.json")) && RabbitMQ_Handle.userInfoViews.Count == 2));
            Assert.True(Until(() => Ui(() => FormQualaRix.labels.Count(l => l.Text == PadA || l.Text == PadB) == 2)));
            File.Delete(Path.Combine(Dir, "problem.json"));
            Publish("mq_problem", ProblemJson(end));
            Assert.True(Until(() => File.Exists(Path.Combine(Dir, "problem.json"))));
            // 等发给手写板的文字都发完
            Assert.True(Until(() =>
            {
                // Output counts as finished once ZpenOut stops growing for 300 ms.
                long length = new FileInfo(ZpenOut).Length;
                Thread.Sleep(300);
                return new FileInfo(ZpenOut).Length == length;
            }));
        }

        public string ProblemJson(long end)
        {
            return $"{{\"apmac\":\"{Form.deviceId}\",\"tecla_id\":\"1001\",\"teacla_end_time\":{end},\"question_type\":1,\"gro_id\":\"g7\",\"question_ids\":[{{\"question_id\":\"501\",\"question_title\":\"第1题\"}},{{\"question_id\":\"502\",\"question_title\":\"第2题\"}}]}}";
        }

        /// <summary>
        /// 接收器收到的报告：追加到替身的输入文件
        /// </summary>
        public void Feed(params byte[][] reports)
        {
            using (FileStream stream = new FileStream(ZpenIn, FileMode.Append))
            {
                // Writes exactly the first 64 bytes of each report, so an array shorter than 64
                // throws.
                foreach (byte[] report in reports) stream.Write(report, 0, 64);
            }
        }

        public static byte[] Pad(string mac)
        {
            // "1A-2B-3C-4D" becomes the bytes 0x1A, 0x2B, 0x3C, 0x4D.
            return mac.Split('-').Select(part => Convert.ToByte(part, 16)).ToArray();
        }

        public static byte[] PenReport(string mac, params (short x, short y, byte p)[] points)
        {
            // Layout: the tag at byte 2, the address in bytes 3-6, then 5-byte points from byte 9,
            // each with x (2 bytes), y (2 bytes) and pressure. Point 1 takes bytes 14-18, and 11
            // points end exactly at byte 64, so a 12th would overflow.
            byte[] report = new byte[64];
            report[2] = FormQualaRix.PENDATA_TAG1;
            Pad(mac).CopyTo(report, 3);
            for (int i = 0; i < points.Length; i++)
            {
                // BitConverter uses the machine's byte order, little-endian on x86.
                BitConverter.GetBytes(points[i].x).CopyTo(report, 9 + i * 5);
                BitConverter.GetBytes(points[i].y).CopyTo(report, 11 + i * 5);
                report[13 + i * 5] = points[i].p;
            }
            return report;
        }

        public static byte[] Stroke(string mac)
        {
            // Ten full-pressure points from (2000, 4000) to (10100, 14800) in steps of (900,
            // 1200), plus a zero point, fill all 11 slots.
            return PenReport(mac, Enumerable.Range(0, 10).Select(i => ((short)(2000 + i * 900), (short)(4000 + i * 1200), (byte)255)).Concat(new[] { ((short)0, (short)0, (byte)0) }).ToArray());
        }

        /// <summary>
        /// 上线状态（tag 0x12）和按键（包头 00 00 51）报告：地址在 4-7，状态/键码在 8
        /// </summary>
        public static byte[] Report(byte tag, string mac, byte value)
        {
            byte[] report = new byte[64];
            report[2] = tag;
            // Unlike pen reports, these reports carry the address one byte later, at 4-7.
            Pad(mac).CopyTo(report, 4);
            report[8] = value;
            return report;
        }

        public void Keys(string mac, params byte[] codes)
        {
            // Sends one report with tag 0x51 for each key code.
            Feed(codes.Select(code => Report(0x51, mac, code)).ToArray());
        }

        /// <summary>
        /// 程序发给接收器的 OLED 报告：(地址, x, y, 文字)
        /// </summary>
        public List<(string mac, int x, int y, string text)> Oled()
        {
            byte[] data = File.ReadAllBytes(ZpenOut);
            var rows = new List<(string, int, int, string)>();
            // Each whole 64-byte block is one row and a trailing partial block is ignored. The
            // address in bytes 2-5 is formatted like "1A-2B-3C-4D", x and y come from bytes 6 and
            // 7, and byte 8 gives the length of the GB2312 text that starts at byte 9.
            for (int i = 0; i + 64 <= data.Length; i += 64)
            {
                rows.Add((BitConverter.ToString(data, i + 2, 4), data[i + 6], data[i + 7], Encoding.GetEncoding("GB2312").GetString(data, i + 9, data[i + 8])));
            }
            return rows;
        }

        public List<JObject> Records(string route)
        {
            string path = Path.Combine(ServerOut, "records.jsonl");
            // Each line of records.jsonl is one JSON object; only bodies whose route matches are
            // returned, in file order.
            return File.ReadAllLines(path).Select(JObject.Parse).Where(r => (string)r["route"] == route).Select(r => (JObject)r["body"]).ToList();
        }

        public string Log()
        {
            // FileShare.ReadWrite lets the file open while the program still holds it for writing;
            // the name uses today's date.
            using (FileStream stream = new FileStream(Path.Combine(Dir, $"log_{DateTime.Now:yyyyMMdd}.txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return new StreamReader(stream).ReadToEnd();
            }
        }

        public void Dispose()
        {
            // Close must run on the form's UI thread; a form that is already disposed is skipped.
            if (!Form.IsDisposed) Form.Invoke(new Action(Form.Close));
            connection.Close();
            server.Kill();
        }
    }
}
