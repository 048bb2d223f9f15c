// Stand-in for Microsoft 365: the in-memory mailboxes (one folder tree each), items, attachments and issued tokens.
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace O365StandIn;

/// <summary>An error answer: HTTP status (Graph) and error code (Graph and EWS).</summary>
public class ApiError(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

public class Folder
{
    public string Id, ParentId, DisplayName, FolderClass, WellKnown;
    public Mailbox Mailbox;
    public List<JObject> Items = new();
}

public class Mailbox
{
    public string Email, UserId, DisplayName;
    public Folder Root;
    public List<Folder> Folders = new();
    public IEnumerable<Folder> Children(Folder f) => Folders.Where(x => x.ParentId == f.Id);
}

/// <summary>All state; callers hold lock(store) around every use.</summary>
public class Store
{
    const StringComparison Ic = StringComparison.OrdinalIgnoreCase;
    public readonly string Tenant, ClientId, ClientSecret, Domain;
    public readonly List<Mailbox> Mailboxes = new();
    public readonly Dictionary<string, JObject> Attachments = new();
    readonly Dictionary<string, Folder> folders = new();
    readonly Dictionary<string, (Folder Folder, JObject Item)> items = new();
    readonly HashSet<string> tokens = new();

    public Store(string tenant, string clientId, string clientSecret, string users, string domain)
    {
        (Tenant, ClientId, ClientSecret) = (tenant, clientId, clientSecret);
        foreach (var email in users.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            AddMailbox(email);
        Domain = domain ?? Mailboxes.FirstOrDefault()?.Email.Split('@').Last() ?? "example.test";
    }

    public static string NewId() => Guid.NewGuid().ToString("N");

    void AddMailbox(string email)
    {
        var mb = new Mailbox
        {
            Email = email,
            UserId = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(email.ToLowerInvariant()))).ToString(),
            DisplayName = email.Split('@')[0]
        };
        mb.Root = AddFolder(mb, null, "Top of Information Store", "IPF.Note", "MsgFolderRoot");
        // Only these seven well-known folders are created under the root, whereas a real mailbox
        // also has others, such as Junk Email and Outbox.
        foreach (var (name, cls, wk) in new[] {
            ("Inbox", "IPF.Note", "Inbox"), ("Drafts", "IPF.Note", "Drafts"), ("Sent Items", "IPF.Note", "SentItems"),
            ("Deleted Items", "IPF.Note", "DeletedItems"), ("Calendar", "IPF.Appointment", "Calendar"),
            ("Contacts", "IPF.Contact", "Contacts"), ("Tasks", "IPF.Task", "Tasks") })
            AddFolder(mb, mb.Root, name, cls, wk);
        Mailboxes.Add(mb);
    }

    public IEnumerable<string> Domains() => Mailboxes.Select(m => m.Email.Split('@').Last()).Append(Domain).Distinct(StringComparer.OrdinalIgnoreCase);

    public Folder AddFolder(Mailbox mb, Folder parent, string name, string folderClass, string wellKnown = null)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ApiError(400, "ErrorInvalidRequest", "A folder display name is required.");
        if (parent != null && mb.Children(parent).Any(f => f.DisplayName.Equals(name, Ic)))
            throw new ApiError(409, "ErrorFolderExists", "A folder with the specified name already exists.");
        var folder = new Folder { Id = NewId(), ParentId = parent?.Id, DisplayName = name, FolderClass = folderClass, WellKnown = wellKnown, Mailbox = mb };
        mb.Folders.Add(folder);
        folders[folder.Id] = folder;
        return folder;
    }

    /// <summary>Mailbox by SMTP address or user id.</summary>
    public Mailbox User(string idOrMail, string code = "ErrorInvalidUser") =>
        Mailboxes.FirstOrDefault(m => m.Email.Equals(idOrMail, Ic) || m.UserId.Equals(idOrMail, Ic))
        ?? throw new ApiError(404, code, $"The requested user '{idOrMail}' is invalid.");

    /// <summary>Folder of the mailbox by id or well-known name (Inbox, MsgFolderRoot, ...).</summary>
    public Folder Folder(Mailbox mb, string idOrWellKnown) =>
        idOrWellKnown != null && folders.TryGetValue(idOrWellKnown, out var f) && f.Mailbox == mb ? f
        : mb.Folders.FirstOrDefault(x => x.WellKnown != null && x.WellKnown.Equals(idOrWellKnown, Ic))
        ?? throw new ApiError(404, "ErrorItemNotFound", "The specified object was not found in the store.");

    /// <summary>Stores the item in the folder under a new id written to idKey; returns the id.</summary>
    public string AddItem(Folder f, JObject item, string idKey)
    {
        var id = NewId();
        item[idKey] = id;
        items[id] = (f, item);
        f.Items.Add(item);
        return id;
    }

    public (Folder Folder, JObject Item) Item(Mailbox mb, string id) =>
        id != null && items.TryGetValue(id, out var x) && x.Folder.Mailbox == mb ? x
        : throw new ApiError(404, "ErrorItemNotFound", "The specified object was not found in the store.");

    public string IssueToken()
    {
        var t = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        tokens.Add(t);
        return t;
    }

    /// <summary>
    /// Issued tokens are kept for the life of the process and never expire here, even though the
    /// token answer states expires_in 3599.
    /// </summary>
    public bool IsIssued(string token) => tokens.Contains(token);
}
