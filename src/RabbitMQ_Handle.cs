/*
 * Connects the station to RabbitMQ and handles four queues: lessons, question sets, pad removal
 * and a shutdown command. The constructor first waits for the form's deviceId and requests the
 * current class. It then decrypts the server settings and opens one connection and one channel per
 * queue. Handlers match each message's apmac against deviceId: messages for other stations are
 * requeued, and malformed or expired ones are acked and dropped. Accepted lessons and question
 * sets update the static shared state, local files, the pad MAC list and the pads' LED text, and
 * the form's CloseConnectMq event cancels the consumers and then closes the channels and
 * connections.
 */
using RabbitMQ.Client.Events;
using RabbitMQ.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using Whl.Tool;
using System.Windows.Forms;
using System.Drawing;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Reflection;
using System.Runtime.Caching;
using System.Net.Http.Headers;

namespace QualaRix
{
    /// <summary>
    /// RabbitMq订阅处理程序
    /// </summary>
    public class RabbitMQ_Handle
    {


        /// <summary>
        /// Set only by SetLessonId, from a lesson addressed to this station; Problem_Received
        /// compares incoming question sets with it.
        /// </summary>
        public static string LessonId;
        /// <summary>
        /// Written under lessonLock before SetLessonId and GetMacList run, because both read it and
        /// expect it to be set.
        /// </summary>
        public static LessonView LessonInfo;

        /// <summary>
        /// Supplies deviceId, the pad labels, the MAC file writer and the close event.
        /// </summary>
        public FormQualaRix winQualaRix; 


        /// <summary>
        /// The question set taken last, either from a message or from the saved problem file in
        /// GetMacList; it can be null after a reload.
        /// </summary>
        public static  ProblemView problemView;

        #region RabbitMq
        /// <summary>
        /// Queue names come from configuration; the shutdown queue name is fixed.
        /// </summary>
        private static readonly string MQ_lessons = MyConfigReaderOnline.GetConfigValue("MQ_lessons");
        private static readonly string MQ_problem = MyConfigReaderOnline.GetConfigValue("MQ_problem");
        private static readonly string MQ_remove_hand_pad = MyConfigReaderOnline.GetConfigValue("MQ_remove_hand_pad");
        private static readonly string MQ_shutdown = "mq_shutdown";

        /// <summary>
        /// Questions of the current set. The incoming list replaces it, and the previous list
        /// object is cleared first.
        /// </summary>
        internal static List<AskInfo> problemList = new List<AskInfo> { };
        /// <summary>
        /// Pad list that GetMacList returned for the current lesson.
        /// </summary>
        internal static List<UserInfoView> userInfoViews = new List<UserInfoView> { };
        /// <summary>
        /// The numbers line up across connections, channels and consumers: 1 lessons, 2 questions,
        /// 3 pad removal, 4 shutdown.
        /// </summary>
        private IConnection conn1;
        private IConnection conn2;
        private IConnection conn3;
        private IConnection conn4;

        private IModel channel;
        private IModel channel2;
        private IModel channel3;
        private IModel channel4;

        private EventingBasicConsumer consumer;
        private EventingBasicConsumer consumer2;
        private EventingBasicConsumer consumer3;
        private EventingBasicConsumer consumer4;

        /// <summary>
        /// Prefetch for the three durable queues: the broker sends up to four unacked messages per
        /// channel.
        /// </summary>
        private const ushort mQ_qps = 4;

        // 课程消息一条一条处理：处理中要等手写板列表，这时下一条不能改掉 LessonInfo
        private static readonly System.Threading.SemaphoreSlim lessonLock = new System.Threading.SemaphoreSlim(1, 1);
        #endregion
        
