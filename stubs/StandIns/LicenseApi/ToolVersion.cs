// Stand-in for the licence client library: the licence states it can report.
namespace LicenseApi
{
    public enum ToolVersion { Demo, Trial, Full }
}
