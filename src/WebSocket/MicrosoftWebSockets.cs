/*
 * Runs a WebSocket chat room. Each connection gets its own handler instance holding that caller's
 * session values and login record, while the connection set, the online user list and the ping
 * timer are static and shared by all. OnMessage routes each incoming JSON message on its type
 * field, and most replies are broadcast to every open connection. A client must send login before
 * Msgsay or CheckAuth, because those read the session values that Login stores. OnClose takes the
 * user off the list and removes the connection from the set.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using Model.Chatroom;
using Microsoft.Web.WebSockets;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using NLog;

namespace Web.WebSocket
{
    public class MicrosoftWebSockets : WebSocketHandler
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Per-connection session, filled by Login and read by Msgsay, CheckAuth and Logout.
        /// </summary>
        MySession my = new MySession();
        /// <summary>
        /// The exact LoginInfo object this connection inserted into ClientList; Logout matches on
        /// it by reference.
        /// </summary>
        LoginInfo info;
        private static WebSocketCollection clients = new WebSocketCollection();

        /// <summary>
        /// Online users keyed by chatid and shared across threads, so every read or write locks the
        /// list itself; CheckandInsert_ClientList keeps at most one entry per chatid.
        /// </summary>
        private static List<KeyValuePair<string, LoginInfo>> ClientList = new
            List<KeyValuePair<string, LoginInfo>>();
        /// <summary>
        /// Interval of 10000 ms.
        /// </summary>
        private static Timer pingTimer = new Timer(10000);

        /// <summary>
        /// Runs once, before the type is first used, so pinging starts with the first connection
        /// handler; the timer is never stopped here.
        /// </summary>
        static MicrosoftWebSockets()
        {
            pingTimer.Elapsed += Ping_Client;
            pingTimer.Start();
        }

        public override void OnOpen()
        {
            // A connection joins the broadcast set as soon as it opens, before any login, so
            // anonymous connections also receive pings and broadcasts.
            clients.Add(this);
        }
        /// <summary>
        /// 服务器发送ping
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void Ping_Client(object sender, ElapsedEventArgs e)
        {
            // Elapsed fires on a thread-pool thread, and every open connection receives
            // {"type":"ping"}, whether logged in or not.
            JObject jo = new JObject();
            jo.Add("type", "ping");
            clients.Broadcast(JsonConvert.SerializeObject(jo));
        }
        /// <summary>
        /// 向客户端广播信息
        /// </summary>
        public override void OnMessage(string message)
        {
            string jsonstr = string.Empty;
            try
            {
                //获取type
                ChatType fob = JsonConvert.DeserializeObject<ChatType>(message);
                // A type the switch does not list leaves jo empty, so "{}" is broadcast.
                JObject jo = new JObject();
                //判断：不同的类型，分开处理
                switch (fob.type)
                {
                    //客户端登入
                    case "login":
                        jo = Login(jo, message);
                        break;

                    //客户端信息
                    case "Msgsay":
                        jo = Msgsay(jo, message);
                        break;
                    //PONG
                    case "pong":
                        // The answer goes only to this connection, and the early return skips the
                        // broadcast below.
                        jo.Add("type", "ping");
                        Send(JsonConvert.SerializeObject(jo));
                        return;
                    //客户端刷新
                    case "refresh":
                        jo.Add("type", "refresh");
                        break;
                    // 客户端退出
                    case "logout":
                        // The session values are not cleared, so a later Msgsay from this
                        // connection still carries the old name and id.
                        Logout();
                        jo.Add("type", "logout");
                        break;
                    //检查管理员审核------------------------------------------
                    case "CheckAuth":
                        jo = CheckAuth(jo, message);
                        break;
                    //有人重复登录
                    case "login_error":
                        // Sent to every connection, not only to the one that reported the
                        // duplicate login.
                        jo.Add("stat", "OtherLogin");
                        break;
                }
                jsonstr = JsonConvert.SerializeObject(jo);
            }
            catch (Exception ex)
            {
                // A malformed message or an exception from a handler is logged, and nothing is
                // sent.
                logger.Error(ex);
                return;
            }
            clients.Broadcast(jsonstr);
        }

        /// <summary>
        /// ①好友列表处理
        /// ②自己掉线处理
        /// </summary>
        public override void OnClose()
        {
            //①好友列表处理
            Logout();
            //②自己掉线处理
            clients.Remove(this);
        }

        #region 业务处理
        /// <summary>
        /// 检查管理员审核
        /// </summary>
        /// <param name="jo"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        private JObject CheckAuth(JObject jo, string message)
        {
            // Require is "true" only when Action exactly and case-sensitively equals one entry
            // that SetRules split from the comma list; spaces are not trimmed, so rules "a, b"
            // match "a" but not "b".
            CheckAuth ob = JsonConvert.DeserializeObject<CheckAuth>(message);
            logger.Debug(my.Rules);
            logger.Debug(ob.Action);
            if (Array.Exists(my.Rules, n => n.Equals(ob.Action)))
            {
                jo.Add("Require", "true");
            }
            else
            {
                jo.Add("Require", "false");
            }
            jo.Add("stat", "AuthRequired");
            jo.Add("Method", ob.Method);
            jo.Add("Msg", ob.Msg);
            return jo;
        }
        /// <summary>
        /// 信息处理
        /// </summary>
        /// <param name="jo"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        private JObject Msgsay(JObject jo, string message)
        {
            // The sender's name and id come from the session set at login, not from this message.
            ChatType ob = JsonConvert.DeserializeObject<ChatType>(message);
            jo.Add("stat", "OK");
            jo.Add("type", ob.type);
            jo.Add("from_client_name", my.ClientName);
            jo.Add("from_client_id", my.ClientID);
            // The parts are not zero padded, so 9 h 5 min 3 s is written as 9:5:3.
            string time = string.Format("{0}-{1}-{2} {3}:{4}:{5}", DateTime.Now.Year,
                DateTime.Now.Month,
                DateTime.Now.Day,
                DateTime.Now.Hour,
                DateTime.Now.Minute,
                DateTime.Now.Second);
            jo.Add("time", time);
            // ToChatId and IsPersonal are passed through as they are; the whole reply is still
            // broadcast to every connection, whatever IsPersonal says.
            JObject UMsg = new JObject();
            UMsg.Add("ChatId", my.ChatID);
            UMsg.Add("ToChatId", ob.ToUser);
            UMsg.Add("IsPersonal", ob.Personal);
            UMsg.Add("Style", ob.Style);
            UMsg.Add("Txt", ob.Msg);
            jo.Add("UMsg", UMsg);
            return jo;
        }
        /// <summary>
        /// 用户登陆处理
        /// </summary>
        /// <param name="jo"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        private JObject Login(JObject jo, string message)
        {
            // Exceptions are logged at Debug level, and the partly built jo is returned, which
            // OnMessage still broadcasts.
            try
            {
                //接受发送过来的消息
                LoginType ob = JsonConvert.DeserializeObject<LoginType>(message);
                //插入ClientList列表用户
                CheckandInsert_ClientList(ob);
                //生成一个独特的ID 
                var client_id = WebSocket_Function.Function.GetRandomNum();
                //--------------------发送到login界面返回
                JObject LoginMsg = new JObject();
                LoginMsg.Add("roomid", ob.room_id);
                LoginMsg.Add("chatid", ob.chatid);
                LoginMsg.Add("nick", ob.client_name);
                LoginMsg.Add("sex", ob.sex);
                LoginMsg.Add("age", ob.age);
                LoginMsg.Add("qx", ob.qx);
                LoginMsg.Add("ip", ob.ip);
                LoginMsg.Add("vip", ob.vip);
                LoginMsg.Add("color", ob.color);
                LoginMsg.Add("cam", ob.cam);
                LoginMsg.Add("mood", ob.mood);
                //----------------发送到客户端,群体返回
                //构建用户列表---------如果类型：login
                KeyValuePair<string, LoginInfo>[] Clients;
                // The list is copied under the lock and the JSON is built outside it; the copy
                // already holds this user, because the insert ran before it.
                lock (ClientList) Clients = ClientList.ToArray();
                JObject[] ClientList_result = new JObject[Clients.Length];
                int j = 0;
                //遍历键值对
                foreach (KeyValuePair<string, LoginInfo> pair in Clients)
                {
                    JObject result = new JObject();
                    result.Add("roomid", pair.Value.room_id);
                    result.Add("chatid", pair.Value.chatid);
                    result.Add("nick", pair.Value.nick);
                    result.Add("sex", pair.Value.sex);
                    result.Add("age", pair.Value.age);
                    result.Add("qx", pair.Value.qx);
                    result.Add("ip", pair.Value.ip);
                    result.Add("vip", pair.Value.vip);
                    result.Add("color", pair.Value.color);
                    result.Add("cam", pair.Value.cam);
                    // Only list entries carry state; LoginMsg has no state field.
                    result.Add("state", pair.Value.state);
                    result.Add("mood", pair.Value.mood);
                    ClientList_result[j] = result;
                    //自增循环
                    j++;//1,2,3
                }//foreach循环结束    
                //----------------------------------
                string time = string.Format("{0}-{1}-{2} {3}:{4}:{5}", DateTime.Now.Year,
                DateTime.Now.Month,
                DateTime.Now.Day,
                DateTime.Now.Hour,
                DateTime.Now.Minute,
                DateTime.Now.Second);
                jo.Add("stat", "OK");
                jo.Add("type", ob.type);
                jo.Add("client_name", ob.client_name);
                jo.Add("client_id", client_id);
                jo.Add("time", time);
                jo.Add("Ulogin", LoginMsg);
                jo.Add("client_list", JArray.FromObject(ClientList_result));
                // The session is set only after the reply is built, so if anything above throws,
                // these values keep their earlier or null contents.
                my.Setchatid(ob.chatid);
                my.SetClientName(ob.client_name);
                my.SetClientID(client_id);
                my.SetVIP(ob.vip);
                my.SetRules(ob.Rules);
            }
            catch (Exception ex)
            {
                logger.Debug(ex);
            }
            return jo;
        }
        /// <summary>
        /// 退出程序
        /// </summary>
        private void Logout()
        {
            // Removes only the entry keyed by this session's chatid that holds this connection's
            // own info object. If another connection has since logged in with the same chatid, its
            // entry replaced this one and stays listed. Before login, ChatID is null and nothing
            // matches.
            lock (ClientList) ClientList.RemoveAll(n => n.Key.Equals(my.ChatID) && n.Value == info);//如果存在
        }
        //插入登陆信息
        private void CheckandInsert_ClientList(LoginType ob)
        {
            LoginInfo LI = new LoginInfo();
            LI.room_id = ob.room_id;
            LI.chatid = ob.chatid;
            LI.nick = ob.client_name;
            LI.sex = ob.sex;
            LI.age = ob.age;
            LI.qx = ob.qx;
            LI.ip = ob.ip;
            LI.vip = ob.vip;
            LI.color = ob.color;
            LI.cam = ob.cam;
            LI.state = ob.state;
            LI.mood = ob.mood;
            // Kept so that Logout can find this exact object later.
            info = LI;
            lock (ClientList)
            {
                // Drops any earlier entry for this chatid, even one owned by another connection,
                // so a repeated login replaces the entry instead of adding a second one.
                ClientList.RemoveAll(n => n.Key.Equals(ob.chatid));
                ClientList.Add(new KeyValuePair<string, LoginInfo>(ob.chatid, LI));
            }
        }
        #endregion
    }
}
