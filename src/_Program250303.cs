/*
 * Starts the desktop client. A close request passed as an argument ends every other process with
 * the same name; otherwise the online config is downloaded, a second running instance exits,
 * global exception handlers are attached and the main form runs. Unhandled task and UI-thread
 * exceptions are logged and shown in a message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Whl.Tool;

namespace QualaRix
{
	internal static class _Program250303
	{
        static bool GetOnlineConfig()
        {
            string fileName = "winform_online_config.ini";
            string path = Path.Combine(AppContext.BaseDirectory, fileName);
            if (File.Exists(path) && fileName.Contains("winform_online_config_test"))
            {
                return true;
            }
            else
            {
                try
                {
                    // Downloads the config from url_config, blocking for up to 20 seconds, and
                    // writes it beside the executable, replacing any earlier copy; any failure
                    // shows an error and returns false.
                    string url_config = MyConfigReader.GetConfigValue("url_config");
                    using HttpClient httpClient = new HttpClient(new HttpClientHandler()) { Timeout = TimeSpan.FromSeconds(20) };
                    var downloadTask = httpClient.GetStringAsync(url_config);
                    downloadTask.Wait();
                    var content = downloadTask.Result;
                    File.WriteAllText(path, content);
                    return true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("读取在线配置文件异常," + fileName + "," + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            return false;
        }

        public static string classId = "";

        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main3(string[] args)
        {
            // Arguments are joined with ";", so the first argument can be matched by its prefix
            // below.
            string message = string.Join(";", args);
            LogHelpter.AddLog("收到的浏览器js传递参数：" + message, null, "Program");
            //退出所有进程 并退出系统应用
            if (!string.IsNullOrWhiteSpace(message) && message.StartsWith("elrazoapserver://close"))
            {
                LogHelpter.AddLog("参数为 'close'，准备退出所有进程", null, "Program");
                //关闭进程
                var processes = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
                foreach (var proc in processes)
                {
                    if (proc.Id != Process.GetCurrentProcess().Id)
                    {
                        try
                        {
                            proc.Kill();
                            LogHelpter.AddLog($"成功终止进程 {proc.ProcessName} (ID: {proc.Id})", null, "Program");
                        }
                        catch (Exception ex)
                        {
                            LogHelpter.AddLog($"无法终止进程 {proc.ProcessName} (ID: {proc.Id})，错误: {ex.Message}", null, "Program");
                        }
                    }
                }
                Application.Exit();
                return;
            }


            // Without the config the program stops before any form is created.
            if (!GetOnlineConfig())
            {
                MessageBox.Show("没有获取到配置文件，程序退出", "提示");
                return;
            }

            try
            {
                //运行文件验证：如果程序已经运行，直接退出，  这句代码的作用就是，如果已经有一个应用程序的实例正在运行，则新的实例不启动.
                if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
                {
                    MessageBox.Show("此程序已经在运行！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    System.Threading.Thread.Sleep(1000);
                    Environment.Exit(1);
                    return;
                }
                else
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                }
            }
            catch (Exception ex)
            {

                string error = (ex.InnerException ?? ex).ToString();
                LogHelpter.AddLog("错误，" + error + " ", null, "Program_A1");
            }

            TaskScheduler.UnobservedTaskException += new EventHandler<UnobservedTaskExceptionEventArgs>((o, exceptionEventArgs) =>
            {
                RecordExceptionLog("1异常，" + exceptionEventArgs.Exception.ToString(), "UnobservedTaskException");
                // SetObserved marks the exception as handled once it is logged, so it is not
                // escalated further.
                exceptionEventArgs.SetObserved();
            });
            Application.ThreadException += new System.Threading.ThreadExceptionEventHandler((o, threadExceptionEventArgs) =>
            {
                RecordExceptionLog("UI线程，" + threadExceptionEventArgs.Exception.ToString(), "ThreadException");
            });
            FormQualaRix form = new FormQualaRix();
            Application.Run(form);
        }
        /// <summary>
        /// Logs, then shows a modal box; both handlers above call it, so it runs on whichever
        /// thread raised the exception.
        /// </summary>
        public static void RecordExceptionLog(string msg, string exceptionType)
        {
            LogHelpter.AddLog("错误，" + msg + " ", null, exceptionType);
            MessageBox.Show("错误，" + msg + " ", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
