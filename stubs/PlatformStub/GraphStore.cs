// Stand-in for the Graph API's object model (graph.facebook.com): a store of nodes (id, type, fields, parent,
// creating application) with per-type edges, POST/DELETE handlers and computed fields, the `fields=` syntax
// (nested `{...}` and `.modifier(arg)`), the error envelope, and who may see what (a token reaches a node when
// its subject - a user or a Page - is the node or one of its ancestors). GraphHost routes every call here.
//
// Other Graph stand-ins (e.g. ads) reach the same store with GraphStore.Of(world) and register their own types:
// store.OnGet(type, edge, handler), store.OnPost(type, edge or "", handler), store.OnDelete(type, handler),
// store.Field(type, name, renderer). Types already here: "user" (seed user; parent of its Pages), "page",
// "post", "photo", "video", "story", "ig_user" (parent: its Page), "ig_container", "ig_media".
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace PlatformStub;

public sealed class GraphNode
{
    public required string Id { get; init; }
    public required string Type { get; init; }
    /// The owning node (a post's Page, a media's IG user, a Page's user); access is granted down this chain.
    public string? Parent { get; set; }
    /// Id of the application that created the node; null for nodes that exist on their own (users, Pages).
    public string? App { get; init; }
    public JsonObject Fields { get; init; } = new();
    public DateTime Created { get; init; } = DateTime.UtcNow;
    /// Order of creation.
    public long Seq { get; init; }

    public string? Str(string field) => Fields[field]?.ToString();
    public long Num(string field) => Fields[field] is JsonValue v && long.TryParse(v.ToJsonString(), out var n) ? n : 0;
}

/// One field of a `fields=` list: name, modifiers such as summary(true) or type(large), nested fields.
public sealed record FieldSpec(string Name, IReadOnlyDictionary<string, string> Mods, IReadOnlyList<FieldSpec>? Sub)
{
    public static IReadOnlyList<FieldSpec> Parse(string? text)
    {
        var i = 0;
        return ParseList(text ?? "", ref i);
    }

    private static List<FieldSpec> ParseList(string s, ref int i)
    {
        var list = new List<FieldSpec>();
        while (i < s.Length && s[i] != '}')
        {
            var start = i;
            while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_')) i++;
            var name = s[start..i];
            var mods = new Dictionary<string, string>();
            List<FieldSpec>? sub = null;
            while (i < s.Length && (s[i] == '.' || s[i] == '{'))
            {
                if (s[i++] == '{') { sub = ParseList(s, ref i); i++; continue; }
                var open = s.IndexOf('(', i);
                var close = open < 0 ? -1 : s.IndexOf(')', open);
                if (close < 0) { i = s.Length; break; }
                mods[s[i..open]] = s[(open + 1)..close];
                i = close + 1;
            }
            if (name.Length > 0) list.Add(new FieldSpec(name, mods, sub));
            if (i < s.Length && s[i] != '}') i++;
        }
        return list;
    }
}

/// One Graph call: the caller's grant and application, the query and form arguments, uploaded files.
public sealed class GraphCall
{
    public required GraphStore Store { get; init; }
    public required SignIn.Grant Caller { get; init; }
    public required string Token { get; init; }
    public required Dictionary<string, string> Args { get; init; }
    public Dictionary<string, (byte[] Bytes, string ContentType)> Files { get; init; } = new();

    public string? this[string name] => Args.TryGetValue(name, out var v) ? v : null;
    public string? AppId => Store.AppOf(Token);
    public IReadOnlyList<FieldSpec> Fields => FieldSpec.Parse(this["fields"]);

    /// Null when the token's grant holds the permission, else Graph's (#10) error.
    public IResult? Need(string permission) => Store.Scopes(Caller).Contains(permission) ? null
        : GraphStore.Error(10, $"(#10) This endpoint requires the '{permission}' permission.");
}

public delegate IResult GraphHandler(GraphCall call, GraphNode node);
public delegate JsonNode? GraphField(GraphCall call, GraphNode node, FieldSpec spec);

