/*
 * Plain data classes that hold only string properties and have no behaviour: a chat message, a
 * login request that extends the user-list record, the user-list record itself, and an
 * administrator check request. Their property names match the JSON keys that the chat tests send,
 * such as type, chatid, client_name, Rules, Action and Method.
 */
namespace Model.Chatroom
{
    /// <summary>
    /// 客户端信息(type,Msgsay)
    /// </summary>
    public class ChatType
    {
        public string type { get; set; }
        public string ToUser { get; set; }
        public string Personal { get; set; }
        public string Style { get; set; }
        public string Msg { get; set; }
    }
    /// <summary>
    /// 客户端登入信息
    /// </summary>
    public class LoginType : LoginInfo
    {
        public string type { get; set; }
        public string client_name { get; set; }
        /// <summary>
        /// In the tests, Rules is a comma-separated list such as "kick,mute", and CheckAuth actions
        /// are matched against it.
        /// </summary>
        public string Rules { get; set; }
    }
    /// <summary>
    /// 用户列表信息
    /// </summary>
    public class LoginInfo
    {
        public string room_id { get; set; }
        public string chatid { get; set; }
        public string nick { get; set; }
        public string sex { get; set; }
        public string age { get; set; }
        public string qx { get; set; }
        public string ip { get; set; }
        public string vip { get; set; }
        public string color { get; set; }
        public string cam { get; set; }
        public string state { get; set; }
        public string mood { get; set; }
    }
    /// <summary>
    /// 检查管理员审核
    /// </summary>
    public class CheckAuth
    {
        public string Action { get; set; }
        public string Method { get; set; }
        public string Msg { get; set; }
    }
}
