namespace CommonAPI.PstToO365
{
    /// <summary>The app registration of the target tenant; each value is DPAPI-encrypted (base64) in the job file.</summary>
    public class DestinationCredential
    {
        public string TenantId { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
    }
}
