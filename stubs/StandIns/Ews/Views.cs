// Stand-in for the EWS managed API: views, property sets and search results.
using System.Collections.ObjectModel;

namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>A property name, as ItemSchema.Subject.</summary>
    public class PropertyDefinitionBase
    {
        internal PropertyDefinitionBase(string name) { Name = name; }
        public string Name { get; }
    }

    public static class ItemSchema
    {
        public static readonly PropertyDefinitionBase Subject = new PropertyDefinitionBase("Subject");
        public static readonly PropertyDefinitionBase MimeContent = new PropertyDefinitionBase("MimeContent");
    }

    /// <summary>What to load. The wire protocol has no field for it: FindItems answers Id, Subject and ItemClass,
    /// GetItem the whole stored item.</summary>
    public class PropertySet
    {
        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinitionBase[] additionalProperties) { }
        public BodyType? RequestedBodyType { get; set; }
    }

    public class FolderView
    {
        public FolderView(int pageSize, int offset) { PageSize = pageSize; Offset = offset; }
        public int PageSize { get; set; }
        public int Offset { get; set; }
        /// <summary>Only Shallow is served: the server lists direct children.</summary>
        public FolderTraversal Traversal { get; set; }
        public PropertySet PropertySet { get; set; }
    }

    public class ItemView
    {
        public ItemView(int pageSize, int offset) { PageSize = pageSize; Offset = offset; }
        public int PageSize { get; set; }
        public int Offset { get; set; }
        public PropertySet PropertySet { get; set; }
    }

    public class FindFoldersResults
    {
        public Collection<Folder> Folders { get; } = new Collection<Folder>();
        public bool MoreAvailable { get; internal set; }
        public int? NextPageOffset { get; internal set; }
    }

    public class FindItemsResults<TItem> where TItem : Item
    {
        public Collection<TItem> Items { get; } = new Collection<TItem>();
        public bool MoreAvailable { get; internal set; }
        public int? NextPageOffset { get; internal set; }
    }
}
