// Stand-in for Aspose.Email.Mapi properties: MapiProperty (tag + raw bytes as MAPI stores them),
// MapiPropertyCollection (Properties[tag] gives the property or null; Add(tag, value) sets one),
// MapiPropertyTag (real MAPI tag numbers: property id << 16 | property type).
// In JSON a collection is an object keyed by the tag, "0x00170003" (hex) or "1507331" (decimal);
// the value's form follows the tag's type: number (PT_SHORT/PT_LONG/PT_BOOLEAN/PT_I8), ISO date string
// (PT_SYSTIME), string (PT_UNICODE/PT_STRING8) or base64 (PT_BINARY).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Aspose.Email.Mapi
{
    public static class MapiPropertyTag
    {
        public const long PR_IMPORTANCE = 0x00170003;
        public const long PR_REPLY_TIME = 0x00300040;
        public const long PR_FLAG_STATUS = 0x10900003;
        public const long PR_ATTACH_DATA_OBJ = 0x3701000D;
    }

    public class MapiProperty
    {
        public MapiProperty(long tag, byte[] data) { Tag = tag; Data = data; }
        public long Tag { get; }
        public byte[] Data { get; }
        internal int Type => (int)(Tag & 0xFFFF);

        public long GetLong() => Data == null ? 0 : Data.Length >= 8 ? BitConverter.ToInt64(Data, 0)
            : Data.Length >= 4 ? BitConverter.ToInt32(Data, 0) : Data.Length >= 2 ? BitConverter.ToInt16(Data, 0) : 0;
        public int GetInt32() => (int)GetLong();
        /// <summary>PT_SYSTIME is a FILETIME (UTC); zero means "no date" and gives DateTime.MinValue.</summary>
        public DateTime GetDateTime() { long ft = GetLong(); return ft <= 0 ? DateTime.MinValue : DateTime.FromFileTimeUtc(ft); }
        public string GetString() => Data == null ? null : (Type == 0x001E ? Encoding.UTF8 : Encoding.Unicode).GetString(Data).TrimEnd('\0');

        /// <summary>Encodes a value the way MAPI stores the tag's type.</summary>
        internal static MapiProperty Create(long tag, object value)
        {
            int type = (int)(tag & 0xFFFF);
            byte[] data;
            switch (type)
            {
                case 0x0002: case 0x0003: case 0x000B: data = BitConverter.GetBytes(Convert.ToInt32(value, CultureInfo.InvariantCulture)); break;
                case 0x0014: data = BitConverter.GetBytes(Convert.ToInt64(value, CultureInfo.InvariantCulture)); break;
                case 0x0040:
                    var dt = value is string s ? DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal) : (DateTime)value;
                    data = BitConverter.GetBytes(dt == DateTime.MinValue ? 0L : dt.ToFileTimeUtc()); break;
                case 0x001F: data = Encoding.Unicode.GetBytes((string)value); break;
                case 0x001E: data = Encoding.UTF8.GetBytes((string)value); break;
                default: data = value is string b ? Convert.FromBase64String(b) : (byte[])value; break;
            }
            return new MapiProperty(tag, data);
        }
    }

    /// <summary>The data of an attachment that is itself a message (message/rfc822): Data holds its EML bytes.</summary>
    public class MapiObjectProperty : MapiProperty
    {
        public MapiObjectProperty(byte[] data) : base(MapiPropertyTag.PR_ATTACH_DATA_OBJ, data) { }
        public MapiMessage ToMapiMessage()
        {
            using (var ms = new MemoryStream(Data)) return MapiMessage.FromMailMessage(MailMessage.Load(ms));
        }
    }

    [JsonConverter(typeof(MapiPropertyCollectionConverter))]
    public class MapiPropertyCollection : Dictionary<long, MapiProperty>
    {
        /// <summary>The property with this tag, or null when it is absent.</summary>
        public new MapiProperty this[long tag]
        {
            get => TryGetValue(tag, out var p) ? p : null;
            set => base[tag] = value;
        }

        /// <summary>Sets (adds or replaces) a property from a plain value: int/long, DateTime, string or byte[].</summary>
        public void Add(long tag, object value) => base[tag] = value as MapiProperty ?? MapiProperty.Create(tag, value);
    }

    internal class MapiPropertyCollectionConverter : JsonConverter
    {
        public override bool CanConvert(Type t) => t == typeof(MapiPropertyCollection);

        public override object ReadJson(JsonReader reader, Type t, object existing, JsonSerializer serializer)
        {
            var result = existing as MapiPropertyCollection ?? new MapiPropertyCollection();
            if (reader.TokenType == JsonToken.Null) return result;
            foreach (var p in JObject.Load(reader).Properties())
            {
                long tag = p.Name.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                    ? long.Parse(p.Name.Substring(2), NumberStyles.HexNumber) : long.Parse(p.Name, CultureInfo.InvariantCulture);
                result.Add(tag, p.Value.Type == JTokenType.Date ? (object)(DateTime)p.Value : ((JValue)p.Value).Value);
            }
            return result;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            foreach (var p in (MapiPropertyCollection)value)
            {
                writer.WritePropertyName("0x" + p.Key.ToString("X8"));
                switch (p.Value.Type)
                {
                    case 0x0002: case 0x0003: case 0x000B: case 0x0014: writer.WriteValue(p.Value.GetLong()); break;
                    case 0x0040: writer.WriteValue(p.Value.GetDateTime().ToString("o")); break;
                    case 0x001E: case 0x001F: writer.WriteValue(p.Value.GetString()); break;
                    default: writer.WriteValue(Convert.ToBase64String(p.Value.Data ?? new byte[0])); break;
                }
            }
            writer.WriteEndObject();
        }
    }

    /// <summary>Newtonsoft settings shared by the stand-in: enums as names, date strings left to the target type.</summary>
    internal static class MapiJson
    {
        internal static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter() },
            DateParseHandling = DateParseHandling.None
        });
    }
}