        /// <summary>
        /// The constructor does not return until a deviceId exists and the current-class request
        /// has finished. An exception from that request reaches the caller wrapped in an
        /// AggregateException by Wait.
        /// </summary>
        public RabbitMQ_Handle(FormQualaRix _formQualaRix)
        {
            LogHelpter.AddLog("release进入RabbitMQ20250310_1", null, "rabbitMQ");

            winQualaRix = _formQualaRix;
            #region rabbitmq
            Task.Run(async () =>
            {
                await GetInClassAsync();
            }).Wait();

            // The config value is decrypted with AES from hex into JSON that holds the host, port,
            // user and password.
            var mQ_Info = JsonConvert.DeserializeObject<MQ_ServerInfo>(AesHelpter.AESDecryptByHex(MyConfigReaderOnline.GetConfigValue("MQ_server_connect")));
            ConnectionFactory factory = new ConnectionFactory()
            {
                HostName = mQ_Info.MQ_server,
                Port = Convert.ToInt32(mQ_Info.MQ_port),
                UserName = mQ_Info.MQ_user,
                Password = mQ_Info.MQ_Password
            };


            // Each durable queue gets its own connection, channel and consumer, filled in through
            // the out parameters.
            conn1 = CreateConnectionAndConsumer(factory, MQ_lessons, Lesson_Received, out channel, out consumer);
            conn2 = CreateConnectionAndConsumer(factory, MQ_problem, Problem_Received, out channel2, out consumer2);
            conn3 = CreateConnectionAndConsumer(factory, MQ_remove_hand_pad, RemovePad_Received, out channel3, out consumer3);

            conn4 = factory.CreateConnection();
            channel4 = conn4.CreateModel();

            // The shutdown queue is non-durable, drops messages after 3000 ms and allows
            // priorities up to 10. If the queue already exists with other arguments, the broker
            // refuses this declare.
            var arguments = new Dictionary<string, object>
            {
                { "x-message-ttl", 3 * 1000 },
                { "x-max-priority", 10 }
            };
            LogHelpter.AddLog("MQ_队列名称（3秒有效）:" + MQ_shutdown, null, "rabbitMQ");
            channel4.QueueDeclare(MQ_shutdown, durable: false, exclusive: false, autoDelete: false, arguments: arguments);
            channel4.BasicQos(prefetchSize: 0, prefetchCount: 1, global: false);
            consumer4 = new EventingBasicConsumer(channel4);
            consumer4.Received += Shutdown_Received;
            // autoAck is true here, so Shutdown_Received never acks, and a command is gone once it
            // is delivered.
            channel4.BasicConsume(MQ_shutdown, autoAck: true, consumer4);


            // 绑定窗体关闭事件
            _formQualaRix.CloseConnectMq += (sender, e) =>
            {
                CancelConsumer(channel, ref consumer, Lesson_Received);        // 取消订阅
                CancelConsumer(channel2, ref consumer2, Problem_Received);        // 取消订阅
                CancelConsumer(channel3, ref consumer3, RemovePad_Received);  // 取消订阅
                CancelConsumer(channel4, ref consumer4, Shutdown_Received);  // 取消订阅
            };
            // Event handlers run in subscription order, so the consumers are cancelled before
            // CloseAllConnections closes the channels and connections.
            _formQualaRix.CloseConnectMq += CloseAllConnections;
            #endregion
        }

        /// <summary>
        /// Opens a connection for one queue and subscribes handler to it; the channel and consumer
        /// come back through the out parameters.
        /// </summary>
        private IConnection CreateConnectionAndConsumer(
     ConnectionFactory factory,
     string queueName,
     EventHandler<BasicDeliverEventArgs> handler,
     out IModel channel,
     out EventingBasicConsumer consumer)
        {
            var connection = factory.CreateConnection();
            channel = SetupConsumer(connection, queueName, handler, out consumer);
            return connection;
        }

        /// <summary>
        /// Declares the queue durable, sets the prefetch and consumes with manual ack. Each handler
        /// must therefore ack, reject or nack every delivery; otherwise the delivery stays unacked
        /// and counts against the prefetch of 4.
        /// </summary>
        private IModel SetupConsumer(
            IConnection connection,
            string queueName,
            EventHandler<BasicDeliverEventArgs> handler,
            out EventingBasicConsumer consumer)
        {
            var channel = connection.CreateModel();
            channel.QueueDeclare(queueName, durable: true, exclusive: false, autoDelete: false, arguments: null);

            channel.BasicQos(0, mQ_qps, false);
            consumer = new EventingBasicConsumer(channel);
            consumer.Received += handler;
            channel.BasicConsume(queueName, false, consumer);
            return channel;
        }

