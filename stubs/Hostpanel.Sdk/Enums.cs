// Stands in for the Hostpanel plugin SDK: the members the Telegram plugin calls, and no more.
namespace Hostpanel.Sdk.Plugins.Enums;

public enum PluginArea
{
    Action,
}

public enum PluginRouteMethod
{
    Get,
    Post,
}

public enum PluginHealth
{
    Ok,
    Degraded,
    Error,
}
