using Newtonsoft.Json.Converters;

namespace CommonAPI
{
    /// <summary>Kind of item a job migrates; written and read as its name in JSON.</summary>
    [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public enum ItemTypeEnum
    {
        Mail,
        Contact,
        Calendar,
        Task
    }
}