        // 所有资源释放
        private void CloseAllConnections(object sender, EventArgs e)
        {
            // Each channel's connection is closed only when that channel is not null.
            CloseConsumer(channel, conn1, MQ_lessons);
            CloseConsumer(channel2, conn2, MQ_problem);
            CloseConsumer(channel3, conn3, MQ_remove_hand_pad);
            CloseConsumer(channel4, conn4, MQ_shutdown);
        }

        // 取消订阅
        private void CancelConsumer(IModel channel, ref EventingBasicConsumer consumer, EventHandler<BasicDeliverEventArgs> handler)
        {
            // ConsumerTags[0] is the tag that BasicConsume gave this consumer. Passing consumer by
            // ref lets the field become null; if BasicCancel throws, the field and the handler
            // stay as they were and the error is logged.
            if (channel != null && consumer != null)
            {
                try
                {
                    
                    channel.BasicCancel(consumer.ConsumerTags[0]); // 取消消息订阅

                    consumer.Received -= handler;

                    consumer = null;
                }
                catch (Exception ex)
                {

                    LogHelpter.AddLog($"取消订阅 {consumer.GetType().Name} 异常：" + ex.Message, null, "rabbitMQ");
                }
            }
        }

        /// <summary>
        /// The channel and the connection close in separate try blocks, so a failed channel close
        /// still lets the connection close.
        /// </summary>
        private void CloseConsumer(IModel channel, IConnection conn, string queueName)
        {
            if (channel != null)
            {
                try
                {
                    channel.Close();
                    channel.Dispose();
                }
                catch (Exception ex)
                {
                    LogHelpter.AddLog($"关闭 {queueName} 消费者通道异常：" + ex.Message, null, "rabbitMQ");
                }

                try
                {
                    conn?.Close();
                    conn?.Dispose();
                }
                catch (Exception ex)
                {
                    LogHelpter.AddLog($"关闭 {queueName} 消费者连接异常：" + ex.Message, null, "rabbitMQ");
                }
            }
        }

        #region 手写板绑定信息处理
        /// <summary>
        /// Handles pad removal. Malformed JSON or a missing stboa_macs or apmac is acked and
        /// dropped. For this station, each comma-separated MAC leaves the saved list and its label
        /// turns red; the list is then written back, or emptied with the client array reset, and
        /// the message is acked. Messages for another apmac are rejected with requeue.
        /// </summary>
        private void RemovePad_Received(object sender, BasicDeliverEventArgs e)
        {
            var body = e.Body;
            var message = Encoding.UTF8.GetString(body.ToArray());

            var channel = (sender as EventingBasicConsumer).Model;
            LogHelpter.AddLog("移除手写板=" + message, "RabbitMQ", null);

            RemovePad removePad;
            try
            {
                removePad = JsonConvert.DeserializeObject<RemovePad>(message);
            }
            catch (Exception)
            {
                channel.BasicAck(e.DeliveryTag, false);

                LogHelpter.AddLog("移除手写板队列，MQ消息json不对，默认消费掉，MQ已确认ack", "RabbitMQ",MQ_remove_hand_pad);
                return;
            }

            if (string.IsNullOrWhiteSpace(removePad.stboa_macs))
            {
                channel.BasicAck(e.DeliveryTag, false);
                return;
            }


            if (string.IsNullOrWhiteSpace(removePad.apmac) || string.IsNullOrWhiteSpace(removePad.stboa_macs))
            {

                channel.BasicAck(e.DeliveryTag, false);
                return;
            }

            if (string.IsNullOrWhiteSpace(removePad.apmac))
            {


                channel.BasicAck(e.DeliveryTag, false);
                return;
            }
            if (removePad.apmac.Equals(winQualaRix.deviceId))
            {

                // Split always returns at least one element, so this block runs and ends with the
                // ack below.
                var macs = removePad.stboa_macs.Split(',');
                if (macs != null && macs.Length > 0)
                {
                    var macList = MacHandle.GetHaveMacList();
                    foreach (var item in macs)
                    {
                        // Each iteration captures its own item, so every queued UI callback looks
                        // for its own MAC.
                        macList.Remove(item);
                        // Labels are looked up and coloured on the UI thread, because this
                        // handler runs on the client's consumer thread.
                        winQualaRix.BeginInvoke(new Action(() =>
                        {
                            var label = FormQualaRix.labels.Where(g => g.Text == item).FirstOrDefault();
                            if (label != null)
                            {
                                label.ForeColor = Color.Red;
                            }
                        }));
                    }

                    if (macList != null && macList.Count > 0)
                    {
                        winQualaRix.MacWriteFile(macList.ToArray());
                    }
                    else if (macList == null || macList.Count == 0)
                    {
                        // With no MAC left, the file is emptied and the client array is reset to
                        // the address that MacHandle.GetMacAddress returns.
                        MacHandle.WriteEmpty();
                        byte[] macAddress = null;
                        MacHandle.GetMacAddress(out macAddress);
                        FormQualaRix.SetClientArray(macAddress);
                    }

                    if (removePad.apmac.Equals(winQualaRix.deviceId))
                    {

                        channel.BasicAck(e.DeliveryTag, false);
                        return;
                    }
                }
            }

            channel.BasicReject(e.DeliveryTag, true);

            LogHelpter.AddLog("移除手写板,MQ拒绝消息,重新排队，AP标识不一致" + message, "RabbitMQ", MQ_remove_hand_pad);
        }

