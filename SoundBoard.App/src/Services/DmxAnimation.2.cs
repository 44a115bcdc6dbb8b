/*
 * Computes DMX channel values across a timeline segment's 0–1 span by interpolating between
 * keyframes with per-channel easing curves, and limits which media buttons may drive DMX
 * timelines. Validate checks keyframe data; Evaluate finds the keyframes around a position and
 * applies a curve fraction per channel, joining pan/tilt coarse and fine channels into one 16-bit
 * value; Slice uses Points and Evaluate to cut a sub-range into another segment. DmxButtonAccess
 * re-reads buttons and limits through its delegates on every access and stores choices in
 * AppSettings, while DmxButtonOutput chooses USB or Wi-Fi output.
 */
using SoundBoard.App.Models;
using SoundBoard.App.ViewModels;

namespace SoundBoard.App.Services;

/// <summary>
/// From and To select a sub-range of the eased curve, both in 0–1 with From below To, so a sliced
/// piece can keep its part of the original shape.
/// </summary>
public sealed record DmxCurve(string Kind = "Hold", double From = 0, double To = 1);

public sealed class DmxKeyframe
{
    public double Position { get; set; }
    public Dictionary<int, int> Values { get; set; } = [];
    public Dictionary<int, DmxCurve> Curves { get; set; } = [];
    /// <summary>
    /// The dictionaries are rebuilt so edits to the copy's maps leave the source keyframe alone;
    /// the curve records are immutable and can be shared.
    /// </summary>
    public DmxKeyframe Copy() => new()
    {
        Position = Position,
        Values = new(Values),
        Curves = new(Curves)
    };
}

public static class DmxAnimation
{
    public static readonly string[] Curves =
        ["Hold", "Step start", "Linear", "Ease in", "Ease out", "Ease in/out"];

    /// <summary>
    /// The list always starts at position 0 and carries the segment's base values there, so a
    /// lookup for the last point at or before any boundary of at least 0 finds one; an existing
    /// keyframe at 0 keeps its curves but gets the base values.
    /// </summary>
    public static List<DmxKeyframe> Points(DmxTimelineSegment segment)
    {
        var points = segment.Keyframes.Select(k => k.Copy()).OrderBy(k => k.Position).ToList();
        if (points.Count == 0 || points[0].Position != 0)
            points.Insert(0, new DmxKeyframe());
        points[0].Values = segment.Values.ToDictionary(v => v.Offset, v => v.Value);
        return points;
    }
    /// <summary>
    /// Both dictionaries must hold the channel offset and every rule's condition channel, or the
    /// indexers throw. With rules, one continuous rule must contain both endpoint values, and its
    /// condition channel must stay unchanged and within range on both sides.
    /// </summary>
    public static bool CanRamp(DmxTimelineValue channel, IDictionary<int, int> a, IDictionary<int, int> b)
    {
        if (channel.Rules.Count == 0)
            return IsContinuous(channel.Function);

        return channel.Rules.Any(r => IsContinuous(r.Function)
            && a[channel.Offset] >= r.ValueMin && a[channel.Offset] <= r.ValueMax
            && b[channel.Offset] >= r.ValueMin && b[channel.Offset] <= r.ValueMax
            && (r.ConditionChannel == channel.Offset || a[r.ConditionChannel] == b[r.ConditionChannel])
            && a[r.ConditionChannel] >= r.ConditionMin && a[r.ConditionChannel] <= r.ConditionMax
            && b[r.ConditionChannel] >= r.ConditionMin && b[r.ConditionChannel] <= r.ConditionMax);
    }
    public static bool IsContinuous(string function) => function is "Dimmer" or "Strobe" or "Red" or "Pan" or "Green" or "White" or "Amber" or "Focus" or "Speed" or "Blue" or "Tilt" or "Zoom" or "UV" or "Pan fine" or "Tilt fine";

