// Stand-in for Microsoft Graph (v1.0 and beta): users, domains, mail folders, messages (MIME by MimeKit),
// contact folders and contacts over the in-memory store, paged with @odata.nextLink.
using System.Globalization;
using System.Text;
using MimeKit;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace O365StandIn;

public static class Graph
{
    public static IResult Json(JToken o, int status = 200) =>
        Results.Content(o.ToString(Formatting.None), "application/json", Encoding.UTF8, status);

    public static IResult Error(int status, string code, string message) =>
        Json(new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message } }, status);

    /// <summary>Parses JSON keeping date strings as they are.</summary>
    public static JObject Parse(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return new JObject();
        try
        {
            using var reader = new JsonTextReader(new StringReader(raw)) { DateParseHandling = DateParseHandling.None };
            return JObject.Load(reader);
        }
        catch (JsonException e) { throw new ApiError(400, "ErrorInvalidRequest", "Invalid JSON: " + e.Message); }
    }

    static async Task<string> Raw(HttpContext c) => await new StreamReader(c.Request.Body).ReadToEndAsync();

    static IResult Run(Store s, Func<IResult> f)
    {
        lock (s)
        {
            try { return f(); }
            catch (ApiError e) { return Error(e.Status, e.Code, e.Message); }
        }
    }

    static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

    static JObject MailFolderJson(Folder f) => new()
    {
        ["id"] = f.Id, ["displayName"] = f.DisplayName, ["parentFolderId"] = f.ParentId,
        ["childFolderCount"] = f.Mailbox.Children(f).Count(), ["totalItemCount"] = f.Items.Count
    };

    static JObject ContactFolderJson(Folder f) => new() { ["id"] = f.Id, ["displayName"] = f.DisplayName, ["parentFolderId"] = f.ParentId };

    /// <summary>The server's page size cap (--max-page-size), as Graph caps $top.</summary>
    public static int MaxPage = 1000;

    /// <summary>A page of $top (default 10, at most MaxPage) items from $skip, with an absolute nextLink when more remain.</summary>
    static IResult Page(HttpContext c, IEnumerable<JObject> all)
    {
        // Only $top and $skip are read here. $filter, $orderby and $search are ignored, and items
        // keep the order they were stored in, whereas Graph applies those options.
        var q = c.Request.Query;
        int top = Math.Min(int.TryParse(q["$top"], out var t) && t > 0 ? t : 10, MaxPage);
        int skip = int.TryParse(q["$skip"], out var k) && k > 0 ? k : 0;
        var list = all.ToList();
        var res = new JObject { ["value"] = new JArray(list.Skip(skip).Take(top)) };
        if (skip + top < list.Count)
        {
            var query = (c.Request.QueryString.Value ?? "").TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Where(p => !p.StartsWith("$skip=", StringComparison.OrdinalIgnoreCase) && !p.StartsWith("%24skip=", StringComparison.OrdinalIgnoreCase))
                .Append("$skip=" + (skip + top));
            res["@odata.nextLink"] = $"{c.Request.Scheme}://{c.Request.Host}{c.Request.PathBase.ToUriComponent()}" +
                                     $"{c.Request.Path.ToUriComponent()}?{string.Join("&", query)}";
        }
        return Json(res);
    }

    /// <summary>Applies $select (none or * = all); id and @odata.etag always stay.</summary>
    static JObject Select(HttpContext c, JObject o)
    {
        var sel = c.Request.Query["$select"].ToString();
        if (sel == "" || sel == "*") return o;
        var keep = sel.Split(',', StringSplitOptions.TrimEntries).Append("id").Append("@odata.etag").ToList();
        return new JObject(o.Properties().Where(p => keep.Contains(p.Name, StringComparer.OrdinalIgnoreCase)));
    }

    /// <summary>A message as Graph answers it: attachments are not expanded.</summary>
    static JObject View(JObject m) => new(m.Properties().Where(p => p.Name != "attachments"));

    static Folder ContactsFolder(Store s, Mailbox mb, string id) => s.Folder(mb, id ?? "Contacts");

    public static void Map(WebApplication app, Store s)
    {
        foreach (var version in new[] { "/v1.0", "/beta" })
        {
            var g = app.MapGroup(version);
            g.MapGet("/users/{u}", (string u) => Run(s, () =>
            {
                var mb = s.User(u, "Request_ResourceNotFound");
                // Only these four properties are returned, whereas Graph's default user view
                // carries more, such as givenName and jobTitle.
                return Json(new JObject { ["id"] = mb.UserId, ["displayName"] = mb.DisplayName, ["mail"] = mb.Email, ["userPrincipalName"] = mb.Email });
            }));
            g.MapGet("/domains", () => Run(s, () => Json(new JObject
            {
                ["value"] = new JArray(s.Domains().Select(d => new JObject
                    { ["id"] = d, ["isDefault"] = d.Equals(s.Domain, StringComparison.OrdinalIgnoreCase), ["isVerified"] = true }))
            })));

            // Folders: the top level of mailFolders is the root's children, of contactFolders the children of the
            // mailbox's Contacts folder. Route matching ignores case (mailFolders/mailfolders).
            foreach (var (name, folderClass, top, json) in new (string, string, Func<Mailbox, Folder>, Func<Folder, JObject>)[]
            {
                ("mailFolders", "IPF.Note", mb => mb.Root, MailFolderJson),
                ("contactFolders", "IPF.Contact", mb => ContactsFolder(s, mb, null), ContactFolderJson)
            })
            {
                Folder Parent(HttpContext c, Mailbox mb) => c.GetRouteValue("id") is string id ? s.Folder(mb, id) : top(mb);
                foreach (var route in new[] { $"/users/{{u}}/{name}", $"/users/{{u}}/{name}/{{id}}/childFolders" })
                {
                    g.MapGet(route, (HttpContext c, string u) => Run(s, () =>
                    {
                        var mb = s.User(u);
                        return Page(c, mb.Children(Parent(c, mb)).Select(json));
                    }));
                    g.MapPost(route, async (HttpContext c, string u) =>
                    {
                        var raw = await Raw(c);
                        return Run(s, () =>
                        {
                            var mb = s.User(u);
                            return Json(json(s.AddFolder(mb, Parent(c, mb), (string)Parse(raw)["displayName"], folderClass)), 201);
                        });
                    });
                }
            }

            // Messages.
            g.MapPost("/users/{u}/mailFolders/{id}/messages", async (HttpContext c, string u, string id) =>
            {
                var raw = await Raw(c);
                return Run(s, () =>
                {
                    var mb = s.User(u);
                    var f = s.Folder(mb, id);
                    var m = Parse(raw);
                    s.AddItem(f, m, "id");
                    // Unlike Graph, a created message gets no changeKey or @odata.etag here,
                    // though contacts do get them.
                    m["createdDateTime"] = m["lastModifiedDateTime"] = Now();
                    m["parentFolderId"] = f.Id;
                    m["hasAttachments"] = (m["attachments"] as JArray)?.Count > 0;
                    return Json(View(m), 201);
                });
            });
            g.MapGet("/users/{u}/mailFolders/{id}/messages", (HttpContext c, string u, string id) => Run(s, () =>
            {
                var mb = s.User(u);
                return Page(c, s.Folder(mb, id).Items.Select(m => Select(c, View(m))));
            }));
            g.MapGet("/users/{u}/messages/{id}", (HttpContext c, string u, string id) => Run(s, () =>
                Json(Select(c, View(s.Item(s.User(u), id).Item)))));
            g.MapGet("/users/{u}/messages/{id}/$value", (string u, string id) => Run(s, () =>
                Results.Bytes(Mime(s.Item(s.User(u), id).Item), "message/rfc822")));

            // Contacts: /contacts is the default Contacts folder.
            foreach (var route in new[] { "/users/{u}/contacts", "/users/{u}/contactFolders/{id}/contacts" })
            {
                g.MapPost(route, async (HttpContext c, string u) =>
                {
                    var raw = await Raw(c);
                    return Run(s, () =>
                    {
                        var mb = s.User(u);
                        var f = ContactsFolder(s, mb, c.GetRouteValue("id") as string);
                        var ct = Parse(raw);
                        s.AddItem(f, ct, "id");
                        var key = Store.NewId();
                        ct["@odata.etag"] = $"W/\"{key}\"";
                        ct["changeKey"] = key;
                        ct["createdDateTime"] = ct["lastModifiedDateTime"] = Now();
                        ct["parentFolderId"] = f.Id;
                        return Json(ct, 201);
                    });
                });
                g.MapGet(route, (HttpContext c, string u) => Run(s, () =>
                {
                    var mb = s.User(u);
                    return Page(c, ContactsFolder(s, mb, c.GetRouteValue("id") as string).Items.Select(ct => Select(c, ct)));
                }));
            }
        }
    }

    static void AddAddress(InternetAddressList list, JToken recipient)
    {
        var e = recipient?["emailAddress"];
        var address = (string)e?["address"];
        if (string.IsNullOrWhiteSpace(address)) return;
        var name = (string)e["name"] ?? "";
        try { list.Add(new MailboxAddress(name, address)); }
        catch (ParseException) { list.Add(new MailboxAddress(name == "" ? address : name, "invalid@invalid")); } // e.g. an Exchange DN
    }

    /// <summary>The stored Graph message as MIME: headers, text or HTML body, file attachments.</summary>
    static byte[] Mime(JObject m)
    {
        // The MIME is rebuilt from a few JSON fields rather than kept from the source. Reply-to,
        // internet message headers and any attachment without contentBytes, such as an item
        // attachment, are left out, whereas Graph's $value returns the message's full MIME.
        var msg = new MimeMessage { Subject = (string)m["subject"] ?? "" };
        AddAddress(msg.From, m["from"]);
        foreach (var (key, list) in new[] { ("toRecipients", msg.To), ("ccRecipients", msg.Cc), ("bccRecipients", msg.Bcc) })
            foreach (var r in m[key] as JArray ?? new JArray()) AddAddress(list, r);
        if (DateTimeOffset.TryParse((string)m["sentDateTime"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date))
            msg.Date = date;
        var builder = new BodyBuilder();
        var content = (string)m["body"]?["content"] ?? "";
        if (string.Equals((string)m["body"]?["contentType"], "html", StringComparison.OrdinalIgnoreCase)) builder.HtmlBody = content;
        else builder.TextBody = content;
        foreach (var a in (m["attachments"] as JArray ?? new JArray()).OfType<JObject>())
        {
            var bytes = (string)a["contentBytes"];
            if (bytes == null) continue;
            var type = ContentType.TryParse((string)a["contentType"] ?? "", out var ct) ? ct : new ContentType("application", "octet-stream");
            builder.Attachments.Add((string)a["name"] ?? "attachment", Convert.FromBase64String(bytes), type);
        }
        msg.Body = builder.ToMessageBody();
        using var ms = new MemoryStream();
        msg.WriteTo(ms);
        return ms.ToArray();
    }
}
