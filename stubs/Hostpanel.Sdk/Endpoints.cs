// Stands in for the Hostpanel plugin SDK: the members the Telegram plugin calls, and no more.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Endpoints;

/// <summary>
/// A plugin that answers calls from its page in the host.
/// </summary>
public interface IPluginEndpoints
{
    Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct);
}

/// <summary>
/// One call from the host: the area of the page, the HTTP method and the route.
/// </summary>
public sealed record PluginCall(PluginArea Area, PluginRouteMethod Method, string Route);

/// <summary>
/// The plugin's answer: an HTTP status, a stable code on a problem, and a detail to show.
/// </summary>
public sealed record PluginReply(int Status, string? Code, string? Detail)
{
    public static PluginReply Problem(int status, string code, string? detail = null) => new(status, code, detail);

    public static PluginReply Ok(string? detail = null) => new(200, null, detail);
}
