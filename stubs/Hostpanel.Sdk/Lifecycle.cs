// Stands in for the Hostpanel plugin SDK: the members the Telegram plugin calls, and no more.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Lifecycle;

/// <summary>
/// A plugin that reports its health on its page in the host.
/// </summary>
public interface IPluginStatus
{
    Task<PluginStatusReport> GetStatusAsync(CancellationToken ct);
}

public sealed record PluginStatusReport(PluginHealth Health, string Message);
