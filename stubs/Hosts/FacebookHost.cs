// Stand-in for the Facebook Graph API (graph.facebook.com): a page lookup (id, name), text posts to
// /{page}/feed and photo posts to /{page}/photos. Every post is kept in memory as it was sent and
// listed at GET /{version}/{page}/feed, so a run can read what the program published.
using System.Collections.Concurrent;

namespace Stubs.Hosts;

public static class FacebookHost
{
    static readonly ConcurrentDictionary<string, ConcurrentQueue<object>> Posts = new();
    const string Version = "{version:regex(^v\\d+\\.\\d+$)}";

    public static WebApplication MapFacebookHost(this WebApplication app)
    {
        app.MapGet($"/{Version}/{{page}}", (string page, string? access_token) => string.IsNullOrWhiteSpace(access_token)
            ? Error() : Results.Ok(new { id = page, name = "Pagina " + page }));
        app.MapGet($"/{Version}/{{page}}/feed", (string page) => Results.Ok(new { data = Posts.GetValueOrDefault(page)?.ToArray() ?? [] }));
        app.MapPost($"/{Version}/{{page}}/{{kind:regex(^(feed|photos)$)}}", async (HttpRequest request, string page, string kind) =>
        {
            var form = await request.ReadFormAsync();
            if (string.IsNullOrWhiteSpace(form["access_token"])) return Error();
            var posts = Posts.GetOrAdd(page, _ => new());
            var postId = $"{page}_{posts.Count + 1}";
            var image = form.Files["source"];
            posts.Enqueue(new { id = postId, kind, message = (string?)(form["message"].FirstOrDefault() ?? form["caption"].FirstOrDefault()), image = image?.FileName, imageBytes = image?.Length ?? 0 });
            return kind == "feed" ? Results.Ok(new { id = postId }) : Results.Ok(new { id = postId.Split('_')[1], post_id = postId });
        }).DisableAntiforgery();
        return app;
    }

    static IResult Error() => Results.BadRequest(new { error = new { message = "Invalid OAuth access token.", type = "OAuthException", code = 190 } });
}
