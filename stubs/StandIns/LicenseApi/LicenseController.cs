// Stand-in for the licence client library: refuses every licence, so the engine always runs as an expired demo.
namespace LicenseApi
{
    public class LicenseController
    {
        public LicenseController(int toolIndex, string name) { }

        /// <summary>No key, setting or date is consulted: the answer is always Demo.</summary>
        public ToolVersion GetLicenceStatus(int days) => ToolVersion.Demo;

        /// <summary>No item is ever registered: the answer is always LimitExceed.</summary>
        public ItemStatus GetItemStatusOnAddItem(int moduleIndex, string moduleName, string itemId, ref string message)
        {
            message = $"The licence stand-in refuses item '{itemId}' for module {moduleIndex} ({moduleName}).";
            return ItemStatus.LimitExceed;
        }
    }
}
