// Stands in for the Hostpanel plugin SDK: the members the Telegram plugin calls, and no more.
namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>
/// The host's HTTP helper for plugins; the Telegram plugin only hands it on.
/// </summary>
public sealed class PluginHttp
{
    public PluginHttp(TimeProvider time) => ArgumentNullException.ThrowIfNull(time);
}