    /// <summary>
    /// At t = 0.5, ease in gives 0.25, ease out 0.75 and ease in/out 0.5; linear and unknown kinds
    /// return t.
    /// </summary>
    static double Ease(string kind, double t) => kind switch
    {
        "Ease in" => t * t,
        "Ease out" => 1 - (1 - t) * (1 - t),
        "Ease in/out" => t * t * (3 - 2 * t),
        _ => t
    };

    /// <summary>
    /// Hold stays at 0 until t reaches 1, while step start jumps to 1 for any t above 0. Other
    /// kinds map t into [From, To] and rescale so the result still runs 0 to 1: ease in with From
    /// 0.5, To 1 at t = 0.5 gives (0.5625 − 0.25) / 0.75 ≈ 0.417. A near-flat range falls back to
    /// linear.
    /// </summary>
    static double Fraction(DmxCurve curve, double t)
    {
        if (curve.Kind == "Hold")
            return t >= 1 ? 1 : 0;
        if (curve.Kind == "Step start")
            return t > 0 ? 1 : 0;
        var start = Ease(curve.Kind, curve.From);
        var end = Ease(curve.Kind, curve.To);
        return end - start < .000000000001 ? t : (Ease(curve.Kind, curve.From + (curve.To - curve.From) * t) - start) / (end - start);
    }

    public static Dictionary<int, int> Evaluate(DmxTimelineSegment segment, double position)
    {
        // Relies on keyframes being in ascending order, as Validate requires.
        var a = segment.Keyframes.LastOrDefault(k => k.Position <= position);
        var b = segment.Keyframes.FirstOrDefault(k => k.Position > position);

        // Before the first keyframe, use the base values.
        if (a is null or { Position: 0 })
            a = new()
            {
                Values = segment.Values.ToDictionary(v => v.Offset, v => v.Value),
                Curves = a?.Curves ?? new()
            };

        // Past the last keyframe its values are held.
        if (b is null)
            return new(a.Values);

        var t = Math.Clamp((position - a.Position) / (b.Position - a.Position), 0, 1);
        var result = new Dictionary<int, int>();
        foreach (var channel in segment.Values)
        {
            var curve = a.Curves.GetValueOrDefault(channel.Offset) ?? new();
            // A ramp on a channel that cannot move smoothly between the two values is turned into
            // a hold.
            if (curve.Kind is not ("Hold" or "Step start") && !CanRamp(channel, a.Values, b.Values))
                curve = new();

            var fraction = Fraction(curve, t);

            DmxTimelineValue? fine = null;
            // Pairing happens only when exactly one coarse and one matching fine channel exist, so
            // ambiguous fixtures are interpolated per byte.
            if (channel.Function is "Pan" or "Tilt")
            {
                var candidates = segment.Values.Where(v => v.Function == channel.Function + " fine").ToArray();
                if (candidates.Length == 1
                    && segment.Values.Count(v => v.Function == channel.Function) == 1)
                    fine = candidates[0];
            }

            if (channel.Function is "Pan" or "Tilt" && fine is not null)
            {
                // Coarse 1/fine 0 is 256 and coarse 2/fine 128 is 640; halfway gives 448, written
                // back as coarse 1 and fine 192. The fine channel follows the coarse channel's
                // curve.
                var before = a.Values[channel.Offset] * 256 + a.Values[fine.Offset];
                var after = b.Values[channel.Offset] * 256 + b.Values[fine.Offset];
                var value = (int)Math.Round(before + (after - before) * fraction);
                result[channel.Offset] = value >> 8;
                result[fine.Offset] = value & 255;
                continue;
            }

            // Skips a fine channel already written by its coarse partner; if the fine channel
            // comes first, the coarse step overwrites it.
            if (!result.ContainsKey(channel.Offset))
                result[channel.Offset] = (int)Math.Round(a.Values[channel.Offset] + (b.Values[channel.Offset] - a.Values[channel.Offset]) * fraction);
        }
        return result;
    }

