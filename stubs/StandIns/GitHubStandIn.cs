// Stand-in for the GitHub REST API as 046 (GitHubPlugin, its typed handlers, GitHubIssueClient)
// calls it. Not the real server: repositories, issues, pull requests, comments and labels live in
// memory. A repository comes into being with its first issue or pull request (the project never
// creates one). Every call but /rate_limit needs a bearer token; any token is accepted. The plugin
// calls absolute paths (/repos/…) whatever path its base URL has, so this group sits at the root.
// - GET /rate_limit; GET /user (the login tied to the token, `token` or `Bearer` scheme; a token first
//   seen gets the next login, user1, user2, …)
// - GET /user/repos, /users/{owner}/repos; GET /repos/{o}/{r}
// - GET /repos/{o}/{r}/issues|pulls (state, per_page, page), …/issues|pulls/{n}
// - POST /repos/{o}/{r}/issues {title,body,labels}, …/pulls {title,head,base,body}
// - POST …/issues/{n}/comments {body}, …/issues/{n}/labels {labels}; GET …/issues/{n}/comments
// - PATCH …/issues/{n}, …/pulls/{n} {state,title,body}
// - GET /search/issues|repositories?q= (words, repo:, user:, state:, is:issue|pr, label:)
// Settings: Plugins:GitHub:ApiBaseUrl=http://127.0.0.1:{port}; the PAT is the plugin credential
// personalAccessToken (PUT /api/plugins/github/credentials).
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ValraVan.StandIns;

public static class GitHubStandIn
{
    private sealed class Repo(string owner, string name, int id)
    {
        public string Owner { get; } = owner;
        public string Name { get; } = name;
        public int Id { get; } = id;
        public DateTime Updated { get; set; } = DateTime.UtcNow;
        public List<JsonObject> Items { get; } = [];
        public Dictionary<int, List<JsonObject>> Comments { get; } = [];
    }

