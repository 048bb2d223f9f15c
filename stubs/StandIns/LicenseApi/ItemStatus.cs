// Stand-in for the licence client library: the answers to registering an item.
namespace LicenseApi
{
    public enum ItemStatus { Allowed, LimitExceed }
}
