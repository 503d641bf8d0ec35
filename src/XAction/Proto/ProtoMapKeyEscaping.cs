/*
 * Replaces every colon in a protobuf map key with U+001F on encode and restores the colons on
 * decode. Both methods return null, empty or unaffected keys unchanged.
 */
using System;

namespace QuickerRpc.AgentModel.XAction.Proto
{
    /// <summary>
    /// Protobuf 字典键中的冒号与 U+001F 双向替换；宿主侧 XAction 结构体使用形如 var:house 的字符串键。
    /// </summary>
    internal static class ProtoMapKeyEscaping
    {
        internal const char ColonReplacement = '\u001F';

        internal static string Encode(string key)
        {
            // A key that already contains U+001F before encoding decodes with a colon in its
            // place.
            if (string.IsNullOrEmpty(key) || key.IndexOf(':') < 0)
                return key;
            return key.Replace(':', ColonReplacement);
        }

        internal static string Decode(string key)
        {
            if (string.IsNullOrEmpty(key) || key.IndexOf(ColonReplacement) < 0)
                return key;
            return key.Replace(ColonReplacement, ':');
        }
    }
}
