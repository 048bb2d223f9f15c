// Stand-in for the EWS managed API: how item properties are written to and read from the wire JSON.
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    internal static class Json
    {
        /// <summary>Enums by name, time zones by Id, recurrences as in Recurrence.ToJson.</summary>
        internal static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Converters = { new StringEnumConverter(), new TimeZoneConverter(), new RecurrenceConverter() }
        });

        /// <summary>Dates go on the wire as ISO 8601 round-trip ("o").</summary>
        internal static readonly JsonConverter RoundTripDates = new IsoDateTimeConverter { DateTimeFormat = "o" };

        /// <summary>Strings stay strings (a Subject that looks like a date is not turned into one).</summary>
        internal static JObject Parse(string text) =>
            JsonConvert.DeserializeObject<JObject>(text, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });

        class TimeZoneConverter : JsonConverter<TimeZoneInfo>
        {
            public override void WriteJson(JsonWriter writer, TimeZoneInfo value, JsonSerializer serializer) => writer.WriteValue(value.Id);

            public override TimeZoneInfo ReadJson(JsonReader reader, Type objectType, TimeZoneInfo existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null) return null;
                try { return TimeZoneInfo.FindSystemTimeZoneById((string)reader.Value); }
                catch (Exception) { return TimeZoneInfo.Utc; }
            }
        }

        class RecurrenceConverter : JsonConverter<Recurrence>
        {
            public override void WriteJson(JsonWriter writer, Recurrence value, JsonSerializer serializer) => value.ToJson().WriteTo(writer);

            public override Recurrence ReadJson(JsonReader reader, Type objectType, Recurrence existingValue, bool hasExistingValue, JsonSerializer serializer) =>
                reader.TokenType == JsonToken.Null ? null : Recurrence.FromJson(JObject.Load(reader));
        }
    }
}
