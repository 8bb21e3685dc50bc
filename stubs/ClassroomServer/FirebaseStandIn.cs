// Stands in for the Firebase services the classroom uses, on a loopback port:
//  - the Realtime Database REST API: GET/PUT/PATCH/DELETE /{path}.json on one JSON tree held in memory
//    (`null` for absent nodes, {".sv":"timestamp"} replaced by epoch milliseconds, empty nodes removed);
//  - a plain anonymous sign-in: identitytoolkit.googleapis.com/v1/accounts:signUp mints a uid and tokens,
//    securetoken.googleapis.com/v1/token refreshes them.
// Licence checks are refused: requests for promo_codes/, subscriptions/, teacher_codes/ and the root are
// dropped (connection closed, no HTTP answer), so the app behaves there exactly as when offline.
using System.Text;
using System.Text.Json.Nodes;

namespace ClassroomServer;

public sealed class FirebaseStandIn
{
    static readonly string[] Dropped = { "promo_codes", "subscriptions", "teacher_codes" };

    readonly WebApplication _app;
    readonly JsonObject _tree = new();
    readonly Dictionary<string, string> _refreshTokens = new(); // refresh token → uid

    /// <summary>The port it serves on (the one the system gave, when started on port 0).</summary>
    public int Port => new Uri(_app.Urls.Single()).Port;

    FirebaseStandIn(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        _app = builder.Build();
        _app.Urls.Add($"http://127.0.0.1:{port}");
        _app.Run(Handle);
    }

    /// <summary>Starts serving on 127.0.0.1:port (0 = a free port).</summary>
    public static FirebaseStandIn Start(int port = 0)
    {
        var server = new FirebaseStandIn(port);
        server._app.StartAsync().GetAwaiter().GetResult();
        return server;
    }

    async Task Handle(HttpContext ctx)
    {
        var req = ctx.Request;
        var path = req.Path.Value ?? "";
        var body = await new StreamReader(req.Body, Encoding.UTF8).ReadToEndAsync();

        try
        {
            if (req.Method == "POST" && path.EndsWith("/identitytoolkit.googleapis.com/v1/accounts:signUp"))
            {
                var (uid, refresh) = (NewId(28), NewId(40));
                lock (_refreshTokens) _refreshTokens[refresh] = uid;
                await Answer(ctx, 200, new JsonObject
                {
                    ["kind"] = "identitytoolkit#SignupNewUserResponse",
                    ["idToken"] = NewId(40), ["refreshToken"] = refresh, ["expiresIn"] = "3600", ["localId"] = uid,
                });
                return;
            }
            if (req.Method == "POST" && path.EndsWith("/securetoken.googleapis.com/v1/token"))
            {
                var form = System.Web.HttpUtility.ParseQueryString(body);
                var refresh = form["refresh_token"] ?? "";
                string? uid;
                lock (_refreshTokens)
                    if (form["grant_type"] != "refresh_token" || !_refreshTokens.TryGetValue(refresh, out uid)) uid = null;
                await Answer(ctx, uid is null ? 400 : 200, uid is null
                    ? new JsonObject { ["error"] = new JsonObject { ["code"] = 400, ["message"] = "INVALID_REFRESH_TOKEN" } }
                    : new JsonObject
                    {
                        ["expires_in"] = "3600", ["token_type"] = "Bearer",
                        ["id_token"] = NewId(40), ["refresh_token"] = refresh, ["user_id"] = uid,
                    });
                return;
            }

            if (!path.EndsWith(".json")) { await Answer(ctx, 404, new JsonObject { ["error"] = "Not Found" }); return; }
            var keys = path[..^".json".Length].Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (keys.Length == 0 || Dropped.Contains(keys[0]))
            {
                ctx.Abort(); // refused: no HTTP answer at all
                return;
            }

            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            JsonNode? result;
            lock (_tree)
            {
                switch (req.Method)
                {
                    case "GET":
                        result = Find(keys)?.DeepClone();
                        break;
                    case "PUT":
                        result = Resolve(JsonNode.Parse(body), now);
                        Set(keys, result?.DeepClone());
                        break;
                    case "PATCH":
                        result = Resolve(JsonNode.Parse(body), now);
                        foreach (var (k, v) in (JsonObject)result!)
                            Set(keys.Concat(k.Split('/', StringSplitOptions.RemoveEmptyEntries)).ToArray(), v?.DeepClone());
                        break;
                    case "DELETE":
                        Set(keys, null);
                        result = null;
                        break;
                    default:
                        result = new JsonObject { ["error"] = "Method not allowed" };
                        ctx.Response.StatusCode = 405;
                        break;
                }
            }
            await Answer(ctx, ctx.Response.StatusCode, result);
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or InvalidCastException)
        {
            await Answer(ctx, 400, new JsonObject { ["error"] = "Invalid data; couldn't parse JSON object." });
        }
    }

    static string NewId(int length) =>
        string.Concat(Enumerable.Range(0, (length + 31) / 32).Select(_ => Guid.NewGuid().ToString("N")))[..length];

    JsonNode? Find(string[] keys)
    {
        JsonNode? node = _tree;
        foreach (var k in keys) node = (node as JsonObject)?[k];
        return node;
    }

    /// <summary>Writes (or, with null, deletes) the node at keys; parents are created as needed and
    /// removed again when left empty.</summary>
    void Set(string[] keys, JsonNode? value)
    {
        var chain = new List<JsonObject> { _tree };
        for (int i = 0; i < keys.Length - 1; i++)
        {
            if (chain[^1][keys[i]] is not JsonObject child)
            {
                if (value is null) return;
                chain[^1][keys[i]] = child = new JsonObject();
            }
            chain.Add(child);
        }
        if (value is null) chain[^1].Remove(keys[^1]);
        else chain[^1][keys[^1]] = value;
        for (int i = chain.Count - 1; i > 0 && chain[i].Count == 0; i--)
            chain[i - 1].Remove(keys[i - 1]);
    }

    /// <summary>The value as stored: server timestamps filled in, nulls and empty objects dropped.</summary>
    static JsonNode? Resolve(JsonNode? node, long now)
    {
        if (node is not JsonObject obj) return node?.DeepClone();
        if (obj[".sv"] is JsonValue sv && sv.ToString() == "timestamp") return JsonValue.Create(now);
        var copy = new JsonObject();
        foreach (var (k, v) in obj)
            if (Resolve(v, now) is { } r) copy[k] = r;
        return copy.Count > 0 ? copy : null;
    }

    static Task Answer(HttpContext ctx, int status, JsonNode? json)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        return ctx.Response.WriteAsync(json?.ToJsonString() ?? "null");
    }
}