public sealed class GraphStore
{
    private static readonly ConditionalWeakTable<World, GraphStore> Stores = new();
    private readonly Dictionary<string, GraphNode> _nodes = new();
    private readonly Dictionary<(string, string), GraphHandler> _gets = new(), _posts = new();
    private readonly Dictionary<string, GraphHandler> _deletes = new();
    private readonly Dictionary<(string, string), GraphField> _fields = new();
    private readonly Dictionary<string, string> _tokenApps = new();
    private readonly Dictionary<string, SortedSet<string>> _granted = new();
    private readonly Dictionary<string, (byte[] Bytes, string ContentType)> _files = new();
    private long _seq;

    private GraphStore(World world) => World = world;

    /// The Graph store of a world (one per stand-in instance).
    public static GraphStore Of(World world) => Stores.GetValue(world, w => new GraphStore(w));

    public World World { get; }
    public SignIn SignIn => World.SignIn("facebook");

    public void OnGet(string type, string edge, GraphHandler handler) => _gets[(type, edge)] = handler;
    /// edge "" = a POST to the node itself.
    public void OnPost(string type, string edge, GraphHandler handler) => _posts[(type, edge)] = handler;
    public void OnDelete(string type, GraphHandler handler) => _deletes[type] = handler;
    public void Field(string type, string name, GraphField renderer) => _fields[(type, name)] = renderer;

    // ----- nodes -----

    public GraphNode Add(string type, string? parent, JsonObject fields, string? id = null, string? app = null, DateTime? created = null)
    {
        var node = new GraphNode
        {
            Id = id ?? World.NewId(), Type = type, Parent = parent, App = app, Fields = fields,
            Created = created ?? DateTime.UtcNow, Seq = ++_seq,
        };
        _nodes[node.Id] = node;
        return node;
    }

    public GraphNode? Get(string? id) => id is not null && _nodes.TryGetValue(id, out var n) ? n : null;

    /// Children of one type, newest first.
    public IEnumerable<GraphNode> Children(string parentId, string type) => _nodes.Values
        .Where(n => n.Parent == parentId && n.Type == type)
        .OrderByDescending(n => n.Created).ThenByDescending(n => n.Seq);

    /// Removes a node with everything under it.
    public void Remove(string id)
    {
        _nodes.Remove(id);
        foreach (var child in _nodes.Values.Where(n => n.Parent == id).ToList()) Remove(child.Id);
    }

    /// Whether a token naming `subject` may see the node: the subject is the node or one of its ancestors;
    /// a Page token also acts for the Page's owner in the owner's ad accounts.
    public bool Reaches(string subject, GraphNode node)
    {
        var owner = Get(subject) is { Type: "page" } page ? page.Parent : null;
        for (var n = node; n is not null; n = Get(n.Parent))
            if (n.Id == subject || (n.Type == "adaccount" && n.Parent == owner)) return true;
        return false;
    }

    /// Keeps uploaded bytes and returns the CDN address that serves them.
    public string Keep((byte[] Bytes, string ContentType) file)
    {
        var name = World.NewId();
        _files[name] = file;
        return $"https://scontent.xx.fbcdn.net/v/{name}";
    }

    public (byte[] Bytes, string ContentType)? Kept(string name) => _files.TryGetValue(name, out var f) ? f : null;

    // ----- applications, tokens, permissions -----

