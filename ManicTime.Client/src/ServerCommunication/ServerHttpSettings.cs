using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace ManicTime.Client.ServerCommunication
{
    public static class ServerHttpSettings
    {
        /// <summary>
        /// camelCase property names; dictionary keys and null values as the server expects them.
        /// </summary>
        public static JsonSerializerSettings SerializerSettings { get; } = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy { ProcessDictionaryKeys = false } },
            NullValueHandling = NullValueHandling.Ignore
        };
    }
}