    public static void Validate(DmxTimelineSegment segment)
    {
        // Throws InvalidDataException for a null list or more than 1000 keyframes.
        if (segment.Keyframes is null or { Count: > 1000 })
            throw new InvalidDataException(DesktopText.Get("UI_Invalid_keyframes_26471440"));

        double previous = -1;
        foreach (var point in segment.Keyframes)
        {
            // Each keyframe needs a finite position in 0–1, strictly after the previous one,
            // exactly one 0–255 value per segment channel, and curves only on those channels with
            // a known kind and finite bounds where From is below To.
            if (point is null || !double.IsFinite(point.Position) || point.Position is < 0 or > 1 || point.Position <= previous
                || point.Values is null || point.Curves is null
                || point.Values.Count != segment.Values.Count
                || segment.Values.Any(v => !point.Values.TryGetValue(v.Offset, out var value) || value is < 0 or > 255)
                || point.Curves.Any(p => !point.Values.ContainsKey(p.Key) || p.Value is null
                    || !Curves.Contains(p.Value.Kind)
                    || !double.IsFinite(p.Value.From) || !double.IsFinite(p.Value.To)
                    || p.Value.From is < 0 or > 1 || p.Value.To is < 0 or > 1
                    || p.Value.From >= p.Value.To))
                throw new InvalidDataException(DesktopText.Get("UI_Invalid_keyframe_values_timing_or_d0c138c3"));
            previous = point.Position;
        }
    }

    /// <summary>
    /// An empty source leaves the target unchanged. Positions are rescaled to the slice: with from
    /// 0.4 and to 0.8, a keyframe at 0.6 lands at 0.5.
    /// </summary>
    public static void Slice(DmxTimelineSegment source, DmxTimelineSegment target, double from, double to)
    {
        if (source.Keyframes.Count == 0) return;

        // Keep the keyframes inside the slice; cut at the boundaries.
        var all = Points(source);
        // The cut points are the slice ends plus every keyframe strictly inside them.
        var boundaries = all.Select(p => p.Position).Where(p => p > from && p < to).Prepend(from).Append(to).ToArray();

        var result = new List<DmxKeyframe>();
        for (var index = 0; index < boundaries.Length; index++)
        {
            var boundary = boundaries[index];
            var start = all.Last(k => k.Position <= boundary);
            var next = all.FirstOrDefault(k => k.Position > boundary);

            var curves = new Dictionary<int, DmxCurve>(start.Curves);
            // The final boundary keeps its curves unchanged because no later piece starts from it.
            if (next is not null && index + 1 < boundaries.Length)
                foreach (var pair in start.Curves)
                {
                    // Convert the original fractions to fractions of
                    // this sliced piece without changing the original shape.
                    var curve = pair.Value;
                    // A linear curve spanning keyframes at 0.2 and 0.6, cut at 0.4 and 0.6,
                    // becomes From 0.5, To 1.
                    curves[pair.Key] = curve with
                    {
                        From = curve.From + (curve.To - curve.From) * (boundary - start.Position) / (next.Position - start.Position),
                        To = curve.From + (curve.To - curve.From) * (boundaries[index + 1] - start.Position) / (next.Position - start.Position)
                    };
                }
            result.Add(new()
            {
                Position = (boundary - from) / (to - from),
                Values = Evaluate(source, boundary),
                Curves = curves
            });
        }

        // The target's base values must match the first keyframe, since Evaluate replaces a
        // position-0 keyframe with base values; IsOverride is saved and restored around the
        // assignment.
        foreach (var value in target.Values)
        {
            var enabled = value.IsOverride;
            value.Value = result[0].Values[value.Offset];
            value.IsOverride = enabled;
        }

        target.Keyframes = result;
    }
}

