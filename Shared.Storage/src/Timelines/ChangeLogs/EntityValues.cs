using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Shared.Storage.Timelines.ChangeLogs
{
    /// <summary>
    /// An entity's fields, immutable. Values are kept in their JSON form, so a value read back from
    /// storage or the wire equals the one that was written.
    /// </summary>
    [JsonConverter(typeof(EntityValuesJsonConverter))]
    public class EntityValues : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly Dictionary<string, JToken> _values;

        public EntityValues(params KeyValuePair<string, object>[] values)
            : this((IEnumerable<KeyValuePair<string, object>>)values)
        {
        }

        /// <summary>
        /// Duplicate keys throw, because ToDictionary does not allow them.
        /// </summary>
        public EntityValues(IEnumerable<KeyValuePair<string, object>> values)
        {
            _values = values.ToDictionary(kv => kv.Key, kv => ToToken(kv.Value));
        }

        public int Count => _values.Count;

        /// <summary>
        /// Returns the stored JToken, not the original object. A missing key throws.
        /// </summary>
        public object this[string key] => _values[key];

        public bool ContainsKey(string key)
        {
            return _values.ContainsKey(key);
        }

        public T GetValue<T>(string key)
        {
            return _values[key].ToObject<T>();
        }

        /// <summary>
        /// A field holding JSON null counts as missing and gives the default.
        /// </summary>
        public T GetValueOrDefault<T>(string key, T defaultValue = default)
        {
            return _values.TryGetValue(key, out var value) && value.Type != JTokenType.Null ? value.ToObject<T>() : defaultValue;
        }

        /// <summary>
        /// Returns this instance when every given value is already present and equal.
        /// </summary>
        public EntityValues AddOrReplaceWith(EntityValues values)
        {
            // Returning the same instance lets callers see that nothing changed. Fields not in the
            // argument are kept.
            if (values.All(kv => _values.TryGetValue(kv.Key, out var value) && ValuesEqual(value, kv.Value)))
            {
                return this;
            }

            var result = _values.ToDictionary(kv => kv.Key, kv => (object)kv.Value);
            foreach (var kv in values)
            {
                result[kv.Key] = kv.Value;
            }

            return new EntityValues(result);
        }

        /// <summary>
        /// Drops null values, so those fields are absent rather than stored as JSON null.
        /// </summary>
        public static EntityValues CreateNonNullValues(params KeyValuePair<string, object>[] values)
        {
            return new EntityValues(values.Where(kv => kv.Value != null));
        }

        /// <summary>
        /// Compares JSON forms. For example, 1 as int and 1 as long both become the same JSON
        /// integer and compare equal.
        /// </summary>
        public static bool ValuesEqual(object a, object b)
        {
            return JToken.DeepEquals(ToToken(a), ToToken(b));
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return _values.Select(kv => new KeyValuePair<string, object>(kv.Key, kv.Value)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Goes through JSON text, so bytes become base64 strings and dates keep their offset as
        /// text, exactly as they come back when read.
        /// </summary>
        private static JToken ToToken(object value)
        {
            // Other tokens are kept as they are. Byte and date tokens go through text so they
            // become the strings that storage returns.
            if (value is JToken token && token.Type != JTokenType.Bytes && token.Type != JTokenType.Date)
            {
                return token;
            }

            // Date parsing is off, so ISO date text stays a string instead of turning into a date
            // token.
            using (var reader = new JsonTextReader(new StringReader(JsonConvert.SerializeObject(value))) { DateParseHandling = DateParseHandling.None })
            {
                return JToken.ReadFrom(reader);
            }
        }

        private class EntityValuesJsonConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(EntityValues);
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                // Date parsing is off while reading, so dates keep their offset as text. The
                // finally block restores the caller's setting.
                var dateParseHandling = reader.DateParseHandling;
                reader.DateParseHandling = DateParseHandling.None;
                try
                {
                    var token = JToken.ReadFrom(reader);
                    // A JSON null gives a null EntityValues. Any other token that is not an object
                    // makes the cast throw.
                    return token.Type == JTokenType.Null
                        ? null
                        : new EntityValues(((JObject)token).Properties().Select(p => new KeyValuePair<string, object>(p.Name, p.Value)));
                }
                finally
                {
                    reader.DateParseHandling = dateParseHandling;
                }
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // Writes the stored tokens unchanged, which ReadJson reads back as equal values.
                new JObject(((EntityValues)value)._values.Select(kv => new JProperty(kv.Key, kv.Value))).WriteTo(writer);
            }
        }
    }
}
