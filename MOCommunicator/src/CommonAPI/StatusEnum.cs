using Newtonsoft.Json.Converters;

namespace CommonAPI
{
    /// <summary>State of one mapping in a session; written as its name in JSON.</summary>
    [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public enum StatusEnum
    {
        Pending,
        Completed,
        Failed,
        Stopped
    }
}
