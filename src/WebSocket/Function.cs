/*
 * Makes unique IDs from new GUIDs in format "N": 32 hex digits with no hyphens.
 */
using System;

namespace WebSocket_Function
{
    public class Function
    {
        /// <summary>
        /// 生成一个独特的ID
        /// </summary>
        public static string GetRandomNum()
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
