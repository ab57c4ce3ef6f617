/*
 * Derives network permissions from environment variables, read again on each property access.
 */
namespace OfficeCli.Core;

internal static class NetworkPolicy
{
    /// <summary>
    /// Network is allowed only when OFFICECLI_ALLOW_NETWORK is "1", and OFFICECLI_NO_NETWORK="1"
    /// overrides it.
    /// </summary>
    public static bool AllowNetwork =>
        Environment.GetEnvironmentVariable("OFFICECLI_NO_NETWORK") != "1"
        && Environment.GetEnvironmentVariable("OFFICECLI_ALLOW_NETWORK") == "1";

    public static bool AllowUpdates =>
        AllowNetwork
        && Environment.GetEnvironmentVariable("OFFICECLI_SKIP_UPDATE") != "1";

    public static bool AllowPreviewExternalAssets => AllowNetwork;
}
