using Aspose.Email.Storage.Pst;
using CommonAPI;
using System;
using System.Collections.Generic;
using FolderInfo = Aspose.Email.Storage.Pst.FolderInfo;

namespace OFCommunicator
{
    /// <summary>
    /// Lists the folders of a source file below its root: Id = path from the root ("Inbox/Projects"),
    /// ParentId = Id of the nearest listed ancestor (null at top), in tree order.
    /// </summary>
    public static class FolderTree
    {
        public static List<(MailFolder Folder, FolderInfo Info)> Walk(PersonalStorage storage, Func<string, bool> isListed)
        {
            var list = new List<(MailFolder, FolderInfo)>();
            Add(storage.RootFolder, null, null, isListed, list);
            return list;
        }

        private static void Add(FolderInfo parent, string parentPath, string listedAncestor, Func<string, bool> isListed,
            List<(MailFolder, FolderInfo)> list)
        {
            if (!parent.HasSubFolders) return;
            foreach (var sub in parent.GetSubFolders())
            {
                string path = parentPath == null ? sub.DisplayName : parentPath + "/" + sub.DisplayName;
                bool listed = isListed(sub.ContainerClass);
                if (listed)
                    list.Add((new MailFolder
                    {
                        Id = path,
                        DisplayName = sub.DisplayName,
                        ParentId = listedAncestor,
                        FolderType = string.IsNullOrEmpty(sub.ContainerClass) ? "IPF.Note" : sub.ContainerClass
                    }, sub));
                Add(sub, path, listed ? path : listedAncestor, isListed, list);
            }
        }

        /// <summary>Mail folders: class IPF.Note (or a subclass of it) or no class at all.</summary>
        public static bool IsMail(string containerClass) => string.IsNullOrEmpty(containerClass) || Is(containerClass, "IPF.Note");
        public static bool IsContact(string containerClass) => Is(containerClass, "IPF.Contact");
        public static bool IsCalendar(string containerClass) => Is(containerClass, "IPF.Appointment");
        public static bool IsTask(string containerClass) => Is(containerClass, "IPF.Task");

        /// <summary>Any folder class the engine migrates.</summary>
        public static bool IsMigrated(string c) => IsMail(c) || IsContact(c) || IsCalendar(c) || IsTask(c);

        private static bool Is(string containerClass, string folderClass) =>
            containerClass != null && (containerClass.Equals(folderClass, StringComparison.OrdinalIgnoreCase)
                || containerClass.StartsWith(folderClass + ".", StringComparison.OrdinalIgnoreCase));
    }
}
