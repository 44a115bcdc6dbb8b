namespace SoundBoard.App.Services;

/// <summary>
/// Accumulates device identities across probes. A device that stops answering stays listed, marked
/// unreachable, with a count of missed scans capped at three; a device seen again is reachable with
/// its missed-scan count reset.
/// </summary>
public sealed class EspDmxDeviceRegistry
{
    private readonly Dictionary<string, EspDmxDevice> _known = new();

    public IReadOnlyList<EspDmxDevice> Update(IEnumerable<EspDmxDevice> observations, DateTimeOffset now)
    {
        // Observations are merged first so several replies from one device count as a single
        // sighting.
        var observed = EspDmxDeviceService.Merge(observations)
            .ToDictionary(d => d.Id);

        // Keys are copied so entries can be replaced while iterating.
        foreach (string id in _known.Keys.ToArray())
        {
            if (!observed.ContainsKey(id))
            {
                // Unseen devices keep their last data and LastSeen; the cap keeps MissedScans at
                // three or below.
                _known[id] = _known[id] with
                {
                    IsReachable = false,
                    NetworkReachable = false,
                    MissedScans = Math.Min(3, _known[id].MissedScans + 1),
                };
            }
        }

        foreach (EspDmxDevice device in observed.Values)
        {
            // Observed entries replace stored ones entirely, taking the new data and resetting the
            // missed-scan count.
            _known[device.Id] = device with { IsReachable = true, MissedScans = 0, LastSeen = now };
        }

        // Sorted by number then name so the list order is stable between scans.
        return _known.Values.OrderBy(d => d.Number).ThenBy(d => d.Name).ToArray();
    }

    /// <summary>
    /// Records one sighting outside a full scan without aging any other device.
    /// </summary>
    public EspDmxDevice Observe(EspDmxDevice device, DateTimeOffset now)
    {
        EspDmxDevice observed = device with { IsReachable = true, MissedScans = 0, LastSeen = now };
        _known[device.Id] = observed;
        return observed;
    }
}
