/*
 * Computes one fixture's channel values at a given time by layering the fixture's own segment over
 * its group's broadcast segment. Group values reach a fixture channel by function name, gated by
 * CanMap and effect-definition equality. Group colors may also select the nearest color-wheel
 * preset, and a group dimmer scales color channels on fixtures without a dimmer.
 */
using System.Windows.Media;
using SoundBoard.App.ViewModels;
namespace SoundBoard.App.Services;

public static class DmxGroupEvaluation
{
    /// <summary>
    /// Rules are allowed only on profile effects whose rules all test the channel's own offset.
    /// </summary>
    public static bool CanMap(DmxChannelDraft channel)=>Functions.Contains(channel.Function)&&(channel.Rules.Count==0||(IsProfileEffect(channel.Function)&&channel.Rules.All(r=>r.ConditionChannel==channel.Offset)));
    public static bool IsProfileEffect(string function)=>function is "Prism" or "Prism rotation" or "Gobo" or "Shutter";
    public static bool SameEffect(DmxChannelDraft a,DmxChannelDraft b)
    {
        DmxChannelDraft Normalize(DmxChannelDraft c)
        {
            // Name and offsets are blanked so the same effect at different addresses compares
            // equal.
            var n=c.Copy();n.Name="";n.Offset=1;foreach(var r in n.Rules)r.ConditionChannel=1;return n;
        }
        return System.Text.Json.JsonSerializer.Serialize(Normalize(a))==System.Text.Json.JsonSerializer.Serialize(Normalize(b));
    }
    public static DmxModeDraft CreateMode()
    {
        var mode=new DmxModeDraft{Name="DMX Group"};
        // Offsets run 1 to 18 in Functions order; Dimmer defaults to 255 and every other channel
        // to 0.
        foreach(var f in Functions)mode.Channels.Add(new DmxChannelDraft{Offset=mode.Channels.Count+1,Name=f,Function=f,DefaultValue=f=="Dimmer"?255:0});
        return mode;
    }
    public static Dictionary<int,int> Evaluate(DmxTimelineTrack fixture,DmxTimelineTrack? group,double seconds,
        DmxTimelineSegment? ownPreview=null,DmxTimelineSegment? groupPreview=null)
    {
        // A segment is active when Start <= seconds < Start + Duration; a preview segment skips
        // the lookup and uses its stored values.
        var own=ownPreview??fixture.Segments.FirstOrDefault(s=>seconds>=s.Start&&seconds<s.Start+s.Duration);
        var broadcast=groupPreview??group?.Segments.FirstOrDefault(s=>seconds>=s.Start&&seconds<s.Start+s.Duration);
        var output=fixture.Mode.Channels.ToDictionary(c=>c.Offset,_=>0);
        if(broadcast!=null)
        {
            // Progress is a fraction, e.g. Start 4, Duration 2 and seconds 5 give 0.5.
            var groupValues=groupPreview==null?DmxAnimation.Evaluate(broadcast,(seconds-broadcast.Start)/broadcast.Duration):broadcast.Values.ToDictionary(v=>v.Offset,v=>v.Value);
            var intent=broadcast.Values.Where(v=>v.IsOverride).ToDictionary(v=>v.Function,v=>groupValues[v.Offset]);
            foreach(var channel in fixture.Mode.Channels)
            {
                // Once a group segment is active, every channel starts from its default rather
                // than 0.
                output[channel.Offset]=channel.DefaultValue;
                if(CanMap(channel)&&intent.TryGetValue(channel.Function,out var raw))
                {
                    var shared=broadcast.Values.First(v=>v.Function==channel.Function).GroupChannelDefinition;
                    // Without a shared definition, only rule-less channels accept the value; with
                    // one, the effect must match exactly.
                    if(shared==null?channel.Rules.Count==0:SameEffect(shared,channel))output[channel.Offset]=raw;
                }
                if(channel.Rules.Count==0&&channel.Function=="Color wheel"&&channel.ColorPresets.Count>0&&
                    new[]{"Red","Green","Blue","White"}.Any(intent.ContainsKey))
                {
                    var w=intent.GetValueOrDefault("White");
                    // White is added to each primary and capped, e.g. Red 200 plus White 100 gives
                    // r 255, g 100, b 100; the preset with the smallest squared RGB distance wins,
                    // and all-zero leaves the default.
                    int r=Math.Min(255,intent.GetValueOrDefault("Red")+w),g=Math.Min(255,intent.GetValueOrDefault("Green")+w),b=Math.Min(255,intent.GetValueOrDefault("Blue")+w);
                    if(r+g+b>0)output[channel.Offset]=channel.ColorPresets.OrderBy(p=>{var c=(Color)ColorConverter.ConvertFromString(p.Color);return Math.Pow(c.R-r,2)+Math.Pow(c.G-g,2)+Math.Pow(c.B-b,2);}).First().Value;
                }
                // Example: value 200 with a group dimmer of 128 becomes round(100.39) = 100.
                if(channel.Function is "Red" or "Green" or "Blue" or "White" or "Amber" or "UV" &&
                    !fixture.Mode.Channels.Any(c=>c.Function=="Dimmer")&&intent.TryGetValue("Dimmer",out var dimmer))output[channel.Offset]=(int)Math.Round(output[channel.Offset]*dimmer/255.0);
            }
        }
        if(own!=null)
        {
            var ownValues=ownPreview==null?DmxAnimation.Evaluate(own,(seconds-own.Start)/own.Duration):own.Values.ToDictionary(v=>v.Offset,v=>v.Value);
            // Own override values replace whatever the group produced at those offsets.
            foreach(var value in own.Values.Where(v=>v.IsOverride))output[value.Offset]=ownValues[value.Offset];
        }
        return output;
    }
    public static readonly string[] Functions={"Dimmer","Red","Green","Blue","White","Amber","UV","Pan","Pan fine","Tilt","Tilt fine","Focus","Zoom","Strobe","Prism","Prism rotation","Gobo","Shutter"};
}
