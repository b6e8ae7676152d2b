using System.Diagnostics;
using System.Runtime.InteropServices;
using Bridge.Kit.Storage;
using Windows.Devices.Radios;
using Windows.Devices.WiFi;
using Windows.Networking.Connectivity;
using Windows.Security.Credentials;
using Contract = Bridge.Dock.Contracts;

namespace Bridge.Desktop;

/// Wi-Fi power toggle and network picker over the WinRT Wi-Fi and radio APIs.
internal static class Wifi
{
    private static WiFiAdapter? _adapter;
    private static bool _scanning;
    private static Task? _scan;

    // One scan at a time; while it runs, Get() reports Scanning.
    private static async Task Scan(WiFiAdapter a)
    {
        _scanning = true;
        try
        {
            // 0x80004004 is the COM abort code. Swallowing it lets an interrupted scan end quietly
            // instead of failing the caller.
            try { await a.ScanAsync(); }
            catch (COMException e) when (e.HResult == unchecked((int)0x80004004)) { }
        }
        finally
        {
            _scanning = false;
            // Clearing the shared task here means the next "scan" request starts a new scan
            // instead of awaiting one that has already finished.
            _scan = null;
        }
    }

    private static async Task<WiFiAdapter?> Adapter()
    {
        // Only a found adapter is cached. Denied access or no adapter returns null and is retried
        // on the next call, so turning Location on later takes effect without a restart.
        if (_adapter is not null) return _adapter;
        // Scanning in an unpackaged app needs location consent.
        if (await WiFiAdapter.RequestAccessAsync() != WiFiAccessStatus.Allowed) return null;
        var adapters = await WiFiAdapter.FindAllAdaptersAsync();
        return _adapter = adapters.FirstOrDefault();
    }

    private static async Task<Radio?> RadioOf(RadioKind kind)
    {
        // First access here may prompt; the radio either responds or is absent.
        try
        {
            // The result is ignored. Denied access shows up as a null or unusable radio instead.
            await Radio.RequestAccessAsync();
            var all = await Radio.GetRadiosAsync();
            // Only the first radio of the requested kind is used.
            return all.FirstOrDefault(r => r.Kind == kind);
        }
        catch { return null; }
    }

    public static async Task<Contract.WifiState> Get()
    {
        var s = new Contract.WifiState();
        try
        {
            var a = await Adapter();
            if (a is null)
            {
                // Apps only see nearby networks while system Location is on.
                // Power is still readable without it, so report that.
                s.Blocked = true;
                s.Error = "Windows only shows apps the Wi-Fi networks nearby while Location is on. Use Windows' own Wi-Fi list, or turn Location on.";
                var radio = await RadioOf(RadioKind.WiFi);
                s.Available = radio is not null;
                s.On = radio?.State == RadioState.On;
                return s;
            }
            s.Available = true;
            // "On" must read the same whether or not location allowed a scan: the
            // fallback above is a capability limit, not the radio being off.
            var power = await RadioOf(RadioKind.WiFi);
            s.On = power?.State == RadioState.On;
            // With the radio off the adapter's report is stale, so no networks are listed.
            if (!s.On) return s;
            var connected = await a.NetworkAdapter.GetConnectedProfileAsync();
            // Ethernet and other non-WLAN profiles give null here, so no network is marked
            // connected.
            var current = connected?.IsWlanConnectionProfile == true ? connected.WlanConnectionProfileDetails.GetConnectedSsid() : null;
            foreach (var n in a.NetworkReport.AvailableNetworks
                .Where(n => !string.IsNullOrEmpty(n.Ssid))
                .GroupBy(n => n.Ssid))
            {
                // Strongest reading of a network with more than one access point.
                var best = n.OrderByDescending(n => n.SignalBars).First();
                var item = new Contract.WifiNetwork
                {
                    Ssid = best.Ssid,
                    Bars = best.SignalBars,
                    Secured = best.SecuritySettings.NetworkAuthenticationType
                        is not NetworkAuthenticationType.None and not NetworkAuthenticationType.Open80211,
                };
                // The connected network is kept out of Networks, so it never appears twice.
                if (best.Ssid == current) s.Connected = item;
                else s.Networks.Add(item);
            }
            // We know the connected name even when it's out of the latest report's
            // list, so show it as connected rather than as a mystery row below.
            if (current is not null && s.Connected is null)
                s.Connected = new Contract.WifiNetwork { Ssid = current, Bars = 4, Secured = true };
            // Strongest first. Networks with equal bars have no guaranteed order.
            s.Networks.Sort((x, y) => y.Bars.CompareTo(x.Bars));
            // Our own scan in flight, not the radio's internal scan flag.
            s.Scanning = _scanning;
            // While our scan runs, an empty list is expected, so no error is shown yet. Nor is one
            // while connected, when the connected network may be the only one in range.
            if (s.Networks.Count == 0 && s.Connected is null && !_scanning)
                s.Error = "No networks found. Windows may need location access turned on for apps to see Wi-Fi names.";
        }
        catch (Exception e)
        {
            // Any failure still returns the partial state with an error, never an exception.
            Log.Error("wifi: reading", e);
            s.Error = "Couldn't read Wi-Fi. Check that Wi-Fi is on, then try again.";
        }
        return s;
    }

