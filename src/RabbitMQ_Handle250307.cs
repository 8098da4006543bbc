/*
 * Connects this workstation to a RabbitMQ server and consumes four queues, each on its own
 * connection and channel: lesson starts, question sets, pad removals and a shutdown command. The
 * constructor first waits until the form has a device id, then decrypts the server settings and
 * attaches one handler per queue. Lesson, question and removal messages carry an AP id, and a
 * handler acts on a message only when that id equals the form's device id. Messages for another
 * station are rejected with requeue so that station can take them, and messages that cannot be
 * used are acked and dropped. The current lesson, its question set and its pad users live in
 * static fields shared by the handlers, and a semaphore makes lesson handling run one message at a
 * time. Raising the form's CloseConnectMq event cancels all four consumers.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using Whl.Tool;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Runtime.Caching;
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System.Windows.Forms;
using System.Linq;
using System.Drawing;
using System.Collections.Generic;
using static QualaRix.FormQualaRix;
using Newtonsoft.Json.Linq;

namespace QualaRix
{
	public class RabbitMQ_Handle250307
	{

        /// <summary>
        /// Queue names come from the online config; the shutdown queue below uses a fixed name
        /// instead.
        /// </summary>
        private static readonly string MQ_lessons = MyConfigReaderOnline.GetConfigValue("MQ_lessons");
        private static readonly string MQ_problem = MyConfigReaderOnline.GetConfigValue("MQ_problem");
        private static readonly string MQ_remove_hand_pad = MyConfigReaderOnline.GetConfigValue("MQ_remove_hand_pad");
        private static readonly string MQ_shutdown = "mq_shutdown";
        /// <summary>
        /// Current question set, replaced by Problem_Received and reloaded from the local file by
        /// GetMacList when the same lesson arrives again.
        /// </summary>
        internal static List<AskInfo> problemList = new List<AskInfo>();
        /// <summary>
        /// Pad users of the current lesson; GetMacList replaces it with the fetched list, or clears
        /// it when the lesson id changes.
        /// </summary>
        internal static List<UserInfoView> userInfoViews = new List<UserInfoView>();
        /// <summary>
        /// Set by GetMacList to the id of the last lesson addressed to this station, before its pad
        /// list is fetched.
        /// </summary>
        public static string LessonId;
        public static LessonView LessonInfo;
        public static ProblemView problemView;
        public FormQualaRix winQualaRix;
        /// <summary>
        /// Prefetch count for the lesson, question and removal channels: up to four unacknowledged
        /// messages per consumer at a time.
        /// </summary>
        const ushort mQ_qps = 4;
        // 课程消息一条一条处理：处理中要等手写板列表，这时下一条不能改掉 LessonInfo
        static readonly System.Threading.SemaphoreSlim lessonLock = new System.Threading.SemaphoreSlim(1, 1);

        public RabbitMQ_Handle250307(FormQualaRix _formQualaRix)
        {
            LogHelpter.AddLog("进入RabbitMQ_Handle", null, "rabbitMQ");
            winQualaRix = _formQualaRix;
            // Blocks until GetInClassAsync has seen a device id and finished its request, so no
            // queue is consumed before the station knows its id; Task.Run keeps its awaits from
            // needing the waiting thread's context.
            Task.Run(async () =>
            {
                await GetInClassAsync();
            }).Wait();
            string mq_server_connect = MyConfigReaderOnline.GetConfigValue("MQ_server_connect");
            // The setting is an AES-encrypted hex string whose plain text is the JSON of
            // MQ_ServerInfo.
            string mqInfoJson = AesHelpter.AESDecryptByHex(mq_server_connect);
            var mqInfo = JsonConvert.DeserializeObject<MQ_ServerInfo>(mqInfoJson);
            var factory = new ConnectionFactory()
            {
                HostName = mqInfo.MQ_server,
                Port = Convert.ToInt32(mqInfo.MQ_port),
                UserName = mqInfo.MQ_user,
                Password = mqInfo.MQ_Password
            };
            IConnection connection = factory.CreateConnection();
            IModel channel = connection.CreateModel();
            // Durable, non-exclusive queue shared with other stations; autoAck is false below, so
            // each handler must ack, reject or nack every delivery itself.
            channel.QueueDeclare(MQ_lessons, true, false, false, null);
            channel.BasicQos(0, mQ_qps, false);
            var consumer = new EventingBasicConsumer(channel);
            // The handler is attached before BasicConsume, so no message reaches a consumer
            // without one.
            consumer.Received += Lesson_Received;
            channel.BasicConsume(MQ_lessons, false, consumer);

            //初始化题目
            IConnection connectionProblem = factory.CreateConnection();
            var modelProblem = connectionProblem.CreateModel();
            modelProblem.QueueDeclare(queue: MQ_problem, durable: true, exclusive: false, autoDelete: false, arguments: null);
            modelProblem.BasicQos(0, mQ_qps, false);
            var consumerProblem = new EventingBasicConsumer(modelProblem);
            consumerProblem.Received += Problem_Received;
            modelProblem.BasicConsume(MQ_problem, false, consumerProblem);

            //移除手写板
            IConnection connectionRemove = factory.CreateConnection();
            IModel channelRemove = connectionRemove.CreateModel();
            channelRemove.QueueDeclare(queue: MQ_remove_hand_pad, durable: true, exclusive: false, autoDelete: false, arguments: null);
            channelRemove.BasicQos(0, mQ_qps, false);
            var consumerRemove = new EventingBasicConsumer(channelRemove);
            consumerRemove.Received += RemovePad_Received;
            channelRemove.BasicConsume(MQ_remove_hand_pad, false, consumerRemove);


            LogHelpter.AddLog("MQ_地址:" + mqInfo.MQ_server + ":" + mqInfo.MQ_port, null, "rabbitMQ");
            LogHelpter.AddLog("MQ_队列名称（3秒有效）:" + MQ_shutdown, null, "rabbitMQ");
            //强制关闭客户端
            IConnection connectionShutdown = factory.CreateConnection();
            IModel channelShutdown = connectionShutdown.CreateModel();

            // 设置消息的 TTL，例如 3 秒 (3000 毫秒)
            var arguments = new Dictionary<string, object> { { "x-message-ttl", 3000 } };
            // Non-durable, and each message expires after 3000 ms, so a shutdown command sent
            // while no client is consuming is dropped rather than closing a client started later.
            channelShutdown.QueueDeclare(queue: MQ_shutdown, durable: false, exclusive: false, autoDelete: false, arguments: arguments);
           
            channelShutdown.BasicQos(0, 1, false); // 每次只处理一条消息
            var consumerShutdown = new EventingBasicConsumer(channelShutdown);
            consumerShutdown.Received += Shutdown_Received; // 绑定消息处理方法
            // autoAck is true here: the command is acknowledged on delivery, whether or not its
            // body matches.
            channelShutdown.BasicConsume(queue: MQ_shutdown, autoAck: true, consumer: consumerShutdown);

            // 订阅客户端关闭事件
            _formQualaRix.CloseConnectMq += (o,e) =>
            {
                // Each block cancels its consumer by the tag BasicConsume assigned and detaches
                // the handler; nulling the captured consumer makes a second raise of the event
                // skip that block.
                if (channel != null && consumer != null)
                {
                    channel.BasicCancel(consumer.ConsumerTags[0]);
                    consumer.Received -= Lesson_Received;
                    consumer = null;
                }

                if (modelProblem != null && consumerProblem != null)
                {
                    modelProblem.BasicCancel(consumerProblem.ConsumerTags[0]);
                    consumerProblem.Received -= Problem_Received;
                    consumerProblem = null;
                }
                if (channelRemove != null && consumerRemove != null)
                {
                    channelRemove.BasicCancel(consumerRemove.ConsumerTags[0]);
                    consumerRemove.Received -= RemovePad_Received;
                    consumerRemove = null;
                }

                if (channelShutdown != null && consumerShutdown != null)
                {
                    channelShutdown.BasicCancel(consumerShutdown.ConsumerTags[0]);
                    consumerShutdown.Received -= Shutdown_Received;
                    consumerShutdown = null;
                }

            };
        }

        /// <summary>
        /// Handles a request to unpair pads from the station named by apmac; stboa_macs is a
        /// comma-separated list of pad MACs.
        /// </summary>
        private void RemovePad_Received(object sender, BasicDeliverEventArgs e)
        {
            var body = e.Body;
            var message = Encoding.UTF8.GetString(body.ToArray());
            var model = (sender as EventingBasicConsumer).Model;
            LogHelpter.AddLog($"移除手写板={message}", "RabbitMQ", null);
            RemovePad info;
            try
            {
                info = JsonConvert.DeserializeObject<RemovePad>(message);
            }
            catch (Exception)
            {
                // Malformed JSON is acked so the message is dropped instead of going back to the
                // queue.
                model.BasicAck(e.DeliveryTag, false);
                LogHelpter.AddLog($"移除手写板队列，MQ消息json不对，默认消费掉，MQ已确认ack", "RabbitMQ", MQ_remove_hand_pad);
                return;
            }
            // Messages missing either the pad list or the AP id are acked and dropped.
            if (string.IsNullOrWhiteSpace(info.stboa_macs))
            {
                model.BasicAck(e.DeliveryTag, false);
                return;
            }
            if (string.IsNullOrWhiteSpace(info.apmac) || string.IsNullOrWhiteSpace(info.stboa_macs))
            {
                model.BasicAck(e.DeliveryTag, false);
                return;
            }
            if (string.IsNullOrWhiteSpace(info.apmac))
            {
                model.BasicAck(e.DeliveryTag, false);
                return;
            }

            // Only a message for this station changes the stored pad list; any other falls through
            // to the requeue at the end.
            if (info.apmac.Equals(winQualaRix.deviceId))
            {
                var arrMac = info.stboa_macs.Split(',');
                if (arrMac == null || arrMac.Length == 0)
                {
                    model.BasicReject(e.DeliveryTag, true);
                    LogHelpter.AddLog($"移除手写板,MQ拒绝消息,重新排队，AP标识不一致" + message, "RabbitMQ", MQ_remove_hand_pad);
                    return;
                }

                // Example: stored A,B,C and message "A,C" leave [B], which is written back below.
                List<string> haveMacList = MacHandle.GetHaveMacList();
                foreach (var item in arrMac)//mac
                {
                    haveMacList.Remove(item);
                    // The lookup on the form's shared labels and the colour change both run on
                    // the UI thread.
                    winQualaRix.BeginInvoke(new Action(() =>
                    {
                        // Each delegate captures its own item, since a foreach variable is scoped
                        // per iteration, so every queued lookup sees its own MAC.
                        Label lblDevice = labels.Where(g => g.Text == item).FirstOrDefault();
                        if (lblDevice != null)
                        {
                            lblDevice.ForeColor = Color.Red;
                        }
                    }));
                }

                if (haveMacList != null && haveMacList.Count > 0)
                {
                    // Rewrites the paired-pad file with the remaining MACs through the form.
                    winQualaRix.MacWriteFile(haveMacList.ToArray());
                }

                // Once the last pad is removed, the stored list is emptied and the client array is
                // reset from the emptied list.
                if (haveMacList == null || haveMacList.Count == 0)
                {
                    MacHandle.WriteEmpty();
                    byte[] macAddress;
                    MacHandle.GetMacAddress(out macAddress);
                    FormQualaRix.SetClientArray(macAddress);
                }

                if (info.apmac.Equals(winQualaRix.deviceId))
                {
                    // Acked only after the pad file and client array have been updated.
                    model.BasicAck(e.DeliveryTag, false);
                    return;
                }
            }
            // Reached for messages addressed to another station: reject with requeue returns them
            // to the shared queue.
            model.BasicReject(e.DeliveryTag, true);
            LogHelpter.AddLog($"移除手写板,MQ拒绝消息,重新排队，AP标识不一致" + message, "RabbitMQ", MQ_remove_hand_pad);
        }



        /// <summary>
        /// Handles a question set: when apmac matches this station it becomes the current set, is
        /// saved to disk and its first question is shown on the paired pads.
        /// </summary>
        private void Problem_Received(object sender, BasicDeliverEventArgs e)
        {
            var body = e.Body;
            var message = Encoding.UTF8.GetString(body.ToArray());
            var model = (sender as EventingBasicConsumer).Model;
            LogHelpter.AddLog($"题目数据={message}", "RabbitMQ", MQ_problem);

            ProblemView info;
            try
            {
                info = JsonConvert.DeserializeObject<ProblemView>(message);
            }
            catch (Exception)
            {
                model.BasicAck(e.DeliveryTag, false);
                LogHelpter.AddLog($"题目，MQ消息json不对，默认消费掉，MQ已确认ack", "RabbitMQ", $"error==={MQ_problem}");
                return;
            }
            // Together with the next check, any set whose teacla_end_time is before now is acked
            // and dropped, for x and non-x lesson ids alike; only the log text differs. Example:
            // end 1000, now 1200 gives an ack.
            if (!info.tecla_id.Contains("x") && info.teacla_end_time < DatetimeHandle.GetCurrentUnixStamp())
            {
                model.BasicAck(e.DeliveryTag, false);
                LogHelpter.AddLog($"课程已经过了结束时间，默认消费掉题目，MQ已确认ack", "RabbitMQ", MQ_problem);
                return;
            }
            if (info.tecla_id.Contains("x") && info.teacla_end_time < DatetimeHandle.GetCurrentUnixStamp())
            {
                model.BasicAck(e.DeliveryTag, false);
                LogHelpter.AddLog($"题目已经过了结束时间，默认消费掉，MQ已确认ack", "RabbitMQ", MQ_problem);
                return;
            }


            // 没有AP标识或没有题目的消息不属于任何工作站，默认消费掉
            if (string.IsNullOrWhiteSpace(info.apmac) || info.question_ids == null || info.question_ids.Count == 0)
            {
                model.BasicAck(e.DeliveryTag, false);
                LogHelpter.AddLog($"题目数据，没有AP标识或题目，默认消费掉，MQ已确认ack", "RabbitMQ", MQ_problem);
                return;
            }
            if (!string.IsNullOrWhiteSpace(winQualaRix.deviceId) && !string.IsNullOrWhiteSpace(info.apmac) && info.question_ids.Count != 0 && !string.IsNullOrWhiteSpace(info.apmac))
            {
                if (info.apmac.Equals(winQualaRix.deviceId))
                {
                    // The shared question state is replaced only by a set this station takes.
                    problemView = info;
                    problemList?.Clear();
                    problemList = info.question_ids;

                    // The raw message is saved so GetMacList can reload it when the same lesson is
                    // received again.
                    new ProblemJsonFile().SaveLocalFileProblem(message);

                    // question_ids has at least one entry here, checked above, so this is its
                    // first element.
                    var askInfo = info.question_ids.FirstOrDefault();
                    //更新手写板

                    List<string> haveMacList = MacHandle.GetHaveMacList();

                    // Acked with or without paired pads: the set is saved, and a later lesson of
                    // the same id shows it on the pads it binds.
                    if (haveMacList != null && haveMacList.Count != 0)
                    {
                        foreach (var item in haveMacList)
                        {
                            // Cached for eight hours under the pad MAC plus "qkz"; GetMacList
                            // writes the same key, so whichever runs later wins.
                            MemoryCache.Default.Set(item + "qkz", askInfo, DateTime.Now.AddHours(8), null);
                            LED_ShowMsgHandler.ShowMsgJianNew(item, askInfo.question_title);
                        }
                    }
                    model.BasicAck(e.DeliveryTag, false);
                    LogHelpter.AddLog($"题目数据，已确认", "RabbitMQ", MQ_problem);
                    return;

                }
            }
            // Any apmac other than the device id, including while the device id is still empty,
            // requeues the set so the station it names can take it.
            if (info != null && !info.apmac.Equals(winQualaRix.deviceId))
            {
                model.BasicReject(e.DeliveryTag, true);
                LogHelpter.AddLog($"题目数据，AP标识不一致,MQ拒绝消息，重新排队", "RabbitMQ", MQ_problem);
                return;
            }
            if (!string.IsNullOrWhiteSpace(LessonId))
            {
                if (!info.tecla_id.Equals(LessonId))
                {
                    model.BasicReject(e.DeliveryTag, true);
                    LogHelpter.AddLog($"题目数据，课不一致,MQ拒绝消息，重新排队", "RabbitMQ", MQ_problem);
                    return;
                }
            }
            // The message is requeued and redelivered while this station has no device id.
            model.BasicNack(e.DeliveryTag, false, true);
            LogHelpter.AddLog($"题目数据，MQ不确认，重新排队", "RabbitMQ", MQ_problem);
        }

        /// <summary>
        /// Being async void, the handler returns to the consumer at its first await, so further
        /// lessons within the prefetch of four can start before this one finishes.
        /// </summary>
        private async void Lesson_Received(object sender, BasicDeliverEventArgs e)
        {
            var body = e.Body;
            var message = Encoding.UTF8.GetString(body.ToArray());
            LogHelpter.AddLog($"课程id={message}", "RabbitMQ", MQ_lessons);
            var consumer = sender as EventingBasicConsumer;
            var channel = consumer.Model;
            // Without a device id the lesson can't be matched, so it is nacked with requeue and
            // delivered again later.
            if (string.IsNullOrWhiteSpace(winQualaRix.deviceId))
            {
                LogHelpter.AddLog($"上课，没有获取到deviceId，BasicNack，MQ重发", "RabbitMQ", MQ_lessons);
                channel.BasicNack(e.DeliveryTag, false, true);
                return;
            }
            LessonView info;
            try
            {
                info = JsonConvert.DeserializeObject<LessonView>(message);
            }
            catch (Exception)
            {
                channel.BasicAck(e.DeliveryTag, false);
                LogHelpter.AddLog($"课程，MQ消息json不对，默认消费掉，MQ已确认ack", "RabbitMQ", MQ_lessons);
                return;
            }
            // 没有AP标识的课程不属于任何工作站，默认消费掉
            if (string.IsNullOrWhiteSpace(info.apmac))
            {
                channel.BasicAck(e.DeliveryTag, false);
                LogHelpter.AddLog($"课程，没有AP标识，默认消费掉，MQ已确认ack", "RabbitMQ", MQ_lessons);
                return;
            }
            if (!string.IsNullOrWhiteSpace(info.apmac))
            {
                // A lesson for another station is rejected with requeue so that station's consumer
                // can take it.
                if (!winQualaRix.deviceId.Equals(info.apmac))
                {
                    channel.BasicReject(e.DeliveryTag, true);
                    LogHelpter.AddLog($"课程，MQ拒绝消息，AP标识不一致", "RabbitMQ", MQ_lessons);
                    return;
                }
            }
            //下课时间判断
            long overBefore4Hour = DatetimeHandle.GetCurrentUnixStamp() - info.teaclaEndTime;
            // x lessons stay usable for four hours (14400 s) after their end: ended at T and
            // received at T+3600 it is processed, at T+14401 it is acked and dropped.
            if (info.tecla_id.Contains("x") && overBefore4Hour > (60 * 60 * 4))
            {
                channel.BasicAck(e.DeliveryTag, false);
                LogHelpter.AddLog($"x课程已经过了4个小时，默认消费掉，MQ已确认ack,{message}", "RabbitMQ", MQ_lessons);
                return;
            }

            // Other lessons are dropped as soon as their end time has passed.
            if (!info.tecla_id.Contains("x") && info.teaclaEndTime < DatetimeHandle.GetCurrentUnixStamp())
            {
                channel.BasicAck(e.DeliveryTag, false);
                LogHelpter.AddLog($"课程已经过了结束时间，默认消费掉，MQ已确认ack", "RabbitMQ", MQ_lessons);
                return;
            }

            // Waits for any earlier lesson still inside GetMacList, so LessonInfo holds this
            // message's lesson until its pad list is handled.
            await lessonLock.WaitAsync();
            try
            {
                LessonInfo = info;
                winQualaRix.InitDongle();
                await GetMacList();
                // Under the lock LessonInfo is still this message's info, whose apmac was matched
                // above, so this branch acks.
                if (LessonInfo.apmac.Equals(winQualaRix.deviceId))
                {
                    channel.BasicAck(e.DeliveryTag, false);
                    LogHelpter.AddLog($"课程，MQ已确认ack", "RabbitMQ", MQ_lessons);
                }
                else
                {
                    channel.BasicReject(e.DeliveryTag, true);
                    LogHelpter.AddLog($"课程，MQ拒绝消息，AP标识不一致", "RabbitMQ", MQ_lessons);
                }
            }
            finally
            {
                // Released in finally so a failure in InitDongle or GetMacList does not block
                // later lessons.
                lessonLock.Release();
            }
        }

        /// <summary>
        /// Loads the pad list for LessonInfo and syncs local state: it writes the pad MAC file,
        /// compares the lesson with the one saved on disk and saves the new one. It reads the
        /// static LessonInfo, so callers set that first.
        /// </summary>
        public async Task GetMacList()
        {
            // Returns with no change unless LessonInfo is addressed to this station.
            if (string.IsNullOrWhiteSpace(winQualaRix.deviceId))
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(LessonInfo.apmac))
            {
                return;
            }
            if (!LessonInfo.apmac.Equals(winQualaRix.deviceId))
            {
                return;
            }

            // Set before the pad fetch, so LessonId changes even when the list comes back empty
            // and nothing else is updated.
            LessonId = LessonInfo.tecla_id;
            // The lesson token selects the pads bound to this lesson.
            var listStu = await BindClassToAP.GetBluetoothBanMAC2(LessonInfo.token);
            if (listStu == null || listStu.Count == 0)
            {
                LogHelpter.AddLog($"手写板列表为空，请配置手写板", null, "RabbitMQ_Handle.GetMacList");
                return;
            }
            var arrMac = listStu.Select(g => g.stboa_mac).ToArray();
            if (arrMac == null || arrMac.Length == 0)
            {
                return;
            }

            winQualaRix.MacWriteFile(arrMac);

            LessonFileHandle handle = new LessonFileHandle();
            LessonView localLesson = handle.GetLessonByLocalFile();
            // A different saved lesson means a new class: the pad users and the saved lesson and
            // question files are discarded so the old questions are not shown again.
            if (!string.IsNullOrWhiteSpace(localLesson.tecla_id) && !string.IsNullOrWhiteSpace(LessonInfo.tecla_id) && !LessonInfo.tecla_id.Equals(localLesson.tecla_id))//不一致换课程
            {
                userInfoViews?.Clear();
                handle.DelLocalFileLesson();
                new ProblemJsonFile().DelLocalFileProblem();
            }
            //同一节课
            else if (!string.IsNullOrWhiteSpace(localLesson.tecla_id) && !string.IsNullOrWhiteSpace(LessonInfo.tecla_id) && LessonInfo.tecla_id == localLesson.tecla_id)
            {
                // Same lesson again: the saved question set is reloaded, its first question is
                // cached for every fetched pad, and each pad is sent a fixed text rather than the
                // question title.
                problemView = new ProblemJsonFile().GetLocalFileProblem();
                problemList = problemView?.question_ids;
                //有本地文件题目，更新手写板题目
                if (problemView != null && problemList != null && problemList.Count > 0 && listStu != null)
                {
                    var askInfo = problemList.FirstOrDefault();

                    foreach (var item in listStu)
                    {
                        MemoryCache.Default.Set(item.stboa_mac + "qkz", askInfo, DateTime.Now.AddHours(8), null);
                        LED_ShowMsgHandler.ShowMsgJianNew(item.stboa_mac, "更新");
                    }
                }
            }
            // Saved last, so the next lesson compares against this one; with no saved lesson
            // neither branch above runs.
            var str = JsonConvert.SerializeObject(LessonInfo);
            new LessonFileHandle().SaveLocalFileLesson(str);
            // Replaces the shared user list with the fetched pads.
            userInfoViews = listStu;
        }






        /// <summary>
        /// 获取正在上课的数据
        /// </summary>
        private async Task GetInClassAsync()
        {
            // Polls every 50 ms, blocking the thread, until the form has a device id.
            while (true)
            {
                if (!string.IsNullOrWhiteSpace(winQualaRix.deviceId))
                {
                    break;
                }
                else
                {
                    System.Threading.Thread.Sleep(50);
                }
            }
            var httpClientHandler = new HttpClientHandler();

            // The station is identified by its device id in the apmac query; the response body is
            // only logged, not stored.
            var url = MyConfigReaderOnline.GetConfigValue("url_get_current_class") + "?apmac=" + winQualaRix.deviceId;
            using HttpClient client = new HttpClient(httpClientHandler);
            using var content = await client.GetAsync(url);
            var post = await content.Content.ReadAsStringAsync();
            LogHelpter.AddLog($"正在上课数据" + post, "RabbitMQ", MQ_lessons);
            System.Threading.Thread.Sleep(100);
        }

        /// <summary>
        /// 收到关闭应用消息
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Shutdown_Received(object sender, BasicDeliverEventArgs e)
        {
            LogHelpter.AddLog("收到 MQ_shutdown，立即关闭客户端...", null, "rabbitMQ");

            try
            {
                var body = e.Body.ToArray();
                string message = Encoding.UTF8.GetString(body);
                LogHelpter.AddLog("触发（3秒内）Shutdown_Received:" + message, null, "rabbitMQ");
                if (message == "shutdown")  // 检查消息是否包含关闭客户端的指令
                {
                    // 确保只有在表单未关闭且在UI线程中执行关闭操作
                    if (winQualaRix.InvokeRequired)
                    {
                        // Invoke blocks the consumer thread until the close has run on the UI
                        // thread.
                        winQualaRix.Invoke((MethodInvoker)(() =>
                        {
                            // A form without a handle, or one already hidden, is left alone.
                            if (winQualaRix.IsHandleCreated && winQualaRix.Visible)
                            {
                                try
                                {
                                    winQualaRix.Close(); // 关闭主窗体
                                }
                                catch (Exception ex)
                                {
                                    LogHelpter.AddLog("Shutdown_Received内层错误：" + ex.Message, null, "rabbitMQ");
                                }
                            }
                        }));
                    }
                    else
                    {
                        if (winQualaRix.IsHandleCreated && winQualaRix.Visible)
                        {
                            try
                            {
                                winQualaRix.Close(); // 关闭主窗体
                            }
                            catch (Exception ex)
                            {
                                LogHelpter.AddLog("Shutdown_Received内层错误：" + ex.Message, null, "rabbitMQ");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelpter.AddLog("Shutdown_Received外层错误：" + ex.Message, null, "rabbitMQ");
            }
        }

    }
}
