/*
 * Builds the agent host, then picks one of three modes from the arguments. It can encrypt and
 * store an API key and exit, run a single pipeline cycle and return its result, or run as a
 * Windows service driven by AgentWorker. Settings come from the host defaults plus an optional
 * appsettings.Local.json beside the binary, which reloads on change and binds to AgentOptions. Key
 * storage returns before startup migrations run, while both cycle modes run only after the
 * migrations and a configuration reload.
 */
using IxraNex.Analysis;
using IxraNex.Configuration;
using IxraNex.Events;
using IxraNex.Hosting;
using IxraNex.Ingest;
using IxraNex.Ota;
using IxraNex.Secrets;
using LogSentinelAgent.Common;
using Microsoft.Extensions.Options;

// Without arguments: the service loop. --once: one cycle, its result is the exit code.
// --no-upload: one local cycle (with or without --once). --protect-key [KEY]: store the API key.
var once = args.Contains("--once", StringComparer.OrdinalIgnoreCase);
var noUpload = args.Contains("--no-upload", StringComparer.OrdinalIgnoreCase);
// The index is -1 when the flag is absent, and that value is used both to choose the mode and to
// find the key in the argument that follows.
var protectKeyAt = Array.FindIndex(args, a => a.Equals("--protect-key", StringComparison.OrdinalIgnoreCase));

var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = AppContext.BaseDirectory });
builder.Configuration.AddJsonFile(
    Path.Combine(AppContext.BaseDirectory, AppsettingsReader.LocalFileName), optional: true, reloadOnChange: true);
var agentSection = builder.Configuration.GetSection(AgentOptions.SectionName);
builder.Services.Configure<AgentOptions>(agentSection);
// The file logger gets an AgentOptions object bound once here, not the options monitor the rest of
// the services use.
builder.Logging.AddAgentFileLog(agentSection.Get<AgentOptions>() ?? new AgentOptions());
builder.Services.AddWindowsService(o => o.ServiceName = "LogSentinelAgent");

// The timeout is read from the current options each time the factory creates a client, so an
// HttpTimeout changed by a reload applies to clients created afterwards.
void AddAgentHttpClient<TClient>(TimeSpan? timeout = null)
    where TClient : class =>
    builder.Services.AddHttpClient<TClient>((sp, http) =>
        http.Timeout = timeout ?? sp.GetRequiredService<IOptionsMonitor<AgentOptions>>().CurrentValue.HttpTimeout);

AddAgentHttpClient<EventIngestClient>();
AddAgentHttpClient<AgentConfigClient>();
AddAgentHttpClient<AgentHealthClient>();
AddAgentHttpClient<AgentMetricsClient>();
AddAgentHttpClient<AgentUpdateStatusClient>();
AddAgentHttpClient<AgentInstallerClient>();
// The analysis bounds its own calls: LlmHttpTimeout for the LLM, HttpTimeout for the upload.
AddAgentHttpClient<AnalysisPipeline>(Timeout.InfiniteTimeSpan);
builder.Services.AddSingleton<INormalizedEventCollector, NormalizedEventCollector>();
builder.Services.AddSingleton<DpapiApiKeyStore>();
builder.Services.AddSingleton<IngestWatermarkStore>();
builder.Services.AddSingleton<EventSpoolStore>();
builder.Services.AddSingleton<HostMetricsStateStore>();
builder.Services.AddSingleton<AgentOtaCoordinator>();
builder.Services.AddSingleton<AgentPipeline>();
// The worker is registered only for the service loop, because any one of the three flags means the
// host is never run.
if (protectKeyAt < 0 && !once && !noUpload)
{
    builder.Services.AddHostedService<AgentWorker>();
}

using var host = builder.Build();
var options = host.Services.GetRequiredService<IOptionsMonitor<AgentOptions>>();

if (protectKeyAt >= 0)
{
    // With "--protect-key abc" the key is "abc". When the flag is the last argument, one line from
    // standard input is read instead.
    var key = protectKeyAt + 1 < args.Length ? args[protectKeyAt + 1] : Console.ReadLine();
    if (string.IsNullOrWhiteSpace(key))
    {
        Console.Error.WriteLine("API-ключ пуст. Использование: LogSentinelAgent.exe --protect-key <ключ> (или ключ строкой на stdin).");
        return 1;
    }

    // This mode returns before the migrations and the pipeline, so storing a key changes nothing
    // else on the machine.
    var path = host.Services.GetRequiredService<DpapiApiKeyStore>().SaveApiKey(key);
    Console.WriteLine($"API-ключ сохранён (DPAPI {options.CurrentValue.DataProtectionScope}): {path}");
    return 0;
}

var logger = host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("IxraNex.Program");
AgentUpgradeMigrator.RemoveLegacyExecutableFromInstallDirectory(AppContext.BaseDirectory, logger);
if (AgentUpgradeMigrator.RunStartupMigrations(options.CurrentValue, logger))
{
    // Migrations patched appsettings.Local.json: the first cycle must already see it.
    ((IConfigurationRoot)builder.Configuration).Reload();
}

if (once || noUpload)
{
    // The cycle's integer result becomes the process exit code, and skipUpload is true only when
    // --no-upload was given.
    return await host.Services.GetRequiredService<AgentPipeline>()
        .RunOnceAsync(skipUpload: noUpload, CancellationToken.None).ConfigureAwait(false);
}

await host.RunAsync().ConfigureAwait(false);
return 0;
