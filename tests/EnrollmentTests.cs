/*
 * Checks enrollment, where a code and a server URL are exchanged at the enroll endpoint for a
 * token and live-channel settings that are stored only when every check passes. Fakes stand in for
 * the machine identity and a memory-only credential store, and the HTTP handler answers every
 * request with one fixed status and body.
 */
using System.Net;
using System.Text.Json;
using Dravodex.Core.Agent;

namespace Dravodex.Tests;

public class EnrollmentTests
{
    /// <summary>
    /// A successful enroll answer. Its live block uses https, which makes it acceptable for a host
    /// that is not loopback.
    /// </summary>
    private const string Issued = """{"token":"tok-9","device_id":7,"name":"Front desk","reverb":{"key":"k","host":"rt.dravodex.test","port":443,"scheme":"https"}}""";

    internal sealed class Identity : IMachineIdentity
    {
        public string StableId => "machine-guid";
        public string Hostname => "SHOP-PC";
        public string OsVersion => "Windows 11";
    }

    internal sealed class MemoryStore : ICredentialStore
    {
        public string? Token;
        public AgentSettings? Settings;
        public string? ReadToken() => Token;
        public void SaveToken(string token) => Token = token;
        public void DeleteToken() => Token = null;
        public AgentSettings? ReadSettings() => Settings;
        public void SaveSettings(AgentSettings settings) => Settings = settings;
        public void DeleteSettings() => Settings = null;
    }

    [Fact]
    public async Task Enrolling_stores_the_issued_credential_and_settings()
    {
        var server = new FakeServer((_, _, _) => (HttpStatusCode.OK, Issued));
        var store = new MemoryStore();

        // The admin URL with a path and a query must be reduced to its origin. The lower-case code
        // with an inner space must be normalised to the hyphenated upper-case form.
        var settings = await new Enrollment(handlerFactory: () => server)
            .EnrollAsync("https://dravodex.test/admin?x=1", " prnt 4f2a-9cdk ", "1.0.0", new Identity(), store);

        var (method, path, body) = Assert.Single(server.Requests);
        Assert.Equal(("POST", "/api/v1/devices/enroll"), (method, path));
        using var sent = JsonDocument.Parse(body);
        Assert.Equal("PRNT-4F2A-9CDK", sent.RootElement.GetProperty("enrollment_code").GetString());
        Assert.Equal("machine-guid", sent.RootElement.GetProperty("machine_id").GetString());
        Assert.Equal("tok-9", store.Token);
        Assert.Equal(store.Settings, settings);
        // Device id and name come from the answer, and the server URL comes from the normalised
        // input.
        Assert.Equal((7, "Front desk", "https://dravodex.test/"), (settings.DeviceId, settings.DeviceName, settings.ServerUrl));
    }

    /// <summary>
    /// A last group of three characters is malformed, and so is one of four that contains a 1. A
    /// 426 becomes a generic server failure whose message names the minimum version. A 200 whose
    /// live settings use plain http on a remote host is refused too.
    /// </summary>
    [Theory]
    [InlineData("", "https://dravodex.test", 200, null, EnrollmentFailure.CodeEmpty)]
    [InlineData("PRNT-4F2A-9CD", "https://dravodex.test", 200, null, EnrollmentFailure.CodeMalformed)]
    [InlineData("PRNT-4F2A-9CD1", "https://dravodex.test", 200, null, EnrollmentFailure.CodeMalformed)]
    [InlineData("PRNT-4F2A-9CDK", "http://dravodex.test", 200, null, EnrollmentFailure.ServerUrlInsecure)]
    [InlineData("PRNT-4F2A-9CDK", "https://dravodex.test", 422, """{"message":"The code is invalid."}""", EnrollmentFailure.CodeRejected)]
    [InlineData("PRNT-4F2A-9CDK", "https://dravodex.test", 426, """{"minimum_version":"2.0.0"}""", EnrollmentFailure.Server)]
    [InlineData("PRNT-4F2A-9CDK", "https://dravodex.test", 200, """{"token":"t","device_id":1,"name":"n","reverb":{"key":"k","host":"rt.dravodex.test","port":80,"scheme":"http"}}""", EnrollmentFailure.Server)]
    public async Task Enrolling_refuses(string code, string server, int status, string? answer, EnrollmentFailure failure)
    {
        var handler = new FakeServer((_, _, _) => ((HttpStatusCode)status, answer ?? Issued));
        var store = new MemoryStore();

        var error = await Assert.ThrowsAsync<EnrollmentException>(() =>
            new Enrollment(handlerFactory: () => handler).EnrollAsync(server, code, "1.0.0", new Identity(), store));

        Assert.Equal(failure, error.Failure);
        // No case may leave a token behind in the store.
        Assert.Null(store.Token);
        if (status == 426) Assert.Contains("2.0.0", error.Message);
    }

    [Fact]
    public void A_plain_live_connection_is_acceptable_on_loopback_only()
    {
        var plain = new Dravodex.Core.Protocol.ReverbSettings { Key = "k", Host = "127.0.0.1", Port = 8080, Scheme = "http" };
        Assert.True(plain.IsAcceptable);
        Assert.True((plain with { Host = "localhost" }).IsAcceptable);
        Assert.False((plain with { Host = "10.0.0.5" }).IsAcceptable);
        Assert.True((plain with { Host = "10.0.0.5", Scheme = "https" }).IsAcceptable);
    }
}
