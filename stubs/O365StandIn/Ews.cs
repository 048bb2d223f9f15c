// Stand-in for Exchange Web Services: POST /EWS/Exchange.asmx/{Operation} with the JSON protocol the EWS client
// stand-in speaks (FindFolders, CreateFolder, FindItems, CreateItem, GetItem, GetAttachment) over the same store.
// An attachment is a file (Content) or an item (Item, the attached item's JSON with its MimeContent); GetItem lists
// the attachments by Kind, GetAttachment answers one with its Content or Item.
using Newtonsoft.Json.Linq;

namespace O365StandIn;

public static class Ews
{
    /// <summary>
    /// Real EWS takes SOAP XML posted to /EWS/Exchange.asmx itself and names the operation inside
    /// the envelope. This stub instead takes JSON, with the operation as an extra path segment and
    /// the mailbox as a Mailbox field, so it answers only a client that speaks this form.
    /// </summary>
    public static void Map(WebApplication app, Store s) =>
        app.MapPost("/EWS/Exchange.asmx/{op}", async (HttpContext c, string op) =>
        {
            var raw = await new StreamReader(c.Request.Body).ReadToEndAsync();
            lock (s)
            {
                try
                {
                    var b = Graph.Parse(raw);
                    var email = (string)b["Mailbox"];
                    var mb = s.Mailboxes.FirstOrDefault(m => m.Email.Equals(email, StringComparison.OrdinalIgnoreCase))
                             ?? throw new ApiError(500, "ErrorNonExistentMailbox", $"No mailbox with SMTP address '{email}'.");
                    return Graph.Json(Do(s, mb, op, b));
                }
                catch (ApiError e) // EWS answers every failure with 500
                {
                    return Graph.Json(new JObject { ["ErrorCode"] = e.Code, ["Message"] = e.Message }, 500);
                }
            }
        });

    static ApiError Invalid(string message) => new(500, "ErrorInvalidRequest", message);

    static Folder FolderOf(Store s, Mailbox mb, JToken id) =>
        s.Folder(mb, (string)id?["Id"] ?? (string)id?["WellKnown"] ?? throw Invalid("ParentFolderId is required."));

    static JObject Page(IEnumerable<JObject> all, JObject b, string key)
    {
        var list = all.ToList();
        int offset = Math.Max(0, (int?)b["Offset"] ?? 0);
        int size = Math.Min((int?)b["PageSize"] is int n && n > 0 ? n : int.MaxValue, Graph.MaxPage);
        var page = list.Skip(offset).Take(size).ToList();
        bool more = offset + page.Count < list.Count;
        return new JObject
        {
            [key] = new JArray(page), ["MoreAvailable"] = more,
            ["NextPageOffset"] = more ? offset + page.Count : JValue.CreateNull()
        };
    }

    static JObject Do(Store s, Mailbox mb, string op, JObject b)
    {
        switch (op.ToLowerInvariant())
        {
            case "findfolders":
                return Page(mb.Children(FolderOf(s, mb, b["ParentFolderId"])).Select(f => new JObject
                {
                    ["Id"] = f.Id, ["DisplayName"] = f.DisplayName, ["FolderClass"] = f.FolderClass,
                    ["ChildFolderCount"] = mb.Children(f).Count()
                }), b, "Folders");
            case "createfolder":
                return new JObject { ["Id"] = s.AddFolder(mb, FolderOf(s, mb, b["ParentFolderId"]), (string)b["DisplayName"], (string)b["FolderClass"] ?? "IPF.Note").Id };
            case "finditems":
                return Page(FolderOf(s, mb, b["ParentFolderId"]).Items.Select(i => new JObject
                {
                    ["Id"] = i["Id"] ?? i["id"], ["Subject"] = i["Subject"] ?? i["subject"], ["ItemClass"] = i["ItemClass"]
                }), b, "Items");
            case "createitem":
            {
                var folder = FolderOf(s, mb, b["ParentFolderId"]);
                var item = b["Item"] as JObject ?? throw Invalid("Item is required.");
                if (string.IsNullOrEmpty((string)item["ItemClass"])) throw Invalid("Item.ItemClass is required.");
                var ids = new JArray();
                var meta = new JArray();
                foreach (var a in (item["Attachments"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    var id = Store.NewId();
                    var content = (string)a["Content"] ?? "";
                    var attached = a["Item"] as JObject;
                    var m = new JObject
                    {
                        ["Id"] = id, ["Kind"] = attached != null ? "Item" : "File", ["Name"] = a["Name"], ["ContentType"] = a["ContentType"],
                        ["IsInline"] = a["IsInline"], ["ContentId"] = a["ContentId"]
                    };
                    s.Attachments[id] = attached != null ? new JObject(m) { ["Item"] = attached } : new JObject(m) { ["Content"] = content };
                    if (attached == null) m["Size"] = Convert.FromBase64String(content).Length;
                    meta.Add(m);
                    ids.Add(id);
                }
                item["Attachments"] = meta;
                item["ParentFolderId"] = folder.Id;
                return new JObject { ["Id"] = s.AddItem(folder, item, "Id"), ["AttachmentIds"] = ids };
            }
            case "getitem":
                return new JObject { ["Item"] = s.Item(mb, (string)b["ItemId"]).Item };
            case "getattachment":
                return s.Attachments.TryGetValue((string)b["AttachmentId"] ?? "", out var att) ? att
                    : throw new ApiError(500, "ErrorItemNotFound", "The specified attachment was not found.");
            default:
                throw Invalid($"Unknown operation '{op}'.");
        }
    }
}
