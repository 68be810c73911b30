/*
 * Constant identity strings for the plugin; nothing here is computed at run time.
 */
namespace TelviTor;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "TelviTor";
    public const string PLUGIN_NAME = "My first plugin";
    public const string PLUGIN_VERSION = "1.0.0";
}
