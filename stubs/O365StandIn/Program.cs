// Stand-in for Microsoft 365: the OAuth token endpoint, the Graph v1.0/beta routes and the EWS operations the
// library calls, plus the connectivity probe; all state in memory. Started as
// O365StandIn --urls http://127.0.0.1:PORT --tenant T --client-id C --client-secret S --users a@x.test,b@x.test [--domain x.test] [--max-page-size N]
using Newtonsoft.Json.Linq;
using O365StandIn;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var cfg = builder.Configuration;
string Arg(string name) => cfg[name] ?? throw new ArgumentException($"--{name} is required");
var store = new Store(Arg("tenant"), Arg("client-id"), Arg("client-secret"), Arg("users"), cfg["domain"]);
if (int.TryParse(cfg["max-page-size"], out var maxPage)) Graph.MaxPage = maxPage;
var app = builder.Build();

// Every Graph and EWS route needs a token this server issued.
app.Use(async (ctx, next) =>
{
    var path = ctx.Request.Path.Value ?? "";
    if (path.Contains("/oauth2/", StringComparison.OrdinalIgnoreCase) || path == "/generate_204") { await next(); return; }
    var auth = ctx.Request.Headers.Authorization.ToString();
    bool ok;
    lock (store) ok = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && store.IsIssued(auth[7..].Trim());
    if (ok) await next();
    else await Graph.Error(401, "InvalidAuthenticationToken", "Access token is empty or invalid.").ExecuteAsync(ctx);
});

app.MapPost("/{tenant}/oauth2/v2.0/token", async (HttpContext ctx, string tenant) =>
{
    var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : FormCollection.Empty;
    IResult Fail(int status, string error, string description) =>
        Graph.Json(new JObject { ["error"] = error, ["error_description"] = description }, status);
    if (form["grant_type"] != "client_credentials") return Fail(400, "unsupported_grant_type", "Only client_credentials is supported.");
    if (!tenant.Equals(store.Tenant, StringComparison.OrdinalIgnoreCase)) return Fail(400, "invalid_client", $"Tenant '{tenant}' not found.");
    if (form["client_id"] != store.ClientId) return Fail(400, "invalid_client", $"Application '{form["client_id"]}' was not found in the tenant.");
    if (form["client_secret"] != store.ClientSecret) return Fail(401, "invalid_client", "Invalid client secret provided.");
    lock (store)
        return Graph.Json(new JObject { ["token_type"] = "Bearer", ["expires_in"] = 3599, ["access_token"] = store.IssueToken() });
});

app.MapGet("/generate_204", () => Results.StatusCode(204));
Graph.Map(app, store);
Ews.Map(app, store);
app.Run();
