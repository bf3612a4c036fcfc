// Stand-in for the maker's HP.SupportAssistant.Engine.Utils.SerializeUtil, which can't be had:
// JSON through the framework's JavaScriptSerializer.
using System.Web.Script.Serialization;

namespace HP.SupportAssistant.Engine.Utils
{
    public static class SerializeUtil
    {
        public static string Serialize<T>(T value)
        {
            return new JavaScriptSerializer().Serialize(value);
        }

        public static T Deserialize<T>(string json)
        {
            return new JavaScriptSerializer().Deserialize<T>(json);
        }
    }
}
