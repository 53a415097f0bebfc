using System.Net;
using DradeVel.Windows;

namespace DradeVel.Networking;

/// <summary>Looks up the program's server on the network for the catalogue's error page.</summary>
internal static class ServerFinder
{
    /// <summary>
    /// The server's network name with what it resolves to now, or a note that it does not
    /// resolve: a failed name lookup is the usual reason the feed cannot load.
    /// </summary>
    public static string CurrentName()
    {
        // The same choice FilmsApi makes: the local server in smoke account mode, else the origin.
        string host = Data.SmokeAccountPort > 0 ? IPAddress.Loopback.ToString() : FilmsApi.Origin.Host;
        Task<IPAddress[]> lookup = Dns.GetHostAddressesAsync(host);
        try
        {
            // The page is built on the UI thread, so the lookup gets two seconds at most.
            return !lookup.Wait(TimeSpan.FromSeconds(2)) ? host + " · поиск адреса не ответил"
                : lookup.Result.Length == 0 ? host + " · адрес не найден"
                : host + " · " + string.Join(", ", lookup.Result.Select(x => x.ToString()));
        }
        catch (AggregateException) { return host + " · адрес не найден"; }
    }
}
