/*
 * Checks how the API client turns failed HTTP statuses and bodies into the exception types the
 * agent reacts to, including the fallback when a body is not the expected JSON.
 */
using System.Net;
using Dravodex.Core.Agent;

namespace Dravodex.Tests;

public class ApiClientTests
{
    [Fact]
    public void Failures_map_to_what_the_agent_acts_on()
    {
        Assert.IsType<DravodexApiException.CredentialRejected>(DravodexApiClient.MapFailure(HttpStatusCode.Unauthorized, ""));
        Assert.IsType<DravodexApiException.CredentialRejected>(DravodexApiClient.MapFailure(HttpStatusCode.Forbidden, ""));
        Assert.Equal("job_finished", Assert.IsType<DravodexApiException.Gone>(DravodexApiClient.MapFailure(HttpStatusCode.Gone, """{"error_code":"job_finished"}""")).Code);
        Assert.Equal("2.1.0", Assert.IsType<DravodexApiException.UpgradeRequired>(DravodexApiClient.MapFailure(HttpStatusCode.UpgradeRequired, """{"minimum_version":"2.1.0"}""")).MinimumVersion);
        // A body that is not JSON leaves the minimum version as "unknown".
        Assert.Equal("unknown", Assert.IsType<DravodexApiException.UpgradeRequired>(DravodexApiClient.MapFailure(HttpStatusCode.UpgradeRequired, "<html>")).MinimumVersion);

        // A 500 keeps its whole 500-character body, while the message keeps only the first 200
        // characters and an ellipsis.
        var http = Assert.IsType<DravodexApiException.Http>(DravodexApiClient.MapFailure(HttpStatusCode.InternalServerError, new string('x', 500)));
        Assert.Equal(500, http.Status);
        Assert.Equal(500, http.Body.Length);
        Assert.EndsWith(new string('x', 200) + "…", http.Message);
    }
}