        #endregion

        #region 问卷处理
        /// <summary>
        /// Handles a question set. Malformed JSON, an expired class, a missing apmac or an empty
        /// question list is acked and dropped. A set for this station is stored, saved and shown on
        /// every bound pad, then acked; a set for another station is rejected with requeue.
        /// </summary>
        private void Problem_Received(object sender, BasicDeliverEventArgs e)
        {
            var body = e.Body;
            var message = Encoding.UTF8.GetString(body.ToArray());
            var channel = (sender as EventingBasicConsumer).Model;

            LogHelpter.AddLog("题目数据=" + message, "RabbitMQ", MQ_problem);

            ProblemView problemView;
            try
            {
                problemView = JsonConvert.DeserializeObject<ProblemView>(message);
            }
            catch (Exception)
            {
                channel.BasicAck(e.DeliveryTag, false);
                LogHelpter.AddLog("题目，MQ消息json不对，默认消费掉，MQ已确认ack", "RabbitMQ", "error===" + MQ_problem);
                return;
            }
            // 如果课已经结束,默认消费掉
            if (!problemView.tecla_id.Contains("x") && problemView.teacla_end_time < DatetimeHandle.GetCurrentUnixStamp())
            {
                // Whichever way the "x" test in tecla_id goes, the set is dropped once
                // teacla_end_time is before now; only the log text differs.
                channel.BasicAck(e.DeliveryTag, false);

                LogHelpter.AddLog("课程已经过了结束时间，默认消费掉题目，MQ已确认ack", "RabbitMQ", MQ_problem);
                return;
            }

            // 如果课已经结束,默认消费掉
            if (problemView.tecla_id.Contains("x") && problemView.teacla_end_time < DatetimeHandle.GetCurrentUnixStamp())
            {
                channel.BasicAck(e.DeliveryTag, false);

                LogHelpter.AddLog("题目已经过了结束时间，默认消费掉，MQ已确认ack", "RabbitMQ", MQ_problem);
                return;
            }




            // 没有AP标识或没有题目的消息不属于任何工作站，默认消费掉
            if (string.IsNullOrWhiteSpace(problemView.apmac) || problemView.question_ids == null || problemView.question_ids.Count == 0)
            {
                channel.BasicAck(e.DeliveryTag, false);
                LogHelpter.AddLog("题目数据，没有AP标识或题目，默认消费掉，MQ已确认ack", "RabbitMQ", MQ_problem);
                return;
            }

            // Only a set whose apmac equals this station's non-empty deviceId is taken.
            if (!string.IsNullOrWhiteSpace(winQualaRix.deviceId) && !string.IsNullOrWhiteSpace(problemView.apmac) && problemView.question_ids.Count > 0 && !string.IsNullOrWhiteSpace(problemView.apmac) && problemView.apmac.Equals(winQualaRix.deviceId))
            {
                // The current questions are replaced only by a set this station takes, so an
                // expired or foreign message leaves them as they are.
                RabbitMQ_Handle.problemView = problemView;
                problemList?.Clear();
                problemList = problemView.question_ids;

                ProblemJsonFile fileHandle = new ProblemJsonFile();
                // The raw message is saved, so GetMacList can reload this set for a later lesson
                // with the same id.
                fileHandle.SaveLocalFileProblem(message);

        
                var askInfo = problemView.question_ids.FirstOrDefault();

                var values = MacHandle.GetHaveMacList();
                if (values != null && values.Count > 0)
                {
                    foreach (var item in values)
                    {
                        // The first question is cached for 8 hours under the MAC plus "qkz", where
                        // ShowMsgJianNew reads its header, and its title is also sent as the body.
                        MemoryCache.Default.Set(item + "qkz", askInfo, DateTime.Now.AddHours(8));
                        LED_ShowMsgHandler.ShowMsgJianNew(item, askInfo.question_title);
                    }
                }

                // Acked with or without bound pads: the set is kept and saved, and a later lesson
                // of the same id shows it on the pads it binds.
                channel.BasicAck(e.DeliveryTag, false);
                LogHelpter.AddLog("题目数据，已确认", "RabbitMQ", MQ_problem);
                return;
            }

            // Reached with a non-empty apmac and questions when deviceId is blank or different. In
            // either case apmac does not equal it, so the set is requeued.
            if (problemView != null && !problemView.apmac.Equals(winQualaRix.deviceId))
            {
                channel.BasicReject(e.DeliveryTag, true);
                LogHelpter.AddLog("题目数据，AP标识不一致,MQ拒绝消息，重新排队", "RabbitMQ", MQ_problem);
                return;
            }

            if (!string.IsNullOrWhiteSpace(LessonId) && (!problemView.tecla_id.Equals(LessonId)))
            {
                channel.BasicReject(e.DeliveryTag, true);
                LogHelpter.AddLog("题目数据，课不一致,MQ拒绝消息，重新排队", "RabbitMQ", MQ_problem);
                return;

            }

            // Nack with requeue: a station whose deviceId is not known yet gets this message
            // again.
            channel.BasicNack(e.DeliveryTag, false, true);
            LogHelpter.AddLog("题目数据，MQ不确认，重新排队", "RabbitMQ", MQ_problem);
        }

