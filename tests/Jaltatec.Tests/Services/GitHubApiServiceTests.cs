using System.Net;
using Jaltatec.Core.GitHub;
using Xunit;

namespace Jaltatec.Tests.Services;

public sealed class GitHubApiServiceTests
{
    /// <summary>
    /// A search hit with a "pull_request" object is read as a pull request. Its repository "o/r"
    /// comes from repository_url.
    /// </summary>
    private const string Item = """
        {"id":7,"number":42,"title":"Fix it","html_url":"https://github.com/o/r/pull/42","repository_url":"https://api.github.com/repos/o/r",
         "user":{"login":"ana"},"pull_request":{},"draft":true,"comments":3,"updated_at":"2025-01-02T03:04:05Z","labels":[{"name":"bug"}]}
        """;

    /// <summary>
    /// The reset header is in Unix seconds.
    /// </summary>
    private static HttpResponseMessage WithRate(HttpResponseMessage response, int remaining)
    {
        response.Headers.Add("X-RateLimit-Remaining", remaining.ToString());
        response.Headers.Add("X-RateLimit-Reset", "1735787045");
        return response;
    }

    [Fact]
    public async Task FetchesThePersonalPullRequestsAndIssuesWithRateLimit()
    {
        // The pull request search is told apart from the issue search by "is:pr" in its encoded
        // query.
        var handler = new StubHandler(request => request.RequestUri!.AbsolutePath switch
        {
            "/user" => WithRate(StubHandler.Json("""{"login":"ana"}"""), 4999),
            "/search/issues" when request.RequestUri.Query.Contains("is%3Apr") =>
                WithRate(StubHandler.Json($$"""{"total_count":31,"items":[{{Item}}]}"""), 29),
            "/search/issues" => WithRate(StubHandler.Json("""{"total_count":0,"items":[]}"""), 28),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound)
        });
        // As the coordinator creates it; the handler answers in place of api.github.com.
        var service = new GitHubApiService(new HttpClient(handler));

        var snapshot = await service.FetchAsync(
            new GitHubOptions { PersonalFilter = GitHubPersonalFilter.Authored, IncludeDrafts = false, MaxItemsPerTab = 5 },
            "secret", CancellationToken.None);

        Assert.Equal("ana", snapshot.AuthenticatedUser);
        // The total comes from total_count (31), even though only one item is returned.
        Assert.Equal(31, snapshot.TotalPullRequests);
        var pull = Assert.Single(snapshot.PullRequests);
        Assert.Equal(("o/r", "ana", true, true, 42), (pull.RepositoryFullName, pull.Author, pull.IsPullRequest, pull.IsDraft, pull.Number));
        Assert.Empty(snapshot.Issues);
        // The expected value is the issue search's 28, not 4999 from /user or 29 from the pull
        // request search.
        Assert.Equal(28, snapshot.RateLimitRemaining);
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1735787045), snapshot.RateLimitResetAt);

        // Request 0 is /user and request 1 is the pull request search. The filter uses the login
        // it returned, and MaxItemsPerTab becomes per_page.
        var search = Uri.UnescapeDataString(handler.Requests[1].Request.RequestUri!.Query);
        Assert.Contains("author:ana", search);
        Assert.Contains("draft:false", search);
        Assert.Contains("per_page=5", search);
        Assert.Equal("secret", handler.Requests[1].Request.Headers.Authorization!.Parameter);
        // Without a base address the service calls api.github.com.
        Assert.Equal("api.github.com", handler.Requests[0].Request.RequestUri!.Host);
    }

    [Fact]
    public async Task ErrorsBecomeTheCodesTheWidgetReads()
    {
        static async Task<string> Code(Func<HttpRequestMessage, HttpResponseMessage> answer, Func<GitHubApiService, Task> call)
        {
            var service = new GitHubApiService(new HttpClient(new StubHandler(answer)), "http://127.0.0.1:9");
            return (await Assert.ThrowsAsync<GitHubServiceException>(() => call(service))).ErrorCode;
        }

        Assert.Equal("auth.invalid", await Code(_ => new HttpResponseMessage(HttpStatusCode.Unauthorized), s => s.ValidateTokenAsync("bad")));
        // 403 with zero remaining counts as a rate limit, not a bad token.
        Assert.Equal("rate.limit", await Code(_ => WithRate(new HttpResponseMessage(HttpStatusCode.Forbidden), 0), s => s.ValidateTokenAsync("t")));
        // A body that is not JSON gives http.invalid.
        Assert.Equal("http.invalid", await Code(_ => StubHandler.Json("<html>"), s => s.ListUserRepositoriesAsync("t", default)));
        Assert.Equal("http.network", await Code(_ => throw new HttpRequestException("down"), s => s.SearchRepositoriesAsync("jal", null, default)));

        // Selected repositories: an unreachable one is reported beside the others' items, and
        // when none is reachable the fetch fails naming them.
        var options = new GitHubOptions { Scope = GitHubScope.SelectedRepositories, Repositories = ["o/r", "o/gone"] };
        // /repos/o/gone falls to 404, which makes it the unreachable repository.
        var handler = new StubHandler(request => request.RequestUri!.AbsolutePath switch
        {
            "/repos/o/r" => StubHandler.Json("{}"),
            "/search/issues" => StubHandler.Json($$"""{"total_count":1,"items":[{{Item}}]}"""),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound)
        });
        var snapshot = await new GitHubApiService(new HttpClient(handler), "http://127.0.0.1:9").FetchAsync(options, null, default);
        Assert.Equal(["o/gone"], snapshot.FailedRepositories!);
        // The search query names only the reachable repository.
        Assert.Contains("repo:o/r", Uri.UnescapeDataString(handler.Requests.Last().Request.RequestUri!.Query));
        // When every selected repository is unreachable, the fetch itself fails.
        Assert.Equal("repo.invalid", await Code(_ => new HttpResponseMessage(HttpStatusCode.NotFound),
            s => s.FetchAsync(options with { Repositories = ["o/gone"] }, null, default)));
    }
}
