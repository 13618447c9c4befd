// Stand-in for Google's OAuth token endpoint (oauth2.googleapis.com) and the Gmail API
// (gmail.googleapis.com): labels list and create, messages insert. Inserted messages are written
// to gmail/<account>/<label name>/<id>.eml under the data folder.
using System.Text;
using System.Text.Json.Nodes;

static class GoogleStub
{
    private const string ClientId = "gmail-client", ClientSecret = "gmail-secret", RefreshToken = "gmail-refresh", Account = "alice@gmail.com";

    public static void Map(WebApplication app, Tokens tokens, string folder)
    {
        var labels = new List<(string Id, string Name)> { ("INBOX", "INBOX"), ("SENT", "SENT"), ("DRAFT", "DRAFT") };

        app.MapPost("/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form["client_id"] != ClientId || form["client_secret"] != ClientSecret)
                return Results.Json(new { error = "invalid_client", error_description = "The OAuth client was not found." }, statusCode: 401);
            if (form["grant_type"] != "refresh_token" || form["refresh_token"] != RefreshToken)
                return Results.Json(new { error = "invalid_grant", error_description = "Bad Request" }, statusCode: 400);
            return tokens.Issue("google", Account);
        }).RequireHost("oauth2.googleapis.com");

        var gmail = app.MapGroup("/gmail/v1/users/me").RequireHost("gmail.googleapis.com");
        gmail.AddEndpointFilter(async (context, next) => !tokens.Find(context.HttpContext.Request, "google", out _)
            ? Error(401, "Request had invalid authentication credentials. Expected OAuth 2 access token.", "UNAUTHENTICATED")
            : await next(context));

        gmail.MapGet("/labels", () =>
        {
            lock (labels)
                return Results.Json(new { labels = labels.Select(l => new { id = l.Id, name = l.Name }).ToArray() });
        });

        gmail.MapPost("/labels", async (HttpRequest request) =>
        {
            string name = (string)(await JsonNode.ParseAsync(request.Body))["name"];
            lock (labels)
            {
                if (string.IsNullOrWhiteSpace(name) || labels.Any(l => l.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    return Error(409, "Label name exists or conflicts", "ALREADY_EXISTS");
                labels.Add(($"Label_{labels.Count}", name));
                return Results.Json(new { id = labels[^1].Id, name });
            }
        });

        gmail.MapPost("/messages/insert", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body);
            string raw = ((string)body["raw"] ?? "").Replace('-', '+').Replace('_', '/');
            byte[] message = Convert.FromBase64String(raw.PadRight(raw.Length + (4 - raw.Length % 4) % 4, '='));
            string id = Guid.NewGuid().ToString("N").Substring(0, 16);
            var labelIds = body["labelIds"]?.AsArray().Select(l => (string)l).ToArray() ?? new[] { "INBOX" };
            string[] names;
            lock (labels)
                names = labelIds.Select(l => labels.FirstOrDefault(x => x.Id == l).Name).ToArray();
            if (names.Contains(null))
                return Error(400, "Invalid label: " + labelIds[Array.IndexOf(names, null)], "INVALID_ARGUMENT");
            foreach (var name in names)
                Tokens.Save(Path.Combine(folder, Account, name, id + ".eml"), Encoding.UTF8.GetString(message));
            return Results.Json(new { id, threadId = id, labelIds });
        });
    }

    private static IResult Error(int code, string message, string status)
    {
        return Results.Json(new { error = new { code, message, status } }, statusCode: code);
    }
}