        #endregion

        #region 上课的处理逻辑
        // 订阅服务器作为订阅服务器并处理课程消息
        private async void Lesson_Received(object sender, BasicDeliverEventArgs e)
        {


            // The handler is async void, so it returns to the consumer at its first await, and the
            // client can deliver the next lesson while GetMacList is still waiting.
            var body = e.Body;
            var message = Encoding.UTF8.GetString(body.ToArray());
            LogHelpter.AddLog("课程id=" + message, "RabbitMQ", MQ_lessons);
            var consumer = sender as EventingBasicConsumer;
            var channel = consumer.Model;

            // Without a deviceId no lesson can be matched, so the message is nacked with requeue.
            if (string.IsNullOrWhiteSpace(winQualaRix.deviceId))
            {
                LogHelpter.AddLog("上课，没有获取到deviceId，BasicNack，MQ重发", "RabbitMQ", MQ_lessons);
                channel.BasicNack(e.DeliveryTag, false, true); // 拒绝消息并重新排队
                return;
            }

            LessonView lessonView;
            try
            {
                lessonView = JsonConvert.DeserializeObject<LessonView>(message); 
            }
            catch (Exception)
            {
                channel.BasicAck(e.DeliveryTag, false);
                LogHelpter.AddLog("课程，MQ消息json不对，默认消费掉，MQ已确认ack", "RabbitMQ", MQ_lessons);
                return;
            }

            // 没有AP标识的课程不属于任何工作站，默认消费掉
            if (string.IsNullOrWhiteSpace(lessonView.apmac))
            {
                channel.BasicAck(e.DeliveryTag, false);
                LogHelpter.AddLog("课程，没有AP标识，默认消费掉，MQ已确认ack", "RabbitMQ", MQ_lessons);
                return;
            }

            // Lessons for other stations are requeued for their own consumers.
            if (!string.IsNullOrWhiteSpace(lessonView.apmac) && !winQualaRix.deviceId.Equals(lessonView.apmac))
            {
                channel.BasicReject(e.DeliveryTag, true);
                LogHelpter.AddLog("课程，MQ拒绝消息，AP标识不一致", "RabbitMQ", MQ_lessons);
                return;
            }

            // Seconds since the lesson ended; the value is negative while the lesson is still
            // running.
            var currLessTime =DatetimeHandle.GetCurrentUnixStamp()-lessonView.teaclaEndTime;


            // A lesson whose tecla_id contains "x" is kept until 4 hours (14400 s) past its end.
            // For example, with end 1000 and now 15401 the difference is 14401, so the lesson is
            // dropped. Other lessons are dropped as soon as their end time has passed.
            if (lessonView.tecla_id.Contains("x") && currLessTime > 4*60*60)
            {
                channel.BasicAck(e.DeliveryTag, false);

                LogHelpter.AddLog("x课程已经过了4个小时，默认消费掉，MQ已确认ack,"+message, "RabbitMQ", MQ_lessons);
                return;
            }


            // 如果课已经结束,默认消费掉
            if (!lessonView.tecla_id.Contains("x") && lessonView.teaclaEndTime < DatetimeHandle.GetCurrentUnixStamp())
            {
                channel.BasicAck(e.DeliveryTag, false);

                LogHelpter.AddLog("课程已经过了结束时间，默认消费掉，MQ已确认ack", "RabbitMQ", MQ_lessons);
                return;
            }


            // The semaphore is held across the await in GetMacList and is released in finally,
            // even when that call throws.
            await lessonLock.WaitAsync();
            try
            {
                // LessonInfo must be set first, because SetLessonId and GetMacList read it.
                LessonInfo = lessonView;
                SetLessonId();
                winQualaRix.InitDongle();
                await GetMacList();
                if (LessonInfo.apmac.Equals(winQualaRix.deviceId))
                {
                    channel.BasicAck(e.DeliveryTag, false);
                    LogHelpter.AddLog("课程，MQ已确认ack", "RabbitMQ", MQ_lessons);
                }
                else
                {
                    channel.BasicReject(e.DeliveryTag, true);
                    LogHelpter.AddLog("课程，MQ拒绝消息，AP标识不一致", "RabbitMQ", MQ_lessons);

                }
            }
            finally
            {
                lessonLock.Release();
            }


        }
        /// <summary>
        /// Copies tecla_id to LessonId only when the lesson's apmac is this station's deviceId.
        /// </summary>
        public void SetLessonId()
        {
            if (string.IsNullOrWhiteSpace(LessonInfo.apmac))
            {
                return;
            }
            if (!LessonInfo.apmac.Equals(winQualaRix.deviceId))
            {
                return;
            }
            LessonId = LessonInfo.tecla_id;
        }


