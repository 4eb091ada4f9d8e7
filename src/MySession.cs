using System;
using System.Web;
using System.Web.SessionState;

namespace Web
{
    /// <summary>
    /// Each MicrosoftWebSockets connection creates its own instance, and Login fills it. Before
    /// login, every field is null.
    /// </summary>
    public class MySession : IRequiresSessionState
    {
        public MySession() { }
        /// <summary>
        /// 聊天室-私聊对象ChatId
        /// </summary>
        public string ChatID { get; set; }
        /// <summary>
        /// 客户端名称
        /// </summary>
        public string ClientName { get; set; }
        /// <summary>
        /// 客户端ID(唯一标识符)
        /// </summary>
        public string ClientID { get; set; }
        /// <summary>
        /// VIP等级
        /// </summary>
        public string VIP { get; set; }
        /// <summary>
        /// RULES规则
        /// </summary>
        public string[] Rules { get; set; }
        /// <summary>
        /// 设置Chatid
        /// </summary>
        /// <param name="value"></param>
        public void Setchatid(string value)
        {
            ChatID = value;
        }
        /// <summary>
        /// 设置客户端名称
        /// </summary>
        /// <param name="value"></param>
        public void SetClientName(string value)
        {
            ClientName = value;
        }
        /// <summary>
        /// 设置客户端ID(唯一标识符)
        /// </summary>
        /// <param name="value"></param>
        public void SetClientID(string value)
        {
            ClientID = value;
        }
        /// <summary>
        /// 设置VIP等级
        /// </summary>
        /// <param name="value"></param>
        public void SetVIP(string value)
        {
            VIP = value;
        }
        /// <summary>
        /// 设置RULES规则
        /// </summary>
        /// <param name="value"></param>
        public void SetRules(string value)
        {
            // Null is treated as empty, giving one empty rule instead of throwing. "a,b" gives
            // ["a","b"], and entries are not trimmed, so "a, b" keeps the leading space.
            Rules = (value ?? string.Empty).Split(',');
        }
    }
}