public sealed class DmxButtonAccess(
    Func<IEnumerable<MediaButton>> buttons,
    Func<int> maximum,
    AppSettings settings)
{
    public const string LimitKey = "maxDmxButtons";

    /// <summary>
    /// Counts only buttons of the default type that reference a timeline.
    /// </summary>
    public List<MediaButton> Linked => buttons().Where(b => b.ButtonType == default && b.DmxTimelineId is not null).Distinct().ToList();
    /// <summary>
    /// Negative limits become 1; 0 means unlimited.
    /// </summary>
    public int Maximum => maximum() is var value && value >= 0 ? value : 1;
    public bool Unlimited => Maximum == 0;
    /// <summary>
    /// Over the limit, the stored enabled ids, or else the free id, are deduplicated and cut to
    /// Maximum before matching, and ids matching no linked button or several are dropped. With
    /// Maximum 1, three linked buttons and only free id B, the result is B alone.
    /// </summary>
    public List<MediaButton> EnabledButtons => Linked is var all && (Unlimited || all.Count <= Maximum) ? all : (settings.EnabledDmxButtonIds.Count > 0 ? settings.EnabledDmxButtonIds : settings.FreeDmxButtonId is { } free ? new List<Guid> { free } : new List<Guid>()).Distinct().Take(Maximum).Select(id => all.Where(b => b.Id == id).ToList()).Where(matches => matches.Count == 1).Select(matches => matches[0]).ToList();
    /// <summary>
    /// Uses the configured free button when it matches exactly one linked button, otherwise the
    /// only linked button, otherwise null.
    /// </summary>
    public MediaButton? FreeButton { get { var all = Linked; var configured = all.Where(b => b.Id == settings.FreeDmxButtonId).ToArray(); return configured.Length == 1 ? configured[0] : all.Count == 1 ? all[0] : null; } }
    public static string BlockedMessage => DesktopText.Get("Dmx_AssociationLimitReached");

    /// <summary>
    /// Maps a yes/no unlimited flag to a limit of 0 or 1.
    /// </summary>
    public DmxButtonAccess(Func<IEnumerable<MediaButton>> buttons, Func<bool> unlimited, AppSettings settings) : this(buttons, () => unlimited() ? 0 : 1, settings) { }
    public bool CanPlay(MediaButton button) => button.DmxTimelineId is not null && EnabledButtons.Contains(button);
    /// <summary>
    /// A button that already has a timeline may always be reassigned.
    /// </summary>
    public bool CanAssign(MediaButton button) => Unlimited || button.DmxTimelineId is not null || Linked.Count < Maximum;

    public void Choose(MediaButton button) => Choose([button]);

    public void Choose(IEnumerable<MediaButton> buttons)
    {
        var requested = buttons.Distinct().ToList();
        // Rejects empty requests, more buttons than the limit allows, and buttons that are
        // unlinked or share an id with another linked button.
        if (requested.Count == 0 || !Unlimited && requested.Count > Maximum
            || requested.Any(button => !Linked.Contains(button) || Linked.Count(b => b.Id == button.Id) != 1))
            throw new InvalidOperationException(DesktopText.Get("UI_Select_a_unique_linked_button_1f3f4066"));
        settings.EnabledDmxButtonIds = requested.Select(b => b.Id).ToList();
        // The first requested button also becomes the free button.
        settings.FreeDmxButtonId = requested[0].Id;
    }
}

public static class DmxButtonOutput
{
    /// <summary>
    /// An explicit setting wins; otherwise USB is used exactly when Wi-Fi is not.
    /// </summary>
    public static bool UsesUsb(AppSettings settings, string root) => settings.DmxButtonsUseUsb ?? !UsesWifi(settings, root);
    /// <summary>
    /// Without an explicit setting, Wi-Fi is chosen when any playback target is saved under root.
    /// </summary>
    public static bool UsesWifi(AppSettings settings, string root) => settings.DmxButtonsUseWifi ?? new EspPlaybackTargets(root).Load().Length > 0;
    public static EspPlaybackTarget[] Targets(AppSettings settings, string root)
    {
        if (!UsesWifi(settings, root)) return [];
        var targets = new EspPlaybackTargets(root).Load();
        // Throws when Wi-Fi is selected, for example through the explicit setting, but no targets
        // are saved.
        return targets.Length > 0 ? targets : throw new InvalidOperationException(DesktopText.Get("DMX_EditorNoSelection"));
    }
}