        /// <summary>
        /// Fetches the pads bound to the current lesson with its token and writes their MACs to
        /// file; an empty result leaves the saved lesson, files and lists unchanged. It then
        /// compares with the saved lesson. A different id clears the pad list and deletes the saved
        /// lesson and question files, while the same id reloads the saved question set and shows it
        /// on every pad. Finally the lesson is saved and the pad list is replaced.
        /// </summary>
        public async Task GetMacList()
        {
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
            var listStu = await BindClassToAP.GetBluetoothBanMAC2(LessonInfo.token);

            if (listStu == null || listStu.Count == 0)
            {

                LogHelpter.AddLog("手写板列表为空，请配置手写板", null, "RabbitMQ_Handle.GetMacList");
                return;
            }



            //准备通讯MAC列表;
            string[] macArray = listStu.Select(g => g.stboa_mac).ToArray();



            if (macArray == null || macArray.Length == 0)
            {
                return;
            }
            winQualaRix.MacWriteFile(macArray);

            LessonFileHandle lessonFileHandle = new LessonFileHandle();
            LessonView localLessonView = lessonFileHandle.GetLessonByLocalFile();


            if (!string.IsNullOrWhiteSpace(localLessonView.tecla_id) && !string.IsNullOrWhiteSpace(LessonInfo.tecla_id) && !LessonInfo.tecla_id.Equals(localLessonView.tecla_id))
            {
                userInfoViews?.Clear();
                lessonFileHandle.DelLocalFileLesson();
                ProblemJsonFile problemJsonFile = new ProblemJsonFile();
                problemJsonFile.DelLocalFileProblem();
            }
            else if (!string.IsNullOrWhiteSpace(localLessonView.tecla_id) && !string.IsNullOrWhiteSpace(LessonInfo.tecla_id) && LessonInfo.tecla_id == localLessonView.tecla_id)
            {
                ProblemJsonFile problemJsonFile = new ProblemJsonFile();
                // problemView can be null here; problemList then becomes null too, and nothing is
                // shown.
                RabbitMQ_Handle.problemView = problemJsonFile.GetLocalFileProblem();
                RabbitMQ_Handle.problemList = RabbitMQ_Handle.problemView?.question_ids;
                if (problemView != null)
                {
                    if (RabbitMQ_Handle.problemList != null && problemList.Count > 0 && listStu != null)
                    {
                        var askInfo = RabbitMQ_Handle.problemList.FirstOrDefault();
                        foreach (var item in listStu)
                        {
                            var key = item.stboa_mac + "qkz";
                            MemoryCache.Default.Set(key, askInfo, DateTime.Now.AddHours(8));
                            // The cache entry set just before supplies the header, so each pad
                            // shows the first question's title above "更新".
                            LED_ShowMsgHandler.ShowMsgJianNew(item.stboa_mac, "更新");

                        }
                    }

                }
            }

            string lessonStrJson = JsonConvert.SerializeObject(LessonInfo);
            lessonFileHandle.SaveLocalFileLesson(lessonStrJson);
            RabbitMQ_Handle.userInfoViews = listStu;

        }