    public static void MapGitHub(this WebApplication app)
    {
        var repos = new ConcurrentDictionary<string, Repo>(StringComparer.OrdinalIgnoreCase);
        var ids = 0;
        var calls = 0;
        // Any bearer token passes; GitHub answers 401 to a token it does not know.
        var gh = app.MapGroup("").AddEndpointFilter((context, next) =>
        {
            Interlocked.Increment(ref calls);
            return next(context);
        }).RequireBearer(Results.Json(new { message = "Requires authentication" }, statusCode: 401));

        Repo? Find(string o, string r) => repos.TryGetValue($"{o}/{r}", out var repo) ? repo : null;
        Repo Ensure(string o, string r) => repos.GetOrAdd($"{o}/{r}", _ => new Repo(o, r, Interlocked.Increment(ref ids)));
        IResult NotFound() => Results.Json(new { message = "Not Found" }, statusCode: 404);

        app.MapGet("/rate_limit", () =>
        {
            // One counter serves every token and never resets, and no call is refused when
            // remaining reaches zero; GitHub counts per user, refuses calls past the limit and
            // resets at the reported time.
            var core = new JsonObject { ["limit"] = 5000, ["used"] = calls, ["remaining"] = 5000 - calls, ["reset"] = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() };
            return Results.Json(new JsonObject { ["resources"] = new JsonObject { ["core"] = core }, ["rate"] = core.DeepClone() });
        });
        var logins = new Dictionary<string, string>();
        app.MapGet("/user", (HttpRequest request) =>
        {
            var header = request.Headers.Authorization.ToString();
            // The login comes from the order in which tokens are first seen, not from an account;
            // GitHub returns the account that owns the token.
            var token = header.StartsWith("token ", StringComparison.Ordinal) ? header[6..] : StandInServer.Bearer(request);
            if (string.IsNullOrEmpty(token)) return Results.Json(new { message = "Requires authentication" }, statusCode: 401);
            lock (logins)
                return Results.Json(new { login = logins.TryGetValue(token, out var login) ? login : logins[token] = $"user{logins.Count + 1}" });
        });

        // Every repository of every owner is listed, whoever calls; GitHub lists only those the
        // authenticated user can reach.
        gh.MapGet("/user/repos", (int? per_page, int? page) => Page(repos.Values.OrderByDescending(r => r.Updated).Select(RepoJson), per_page, page));
        gh.MapGet("/users/{owner}/repos", (string owner, int? per_page, int? page) =>
            Page(repos.Values.Where(r => r.Owner.Equals(owner, StringComparison.OrdinalIgnoreCase)).OrderByDescending(r => r.Updated).Select(RepoJson), per_page, page));
        gh.MapGet("/repos/{o}/{r}", (string o, string r) => Find(o, r) is { } repo ? Results.Json(RepoJson(repo)) : NotFound());

        IResult List(string o, string r, bool pullsOnly, string? state, int? perPage, int? page)
        {
            if (Find(o, r) is not { } repo) return NotFound();
            lock (repo)
                return Page(repo.Items.Where(i => (!pullsOnly || i["pull_request"] is not null)
                        && (state is "all" || (string?)i["state"] == (state ?? "open")))
                    .OrderByDescending(i => (int)i["number"]!).Select(i => i.DeepClone()), perPage, page);
        }
        gh.MapGet("/repos/{o}/{r}/issues", (string o, string r, string? state, int? per_page, int? page) => List(o, r, false, state, per_page, page));
        gh.MapGet("/repos/{o}/{r}/pulls", (string o, string r, string? state, int? per_page, int? page) => List(o, r, true, state, per_page, page));

        JsonObject? Item(Repo repo, int n, bool pull) =>
            repo.Items.FirstOrDefault(i => (int)i["number"]! == n && (!pull || i["pull_request"] is not null));
        IResult Read(string o, string r, int n, bool pull)
        {
            if (Find(o, r) is not { } repo) return NotFound();
            lock (repo) return Item(repo, n, pull) is { } item ? Results.Json(item.DeepClone()) : NotFound();
        }
        gh.MapGet("/repos/{o}/{r}/issues/{n:int}", (string o, string r, int n) => Read(o, r, n, false));
        gh.MapGet("/repos/{o}/{r}/pulls/{n:int}", (string o, string r, int n) => Read(o, r, n, true));

        async Task<IResult> Create(string o, string r, HttpRequest request, bool pull)
        {
            if (await JsonNode.ParseAsync(request.Body) is not JsonObject body || string.IsNullOrWhiteSpace((string?)body["title"]))
                return Results.Json(new { message = "Validation Failed", errors = new[] { new { field = "title", code = "missing_field" } } }, statusCode: 422);
            // A repository that does not exist is created here; GitHub answers 404 instead.
            var repo = Ensure(o, r);
            JsonObject item;
            lock (repo)
            {
                var number = repo.Items.Count + 1;
                var now = DateTime.UtcNow.ToString("O");
                item = new JsonObject
                {
                    ["id"] = Interlocked.Increment(ref ids),
                    ["number"] = number,
                    ["title"] = (string?)body["title"],
                    ["body"] = (string?)body["body"] ?? "",
                    ["state"] = "open",
                    ["labels"] = new JsonArray((body["labels"] as JsonArray ?? []).Select(l => (JsonNode)new JsonObject { ["name"] = (string?)l }).ToArray()),
                    ["comments"] = 0,
                    ["user"] = new JsonObject { ["login"] = o },
                    ["created_at"] = now,
                    ["updated_at"] = now,
                    ["url"] = $"{Base(request)}/repos/{o}/{r}/issues/{number}",
                    ["html_url"] = $"{Base(request)}/{o}/{r}/{(pull ? "pull" : "issues")}/{number}",
                };
                // Head and base are stored as given; GitHub checks that both branches exist and
                // differ, and answers 422 otherwise.
                if (pull)
                {
                    item["head"] = new JsonObject { ["ref"] = (string?)body["head"] };
                    item["base"] = new JsonObject { ["ref"] = (string?)body["base"] };
                    item["pull_request"] = new JsonObject { ["url"] = $"{Base(request)}/repos/{o}/{r}/pulls/{number}" };
                }
                repo.Items.Add(item);
                repo.Updated = DateTime.UtcNow;
            }
            return Results.Json(item.DeepClone(), statusCode: 201);
        }
        gh.MapPost("/repos/{o}/{r}/issues", (string o, string r, HttpRequest request) => Create(o, r, request, false));
        gh.MapPost("/repos/{o}/{r}/pulls", (string o, string r, HttpRequest request) => Create(o, r, request, true));

        async Task<IResult> Update(string o, string r, int n, HttpRequest request, bool pull)
        {
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? [];
            if (Find(o, r) is not { } repo) return NotFound();
            lock (repo)
            {
                if (Item(repo, n, pull) is not { } item) return NotFound();
                if ((string?)body["state"] is { } state and not ("open" or "closed"))
                    return Results.Json(new { message = "Validation Failed", errors = new[] { new { field = "state", code = "invalid" } } }, statusCode: 422);
                foreach (var key in new[] { "state", "title", "body" })
                    if (body[key] is { } value) item[key] = value.DeepClone();
                item["updated_at"] = DateTime.UtcNow.ToString("O");
                return Results.Json(item.DeepClone());
            }
        }
        gh.MapMethods("/repos/{o}/{r}/issues/{n:int}", ["PATCH"], (string o, string r, int n, HttpRequest request) => Update(o, r, n, request, false));
        gh.MapMethods("/repos/{o}/{r}/pulls/{n:int}", ["PATCH"], (string o, string r, int n, HttpRequest request) => Update(o, r, n, request, true));

        gh.MapPost("/repos/{o}/{r}/issues/{n:int}/comments", async (string o, string r, int n, HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject;
            if (string.IsNullOrEmpty((string?)body?["body"]))
                return Results.Json(new { message = "Validation Failed", errors = new[] { new { field = "body", code = "missing_field" } } }, statusCode: 422);
            if (Find(o, r) is not { } repo) return NotFound();
            lock (repo)
            {
                if (Item(repo, n, false) is not { } item) return NotFound();
                var comment = new JsonObject
                {
                    ["id"] = Interlocked.Increment(ref ids),
                    ["body"] = (string?)body!["body"],
                    ["user"] = new JsonObject { ["login"] = o },
                    ["created_at"] = DateTime.UtcNow.ToString("O"),
                    ["html_url"] = $"{Base(request)}/{o}/{r}/issues/{n}#issuecomment-{ids}",
                };
                (repo.Comments.TryGetValue(n, out var list) ? list : repo.Comments[n] = []).Add(comment);
                item["comments"] = repo.Comments[n].Count;
                return Results.Json(comment.DeepClone(), statusCode: 201);
            }
        });
        gh.MapGet("/repos/{o}/{r}/issues/{n:int}/comments", (string o, string r, int n) =>
        {
            if (Find(o, r) is not { } repo) return NotFound();
            lock (repo)
                return Results.Json(new JsonArray((repo.Comments.GetValueOrDefault(n) ?? []).Select(c => c.DeepClone()).ToArray()));
        });

        gh.MapPost("/repos/{o}/{r}/issues/{n:int}/labels", async (string o, string r, int n, HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject;
            if (Find(o, r) is not { } repo) return NotFound();
            lock (repo)
            {
                if (Item(repo, n, false) is not { } item) return NotFound();
                var labels = (JsonArray)item["labels"]!;
                foreach (var name in (body?["labels"] as JsonArray ?? []).Select(l => (string?)l))
                    if (name is not null && labels.All(l => (string?)l!["name"] != name))
                        labels.Add(new JsonObject { ["name"] = name });
                return Results.Json(labels.DeepClone());
            }
        });

        gh.MapGet("/search/{type}", (string type, string? q, int? per_page, int? page) =>
        {
            var terms = Regex.Matches(q ?? "", "\\S+:\"[^\"]*\"|\"[^\"]*\"|\\S+").Select(m => m.Value).ToList();
            string? Qualifier(string name) => terms.FirstOrDefault(t => t.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))?[(name.Length + 1)..].Trim('"');
            var words = terms.Where(t => !Regex.IsMatch(t, "^[a-z]+:")).Select(t => t.Trim('"')).ToList();
            bool Matches(string text) => words.All(w => text.Contains(w, StringComparison.OrdinalIgnoreCase));
            var scope = repos.Values.Where(repo => (Qualifier("repo") is not { } name || $"{repo.Owner}/{repo.Name}".Equals(name, StringComparison.OrdinalIgnoreCase))
                && (Qualifier("user") is not { } user || repo.Owner.Equals(user, StringComparison.OrdinalIgnoreCase)));
            List<JsonNode> hits = type switch
            {
                "repositories" => scope.Where(repo => Matches(repo.Name)).Select(RepoJson).ToList<JsonNode>(),
                "issues" => scope.SelectMany(repo => { lock (repo) return repo.Items.Select(i => i.DeepClone()).ToList(); })
                    .Where(i => Matches($"{i["title"]} {i["body"]}")
                        && (Qualifier("state") is not { } s || (string?)i["state"] == s)
                        && (Qualifier("is") is not { } kind || (kind == "pr") == (i["pull_request"] is not null))
                        && (Qualifier("label") is not { } label || i["labels"]!.AsArray().Any(l => (string?)l!["name"] == label)))
                    .ToList(),
                _ => [],
            };
            return Results.Json(new JsonObject
            {
                ["total_count"] = hits.Count,
                ["incomplete_results"] = false,
                ["items"] = PageItems(hits, per_page, page),
            });
        });
    }

    private static string Base(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    private static JsonObject RepoJson(Repo repo) => new()
    {
        ["id"] = repo.Id,
        ["name"] = repo.Name,
        ["full_name"] = $"{repo.Owner}/{repo.Name}",
        ["owner"] = new JsonObject { ["login"] = repo.Owner },
        ["private"] = false,
        ["open_issues_count"] = repo.Items.Count(i => (string?)i["state"] == "open"),
        ["updated_at"] = repo.Updated.ToString("O"),
    };

    /// <summary>
    /// No Link header is sent, so a client cannot find the next page that way; GitHub adds one to
    /// paged answers.
    /// </summary>
    private static IResult Page(IEnumerable<JsonNode> items, int? perPage, int? page) => Results.Json(PageItems(items, perPage, page));

    /// <summary>Page <paramref name="page"/> (from 1) of <paramref name="perPage"/> items (default 30, at most 100).</summary>
    private static JsonArray PageItems(IEnumerable<JsonNode> items, int? perPage, int? page)
    {
        var size = Math.Clamp(perPage ?? 30, 1, 100);
        return new JsonArray(items.Skip((Math.Max(page ?? 1, 1) - 1) * size).Take(size).ToArray());
    }
}
