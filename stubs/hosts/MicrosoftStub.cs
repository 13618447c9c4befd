// Stand-in for Microsoft's token endpoint (login.microsoftonline.com) and Microsoft Graph
// (graph.microsoft.com), under /me and /users/{id}: the user, mail folders, messages (create,
// move), calendars and events, contact folders and contacts, To Do lists and tasks.
// Stored items are written to graph/<mailbox>/{mail,calendars,contacts,todo}/<folder name>/<id>.json.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

static class MicrosoftStub
{
    private const string Tenant = "contoso", ClientId = "o365-client", ClientSecret = "o365-secret", RefreshToken = "o365-refresh", Mailbox = "bob@contoso.com";

    // Each folder collection: the kind of its items on disk, its name property and its item segment.
    private static readonly Dictionary<string, (string Kind, string NameProperty, string Items)> Collections = new()
    {
        ["mailFolders"] = ("mail", "displayName", "messages"),
        ["calendars"] = ("calendars", "name", "events"),
        ["contactFolders"] = ("contacts", "displayName", "contacts"),
        ["todo/lists"] = ("todo", "displayName", "tasks")
    };

    // Items posted outside a folder land in the default folder of their kind.
    private static readonly Dictionary<string, (string Kind, string Folder)> Defaults = new()
    {
        ["messages"] = ("mail", "Drafts"),
        ["events"] = ("calendars", "Calendar"),
        ["contacts"] = ("contacts", "Contacts")
    };

    public static void Map(WebApplication app, Tokens tokens, string folder)
    {
        var folders = new List<(string Kind, string Id, string Name)>
        {
            ("mail", "inbox", "Inbox"), ("mail", "drafts", "Drafts"),
            ("calendars", "calendar", "Calendar"), ("todo", "tasks", "Tasks")
        };
        var messageFiles = new Dictionary<string, string>();

        app.MapPost("/{tenant}/oauth2/v2.0/token", async (string tenant, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (tenant != Tenant)
                return Results.Json(new { error = "invalid_request", error_description = $"Tenant '{tenant}' not found." }, statusCode: 400);
            if (form["client_id"] != ClientId || form["client_secret"] != ClientSecret)
                return Results.Json(new { error = "invalid_client", error_description = "Invalid client secret provided." }, statusCode: 401);
            if (form["grant_type"] == "client_credentials" && form["scope"] == "https://graph.microsoft.com/.default")
                return tokens.Issue("microsoft", null);
            if (form["grant_type"] == "refresh_token" && form["refresh_token"] == RefreshToken)
                return tokens.Issue("microsoft", Mailbox);
            return Results.Json(new { error = "invalid_grant", error_description = "The refresh token is invalid." }, statusCode: 400);
        }).RequireHost("login.microsoftonline.com");

        app.Map("/v1.0/{**path}", async (string path, HttpContext context) =>
        {
            if (!tokens.Find(context.Request, "microsoft", out var account))
                return Error(401, "InvalidAuthenticationToken", "Access token validation failure.");
            // Query strings such as $filter, $select or $top are ignored here, so a folder list
            // always comes whole in one page; Graph applies them and pages long lists with
            // @odata.nextLink.
            var route = Regex.Match(path, "^(?:me|users/([^/]+))(?:/(.*))?$");
            string mailbox = route.Groups[1].Success ? Uri.UnescapeDataString(route.Groups[1].Value) : account;
            if (!route.Success || mailbox == null)
                return Error(400, "BadRequest", "/me request is only valid with delegated authentication flow.");
            if (!mailbox.Equals(Mailbox, StringComparison.OrdinalIgnoreCase))
                return Error(404, "ErrorInvalidUser", $"The requested user '{mailbox}' is invalid.");

            string rest = route.Groups[2].Value;
            bool isPost = HttpMethods.IsPost(context.Request.Method);
            var body = isPost ? await JsonNode.ParseAsync(context.Request.Body) : null;
            if (rest == "" && !isPost)
                return Results.Json(new { id = Mailbox, mail = Mailbox, userPrincipalName = Mailbox });

            lock (folders)
            {
                // Only an id is added to a posted item, which is echoed back as sent; Graph fills
                // in further properties such as createdDateTime.
                IResult Store(string kind, string folderName, JsonNode item)
                {
                    string id = Guid.NewGuid().ToString("N");
                    item["id"] = id;
                    string file = Path.Combine(folder, Mailbox, kind, folderName, id + ".json");
                    Tokens.Save(file, item.ToJsonString());
                    if (kind == "mail")
                        messageFiles[id] = file;
                    return Results.Json(item, statusCode: 201);
                }

                var collection = Regex.Match(rest, "^(mailFolders|calendars|contactFolders|todo/lists)(?:/([^/]+)/([A-Za-z]+))?$");
                if (collection.Success)
                {
                    var (kind, nameProperty, items) = Collections[collection.Groups[1].Value];
                    var ofKind = folders.Where(f => f.Kind == kind).ToList();
                    if (!collection.Groups[2].Success && !isPost)
                        return Results.Json(new { value = ofKind.Select(f => new Dictionary<string, string> { ["id"] = f.Id, [nameProperty] = f.Name }) });
                    if (!collection.Groups[2].Success)
                    {
                        string name = (string)body?[nameProperty];
                        if (string.IsNullOrWhiteSpace(name))
                            return Error(400, "ErrorInvalidRequest", $"The {nameProperty} is missing.");
                        if (ofKind.Any(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                            return Error(409, "ErrorFolderExists", "A folder with the specified name already exists.");
                        folders.Add((kind, Guid.NewGuid().ToString("N"), name));
                        return Results.Json(new Dictionary<string, string> { ["id"] = folders[^1].Id, [nameProperty] = name }, statusCode: 201);
                    }
                    var target = ofKind.FirstOrDefault(f => f.Id == collection.Groups[2].Value);
                    if (target.Id == null || collection.Groups[3].Value != items || !isPost)
                        return Error(404, "ErrorItemNotFound", "The specified object was not found in the store.");
                    return Store(kind, target.Name, body);
                }

                if (isPost && Defaults.TryGetValue(rest, out var into))
                    return Store(into.Kind, into.Folder, body);

                var move = Regex.Match(rest, "^messages/([^/]+)/move$");
                if (isPost && move.Success)
                {
                    var destination = folders.FirstOrDefault(f => f.Kind == "mail" && f.Id == (string)body["destinationId"]);
                    if (!messageFiles.TryGetValue(move.Groups[1].Value, out var file) || destination.Id == null)
                        return Error(404, "ErrorItemNotFound", "The specified object was not found in the store.");
                    string moved = Path.Combine(folder, Mailbox, "mail", destination.Name, Path.GetFileName(file));
                    Directory.CreateDirectory(Path.GetDirectoryName(moved));
                    File.Move(file, moved);
                    messageFiles[move.Groups[1].Value] = moved;
                    return Results.Json(JsonNode.Parse(File.ReadAllText(moved)), statusCode: 201);
                }
            }
            return Error(400, "BadRequest", $"Resource not found for the segment '{rest}'.");
        }).RequireHost("graph.microsoft.com");
    }

    private static IResult Error(int status, string code, string message)
    {
        return Results.Json(new { error = new { code, message } }, statusCode: status);
    }
}