        /// <summary>
        /// Blocks the thread, polling every 50 ms, until deviceId is set. It then requests the
        /// current class for this apmac, and the response is only logged.
        /// </summary>
        private async Task GetInClassAsync()
        {

            while (true)
            {
                if (!string.IsNullOrWhiteSpace(winQualaRix.deviceId))
                {
                    break;
                }
                System.Threading.Thread.Sleep(50);
            }
            var handlerLessonClass = new HttpClientHandler();
            // The callback accepts a certificate only when SslPolicyErrors is None.
            handlerLessonClass.ServerCertificateCustomValidationCallback = (request, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;

            var urlLessonClass = MyConfigReaderOnline.GetConfigValue("url_get_current_class") + $"?apmac={winQualaRix.deviceId}";
            using var httpClientLessonClass = new HttpClient(handlerLessonClass);
            using var responseLessonClass = await httpClientLessonClass.GetAsync(urlLessonClass);
            var contentLessonClass = await responseLessonClass.Content.ReadAsStringAsync();

            LogHelpter.AddLog("正在上课数据" + contentLessonClass, "RabbitMQ", MQ_lessons);
            System.Threading.Thread.Sleep(100);
        }


        /// <summary>
        /// Only the exact body "shutdown" closes the form; any other body is only logged.
        /// </summary>
        private void Shutdown_Received(object sender, BasicDeliverEventArgs e)
        {
            try
            {
                string message = Encoding.UTF8.GetString(e.Body.ToArray());
                LogHelpter.AddLog("收到 MQ_shutdown 指令: " + message, null, "rabbitMQ");

                if (message == "shutdown")
                {
                    // BeginInvoke runs the close on the UI thread, which also raises
                    // CloseConnectMq; this consumer must not wait for it, or closing its own
                    // connection would wait for this handler.
                    winQualaRix.BeginInvoke(new MethodInvoker(() =>
                    {
                        try
                        {
                            winQualaRix.Close();
                        }
                        catch (Exception ex)
                        {
                            LogHelpter.AddLog("Shutdown_Received 关闭窗体异常：" + ex.Message, null, "rabbitMQ");
                        }
                    }));
                }
            }
            catch (Exception ex)
            {
                LogHelpter.AddLog("Shutdown_Received 处理异常：" + ex.Message, null, "rabbitMQ");
            }
        }

        #endregion
    }
}