    public JsonObject? App(string? appId) =>
        (World.Section("facebook")["apps"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(a => (string?)a["id"] == appId);

    public string? AppOf(string token) => _tokenApps.GetValueOrDefault(token);

    /// Records a token as issued to an application; a user's grants add up across consents, as Facebook's do.
    public void Issued(SignIn.Grant grant, string appId, bool userConsent)
    {
        _tokenApps[grant.AccessToken] = appId;
        if (!userConsent) return;
        if (!_granted.TryGetValue(grant.UserId, out var set)) _granted[grant.UserId] = set = new SortedSet<string>();
        set.UnionWith(Split(grant.Scope));
    }

    /// The permissions a token holds: a user's accumulated grants, or a Page token's own scope.
    public ISet<string> Scopes(SignIn.Grant grant) =>
        _granted.TryGetValue(grant.UserId, out var set) ? set : new SortedSet<string>(Split(grant.Scope));

    private static string[] Split(string scope) => scope.Split([',', ' '], StringSplitOptions.RemoveEmptyEntries);

    // ----- calls -----

    /// Answers GET/POST/DELETE on /{id} and /{id}/{edge} ("me" = the token's subject).
    public IResult Handle(GraphCall call, string method, string id, string? edge)
    {
        var node = Get(id == "me" ? call.Caller.UserId : id);
        if (node is null || !Reaches(call.Caller.UserId, node)) return Unsupported(method, id);
        if (edge is null)
            return method switch
            {
                "GET" => Results.Json(Render(call, node, call.Fields)),
                "POST" => _posts.TryGetValue((node.Type, ""), out var post) ? post(call, node) : Unsupported(method, id),
                _ => _deletes.TryGetValue(node.Type, out var delete) ? delete(call, node) : DeleteCreated(call, node),
            };
        var table = method == "GET" ? _gets : _posts;
        return table.TryGetValue((node.Type, edge), out var handler) ? handler(call, node)
            : Error(100, $"(#100) Tried accessing nonexisting field ({edge}) on node type ({node.Type})");
    }

    /// The default DELETE: an application may delete what it created, and only that.
    public IResult DeleteCreated(GraphCall call, GraphNode node)
    {
        if (node.App is null) return Unsupported("DELETE", node.Id);
        if (node.App != call.AppId)
            return Error(200, "(#200) This object wasn't created by the calling application, so it can't be deleted by it.");
        Remove(node.Id);
        return Results.Json(new { success = true });
    }

    /// The node with the requested fields (id always); without `fields`, its id and name.
    public JsonObject Render(GraphCall call, GraphNode node, IReadOnlyList<FieldSpec> fields)
    {
        if (fields.Count == 0) fields = FieldSpec.Parse("id,name");
        var o = new JsonObject();
        foreach (var spec in fields)
        {
            if (spec.Name == "id" || o.ContainsKey(spec.Name)) continue;
            var value = _fields.TryGetValue((node.Type, spec.Name), out var renderer) ? renderer(call, node, spec)
                : Pick(node.Fields[spec.Name], spec.Sub);
            if (value is not null) o[spec.Name] = value;
        }
        o["id"] = node.Id;
        return o;
    }

    /// An edge answer: {"data":[...]} of the nodes rendered with the call's fields, up to `limit`.
    public IResult List(GraphCall call, IEnumerable<GraphNode> nodes)
    {
        var limit = int.TryParse(call["limit"], out var l) ? l : 25;
        var fields = call.Fields;
        return Results.Json(new JsonObject { ["data"] = new JsonArray(nodes.Take(limit).Select(n => (JsonNode)Render(call, n, fields)).ToArray()) });
    }

    /// A copy of a value cut down to the nested fields asked for; for {"data":...} values the fields apply inside data.
    public static JsonNode? Pick(JsonNode? value, IReadOnlyList<FieldSpec>? sub)
    {
        if (value is null || sub is null || value is not JsonObject o) return value?.DeepClone();
        if (o["data"] is JsonNode data && sub.All(s => s.Name != "data"))
        {
            var copy = (JsonObject)o.DeepClone();
            copy["data"] = data is JsonArray items ? new JsonArray(items.Select(i => Pick(i, sub)).ToArray()) : Pick(data, sub);
            return copy;
        }
        var picked = new JsonObject();
        foreach (var s in sub)
            if (o[s.Name] is JsonNode v) picked[s.Name] = Pick(v, s.Sub);
        return picked;
    }

    // ----- answers -----

    /// Graph's error envelope, HTTP 400.
    public static IResult Error(int code, string message, int? subcode = null, string type = "OAuthException")
    {
        var error = new JsonObject { ["message"] = message, ["type"] = type, ["code"] = code };
        if (subcode is not null) error["error_subcode"] = subcode;
        return Results.Json(new JsonObject { ["error"] = error }, statusCode: 400);
    }

    /// 100/33: the object is unknown, out of the token's reach, or does not take this method.
    public static IResult Unsupported(string method, string id) => Error(100,
        $"Unsupported {method.ToLowerInvariant()} request. Object with ID '{id}' does not exist, cannot be loaded due to missing permissions, or does not support this operation.",
        33, "GraphMethodException");

    public static string Time(DateTime t) => t.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'+0000'");

    /// Whether Graph could fetch a media URL: the media bucket holds its path.
    public bool Fetchable(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme is "http" or "https" && World.MediaPath(u.AbsolutePath) is not null;
}