    public static async Task<Contract.Result> Set(Contract.WifiSet s)
    {
        try
        {
            switch (s.Action)
            {
                case "power":
                    var radio = await RadioOf(RadioKind.WiFi);
                    if (radio is null) return Fail("This PC's Wi-Fi wasn't found. Check that it's turned on in Windows.");
                    // A missing On value turns Wi-Fi off.
                    var r = await radio.SetStateAsync(s.On == true ? RadioState.On : RadioState.Off);
                    return r == RadioAccessStatus.Allowed ? Ok() : Fail("Couldn't turn Wi-Fi " + (s.On == true ? "on" : "off"));

                case "windows":
                    // Windows' own Wi-Fi list, for when nearby networks are blocked.
                    Open("ms-availablenetworks:");
                    return Ok();

                case "location":
                    Open("ms-settings:privacy-location");
                    return Ok();

                case "scan":
                    var scan = await Adapter();
                    if (scan is null) return Ok();
                    // An in-flight scan is joined rather than started again.
                    _scan ??= Scan(scan);
                    await _scan;
                    // Scan() may already have nulled _scan, so this only clears a finished task
                    // that is still stored.
                    if (_scan?.IsCompleted == true) _scan = null;
                    return Ok();

                case "disconnect":
                    var dc = await Adapter();
                    dc?.Disconnect();
                    return Ok();

                // A "connect" with no Ssid falls through to "Unknown Wi-Fi action".
                case "connect" when s.Ssid is not null:
                    var ca = await Adapter();
                    // This matches against the last report without rescanning. A network that has
                    // dropped out since then fails with the "not in range" message.
                    var target = ca?.NetworkReport.AvailableNetworks
                        .Where(n => n.Ssid == s.Ssid)
                        .OrderByDescending(n => n.SignalBars)
                        .FirstOrDefault();
                    if (ca is null || target is null) return Fail(s.Ssid + " isn't in range any more.");
                    WiFiConnectionResult result;
                    // A null or empty password connects without a credential, for open networks or
                    // ones Windows already has saved.
                    if (string.IsNullOrEmpty(s.Password))
                        result = await ca.ConnectAsync(target, WiFiReconnectionKind.Automatic);
                    else
                        result = await ca.ConnectAsync(target, WiFiReconnectionKind.Automatic, new PasswordCredential { Password = s.Password });
                    return result.ConnectionStatus switch
                    {
                        WiFiConnectionStatus.Success => Ok(),
                        WiFiConnectionStatus.InvalidCredential => Fail("Wrong password. Check it and try again."),
                        _ => Fail("Couldn't connect to " + s.Ssid + ". Move closer to it or try again."),
                    };
            }
            return Fail("Unknown Wi-Fi action");
        }
        catch (Exception e)
        {
            Log.Error("wifi: " + s.Action, e);
            return Fail("Wi-Fi didn't respond. Try again in a moment.");
        }
    }

    private static void Open(string address)
    {
        // Shell execute is needed for ms-settings and similar URI schemes. The returned process
        // handle, which may be null, is disposed at once.
        using (Process.Start(new ProcessStartInfo(address) { UseShellExecute = true })) { }
    }

    private static Contract.Result Ok() => new Contract.Result { Ok = true };
    private static Contract.Result Fail(string why) => new Contract.Result { Ok = false, Error = why };
}
