using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.Json
{
    public static class JsonSettings
    {
        /// <summary>
        /// A shared instance; changing it affects every user. Null properties are omitted when
        /// serializing.
        /// </summary>
        public static JsonSerializerSettings Default { get; } = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
    }
}
