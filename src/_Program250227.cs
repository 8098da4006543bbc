/*
 * Provides a startup routine, Main2, that handles a close request in its arguments before anything
 * else. It then downloads the online config, refuses to run a second copy, installs global
 * exception handlers and runs the main form. The two static methods below it log errors and fetch
 * the config file.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.Caching;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Diagnostics;
using Whl.Tool;

namespace QualaRix
{
    static class _Program250227
    {
        public static string classId = "";
        [STAThread]
        static void Main2(string[] args)
        {
            LogHelpter.AddLog("2025年2月27日，main执行");
            string msg = string.Join(";", args);
            LogHelpter.AddLog("2025年2月27日，收到的浏览器js传递参数：" + msg);
            // A close request here only calls Application.Exit and returns; since no message loop
            // is running yet, the return is what ends startup.
            if (!string.IsNullOrWhiteSpace(msg) && msg.StartsWith("elrazoapserver://close"))
            {
                LogHelpter.AddLog("参数为 'close'，准备退出应用程序");
                Application.Exit();
                return;
            }
            // The download comes after the close check, so a close request works even when the
            // config source is unreachable.
            if (!GetOnlineConfig())
            {
                MessageBox.Show("没有获取到配置文件，程序退出", @"提示");
                return;
            }

            try
            {
                // 获取当前进程名称
                string processName = Process.GetCurrentProcess().ProcessName;

                // 检查是否已有相同名称的程序在运行
                if (Process.GetProcessesByName(processName).Length > 1)
                {
                    // The count includes the current process, so above one means another copy
                    // runs; the process exits with code 1 after the box is dismissed and a
                    // one-second pause.
                    MessageBox.Show("此程序已经在运行！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Thread.Sleep(1000);
                    Environment.Exit(1);
                    return;
                }
                else
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                }
            }

            catch (Exception e)
            {
                // The inner exception is logged when there is one, otherwise the exception itself,
                // and startup then continues.
                string error_msg = (e.InnerException ?? e).ToString();
                LogHelpter.AddLog($@"错误，{error_msg} ", exceptionType: "Program_A1");
            }


            //这里根据情况自行选择对应的异常处理功能而不必全加上
            TaskScheduler.UnobservedTaskException += (o, exceptionEventArgs) =>
            {
                // Logged and shown first, then marked observed so the runtime treats it as
                // handled.
                RecordExceptionLog("1异常，" + exceptionEventArgs.Exception.ToString(), "UnobservedTaskException");
                exceptionEventArgs.SetObserved();
            };
            Application.ThreadException += (o, threadExceptionEventArgs) =>
            {
                RecordExceptionLog("UI线程，" + threadExceptionEventArgs.Exception.ToString(), "ThreadException");
            };
            // No listener is started here, so the process runs until the main form's message loop
            // ends.
            Application.Run(new FormQualaRix());
        }



        /// <summary>
        /// Logs the message under its exception type, then blocks the calling thread with an error
        /// box until it is dismissed.
        /// </summary>
        public static void RecordExceptionLog(string msg, string exceptionType)
        {
            LogHelpter.AddLog($@"错误，{msg} ", exceptionType: exceptionType);
            MessageBox.Show("错误，" + msg + " ", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// 读取配置文件中的值
        /// </summary>
        private static bool GetOnlineConfig()
        {
            //本地文件优先级最高，以便于测试
            string file_online_config = "winform_online_config.ini";
            // The file sits beside the executable and is overwritten on every successful download.
            string online_config_path = Path.Combine(AppContext.BaseDirectory, file_online_config);
            if (File.Exists(online_config_path) && file_online_config.Contains("winform_online_config_test"))
            {
                return true;
            }
            try
            {
                string url = MyConfigReader.GetConfigValue("url_config");

                HttpClientHandler handler = new HttpClientHandler();

                using HttpClient httpClient = new HttpClient(handler);
                // Startup waits up to 20 seconds; a timeout, network failure or non-success status
                // throws into the catch, which shows the error and makes the method return false.
                httpClient.Timeout = TimeSpan.FromSeconds(20);
                // 异步下载配置内容
                Task<string> downloadTask = httpClient.GetStringAsync(url);
                downloadTask.Wait(); // 等待异步任务完成

                string configContent = downloadTask.Result; // 获取下载的配置内容

                // 将配置内容写入本地文件
                File.WriteAllText(online_config_path, configContent); // 覆盖写入
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show(@$"读取在线配置文件异常,{file_online_config},{e.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return false;
        }
    }
}
