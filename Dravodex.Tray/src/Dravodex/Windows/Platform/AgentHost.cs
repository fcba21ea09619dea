using Dravodex.Core.Agent;
using Dravodex.Core.Support;

namespace Dravodex.Windows.Platform;

/// <summary>
/// Builds the agent the way the program runs it, from the stored credential and settings.
/// </summary>
public sealed class AgentHost : IDisposable
{
    private readonly IAgentLogger _logger;
    private readonly string _agentVersion;
    private DravodexApiClient? _api;

    public AgentHost(IAgentLogger logger, string agentVersion)
    {
        _logger = logger;
        _agentVersion = agentVersion;
    }

    /// <summary>Null until <see cref="TryPrepare"/> has found this computer set up.</summary>
    public AgentSettings? Settings { get; private set; }

    public DravodexAgent Agent { get; private set; } = null!;

    public IPrinterSource Printers { get; } = new WindowsPrinterSource();

    /// <summary>False, holding nothing, when this computer isn't set up.</summary>
    public bool TryPrepare()
    {
        var store = new DpapiCredentialStore();
        var token = store.ReadToken();
        var settings = store.ReadSettings();
        if (token is null || settings is null)
            return false;

        _api = new DravodexApiClient(new DravodexApiClient.Configuration { BaseUrl = settings.ServerUri, AgentVersion = _agentVersion });
        _api.UseToken(token);
        var jobs = new JobRunner(_api, new SpoolerTransportResolver(Printers), _logger);
        Agent = new DravodexAgent(settings, _api, jobs, Printers, _logger);
        Settings = settings;
        return true;
    }

    public Task RunAsync(CancellationToken ct) => Agent.RunAsync(ct);

    public void Dispose() => _api?.Dispose();
}
