/*
 * Tests for the program's startup path, run against the shared station fixture, so the stub server
 * on port 18090 and RabbitMQ are already up. The online-config tests call the private static
 * GetOnlineConfig by reflection, once normally and once with the config URL pointed at a dead
 * port. The other two tests launch QualaRix.exe under mono, once with the close argument and once
 * bare, to be stopped over HTTP. Log checks record the log length first and search only the text
 * appended after it.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Whl.Tool;
using Xunit;

namespace QualaRix.Tests
{
    /// <summary>
    /// 启动：下载在线配置，elrazoapserver://close，关闭监听
    /// </summary>
    [Collection("station")]
    public class StartTests
    {
        private readonly StationFixture station;

        public StartTests(StationFixture station)
        {
            this.station = station;
        }

        private static Process StartProgram(string args)
        {
            // The exe path is quoted so a directory with spaces stays one argument; with
            // UseShellExecute off, mono is started directly rather than through a shell.
            return Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(StationFixture.Dir, "QualaRix.exe")}\" {args}") { UseShellExecute = false });
        }

        [Fact]
        public void OnlineConfigIsDownloadedAndRead()
        {
            // Deleting the ini first means a copy left by an earlier run can't make the assertions
            // below pass.
            File.Delete(Path.Combine(StationFixture.Dir, "winform_online_config.ini"));
            Assert.True((bool)StationFixture.Call(typeof(Program), "GetOnlineConfig"));
            Assert.Equal("mq_lessons", MyConfigReaderOnline.GetConfigValue("MQ_lessons"));
            Assert.Equal("http://127.0.0.1:18090/api/current_class", MyConfigReaderOnline.GetConfigValue("url_get_current_class"));
        }

        private static void ReloadConfig()
        {
            // Mono 的 RefreshSection 不重读文件，要丢掉它缓存的配置
            ConfigurationManager.RefreshSection("appSettings");
            // Reflection clears Mono's private cached configuration so the next read parses the
            // edited file; if either field is missing, the null-conditional calls do nothing.
            object system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
            system?.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(system, null);
        }

        [Fact]
        public void FailedDownloadGivesFalse()
        {
            // url_config 指到没人听的端口
            string configFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            string config = File.ReadAllText(configFile);
            // Port 1 has no listener, so the download must fail; the original text is kept in
            // config for the restore below.
            File.WriteAllText(configFile, config.Replace("127.0.0.1:18090", "127.0.0.1:1"));
            ReloadConfig();
            try
            {
                // The failure raises a message box that would block, so the call runs on a worker
                // while this thread polls.
                Task<bool> download = Task.Run(() => (bool)StationFixture.Call(typeof(Program), "GetOnlineConfig"));
                // 出错提示框由这里关掉
                Assert.True(StationFixture.Until(() =>
                {
                    // ToList copies the matches because closing a form changes OpenForms during
                    // enumeration; BeginInvoke runs Close on the form's own UI thread.
                    foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                    {
                        form.BeginInvoke(new Action(form.Close));
                    }
                    return download.IsCompleted;
                }));
                Assert.False(download.Result);
            }
            finally
            {
                // Restoring in finally, even after a failed assertion, gives later tests in the
                // collection the real URL again.
                File.WriteAllText(configFile, config);
                ReloadConfig();
            }
        }

        [Fact]
        public void CloseArgumentIsRecognisedAndEndsTheProgram()
        {
            int before = station.Log().Length;
            Process program = StartProgram("elrazoapserver://close");
            // Allows up to 30 seconds for the process to exit by itself.
            Assert.True(program.WaitForExit(30000));
            Assert.Contains("参数为 'close'，准备退出所有进程", station.Log().Substring(before));
        }

        [Fact]
        public void ShutdownListenerExitsTheProgram()
        {
            int before = station.Log().Length;
            Process program = StartProgram("");
            // The fixture's own form already holds one mq_shutdown consumer, so a count of 2 means
            // the new process has subscribed too.
            Assert.True(StationFixture.Until(() => station.Log().Substring(before).Contains("HTTP监听已启动，URL: http://127.0.0.1:18801/") && station.ConsumerCount("mq_shutdown") == 2, 30000));
            using (HttpClient http = new HttpClient())
            {
                Assert.Equal(HttpStatusCode.OK, http.GetAsync("http://127.0.0.1:18801/shutdown").Result.StatusCode);
            }
            Assert.True(program.WaitForExit(30000));
        }
    }
}
