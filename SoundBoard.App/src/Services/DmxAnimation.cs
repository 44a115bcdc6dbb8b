/*
 * Interpolates DMX channel values across a timeline segment whose keyframes sit at positions 0 to
 * 1, with the segment's own channel values standing in for position 0. Evaluate takes each
 * channel's curve from the earlier keyframe, drops to Hold where CanRamp refuses a ramp, and
 * blends coarse and fine Pan or Tilt as one 16-bit value. Validate checks the ascending order
 * Evaluate relies on, and Slice uses Points and Evaluate to copy a sub-range into another segment.
 */
using SoundBoard.App.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SoundBoard.App.Services;

public sealed record DmxCurve(string Kind = "Hold", double From = 0, double To = 1);
/// <summary>
/// Copy builds new Values and Curves dictionaries, so edits to the copy's maps leave the original's
/// maps untouched.
/// </summary>
public sealed class DmxKeyframe { public double Position { get; set; } public Dictionary<int,int> Values{get;set;}=[]; public Dictionary<int,DmxCurve> Curves{get;set;}=[]; public DmxKeyframe Copy()=>new(){Position=Position,Values=new(Values),Curves=new(Curves)}; }
public static class DmxAnimation
{
 public const double StrobeStepSeconds = 250.0 / 1000.0;
 /// <summary>
 /// Returns sorted copies with a position-0 point; that point's values are always replaced by the
 /// segment's base values, while a keyframe already at 0 keeps its curves.
 /// </summary>
 public static List<DmxKeyframe> Points(DmxTimelineSegment segment){var points=segment.Keyframes.Select(k=>k.Copy()).OrderBy(k=>k.Position).ToList(); if(points.Count==0 || points[0].Position!=0) points.Insert(0,new(){Values=segment.Values.ToDictionary(v=>v.Offset,v=>v.Value)}); points[0].Values=segment.Values.ToDictionary(v=>v.Offset,v=>v.Value);return points;}
 public static bool CanRamp(DmxTimelineValue channel,IDictionary<int,int> a,IDictionary<int,int> b)
 {
  if(channel.Rules.Count==0)return IsContinuous(channel.Function);
  // Some continuous rule must hold both endpoint values and both condition values, and the
  // condition channel must not change unless it is this channel; a missing key makes indexing
  // throw.
  return channel.Rules.Any(r=>IsContinuous(r.Function)&&a[channel.Offset]>=r.ValueMin&&a[channel.Offset]<=r.ValueMax&&b[channel.Offset]>=r.ValueMin&&b[channel.Offset]<=r.ValueMax&&(r.ConditionChannel==channel.Offset||a[r.ConditionChannel]==b[r.ConditionChannel])&&a[r.ConditionChannel]>=r.ConditionMin&&a[r.ConditionChannel]<=r.ConditionMax&&b[r.ConditionChannel]>=r.ConditionMin&&b[r.ConditionChannel]<=r.ConditionMax);
 }
 public static bool IsContinuous(string function)=>function is "Dimmer" or "Strobe" or "Red" or "Pan" or "Green" or "White" or "Amber" or "Focus" or "Speed" or "Blue" or "Tilt" or "Zoom" or "UV" or "Pan fine" or "Tilt fine";
 /// <summary>
 /// A condition channel absent from values makes that rule miss.
 /// </summary>
 static string FunctionAt(DmxTimelineValue channel,IDictionary<int,int> values)=>channel.Rules.FirstOrDefault(r=>values[channel.Offset]>=r.ValueMin&&values[channel.Offset]<=r.ValueMax&&values.TryGetValue(r.ConditionChannel,out var condition)&&condition>=r.ConditionMin&&condition<=r.ConditionMax)?.Function??channel.Function;
 static bool IsStrobeSpan(DmxTimelineValue channel,IDictionary<int,int> a,IDictionary<int,int> b)=>FunctionAt(channel,a)=="Strobe"&&FunctionAt(channel,b)=="Strobe";
 static double Ease(string kind,double t)=>kind switch{"Ease in"=>t*t,"Ease out"=>1-(1-t)*(1-t),"Ease in/out"=>t*t*(3-2*t),_=>t};
 /// <summary>
 /// Other kinds ease over the From..To sub-range rescaled to 0..1: Ease in, From 0, To 0.5, t 0.5
 /// gives 0.0625/0.25 = 0.25. A flat range falls back to linear t.
 /// </summary>
 static double Fraction(DmxCurve curve,double t){if(curve.Kind=="Hold")return t>=1?1:0;if(curve.Kind=="Step start")return t>0?1:0;var a=Ease(curve.Kind,curve.From);var b=Ease(curve.Kind,curve.To);return b-a<1e-12?t:(Ease(curve.Kind,curve.From+(curve.To-curve.From)*t)-a)/(b-a);}
 public static readonly string[] Curves={"Hold","Step start","Linear","Ease in","Ease out","Ease in/out"};
 public static Dictionary<int,int> Evaluate(DmxTimelineSegment segment,double position,bool forPlayback=false)
 {
  var before=segment.Keyframes.LastOrDefault(k=>k.Position<=position);var after=segment.Keyframes.FirstOrDefault(k=>k.Position>position);
  // A keyframe at 0 is swapped for the base values but lends its curves.
  if(before is null||before.Position==0)before=new(){Values=segment.Values.ToDictionary(v=>v.Offset,v=>v.Value),Curves=before?.Curves??[]};
  if(after is null)return new(before.Values);
  var t=Math.Clamp((position-before.Position)/(after.Position-before.Position),0,1);
  var result=new Dictionary<int,int>();
  foreach(var channel in segment.Values)
  {
   var curve=before.Curves.GetValueOrDefault(channel.Offset)??new("Hold");
   if(curve.Kind is not "Hold" and not"Step start"&&!CanRamp(channel,before.Values,after.Values))curve=new("Hold");
   var point=t;
   // Strobe spans move in whole StrobeStepSeconds steps: span 0 to 0.5 with Duration 10 is 5;
   // position 0.13 is 1.3 elapsed, floored to 1.25, so point 0.25.
   if(forPlayback&&curve.Kind is not "Hold" and not"Step start"&&IsStrobeSpan(channel,before.Values,after.Values))point=Math.Clamp(Math.Floor(Math.Max(0,(position-before.Position)*segment.Duration)/StrobeStepSeconds+1e-9)*StrobeStepSeconds/((after.Position-before.Position)*segment.Duration),0,1);
   var fraction=Fraction(curve,point);
   DmxTimelineValue? fine=null;
   // Pairing needs exactly one channel of the coarse function and one of its fine function.
   if(channel.Function is "Pan"or"Tilt"){var fines=segment.Values.Where(v=>v.Function==channel.Function+" fine").ToArray();if(fines.Length==1&&segment.Values.Count(v=>v.Function==channel.Function)==1)fine=fines[0];}
   if(channel.Function is "Pan"or"Tilt"&&fine is not null)
   {
    var a=before.Values[channel.Offset]*256+before.Values[fine.Offset];var b=after.Values[channel.Offset]*256+after.Values[fine.Offset];
    // 256 to 512 at fraction 0.5 gives 384, written as coarse 1, fine 128; this overwrites the
    // fine channel whatever its order.
    var value=(int)Math.Round(a+(b-a)*fraction);result[channel.Offset]=value>>8;result[fine.Offset]=value&255;
   }
   else if(!result.ContainsKey(channel.Offset))
    result[channel.Offset]=(int)Math.Round(before.Values[channel.Offset]+(after.Values[channel.Offset]-before.Values[channel.Offset])*fraction);
  }
  return result;
 }
 public static void Validate(DmxTimelineSegment segment)
 {
  if(segment.Keyframes==null||segment.Keyframes.Count>1000)throw new InvalidDataException(DesktopText.Get("UI_Invalid_keyframes_26471440"));
  double before=-1;foreach(var point in segment.Keyframes)
  {
   // Each keyframe must hold exactly the segment's channels at 0..255, and curves only for those,
   // with a known kind and 0 <= From < To <= 1.
   if(point==null||!double.IsFinite(point.Position)||point.Position is<0 or>1||point.Position<=before||point.Values==null||point.Curves==null||point.Values.Count!=segment.Values.Count||segment.Values.Any(v=>!point.Values.TryGetValue(v.Offset,out var value)||value is<0 or>255)||point.Curves.Any(p=>!point.Values.ContainsKey(p.Key)||p.Value==null||!Curves.Contains(p.Value.Kind)||!double.IsFinite(p.Value.From)||!double.IsFinite(p.Value.To)||p.Value.From is<0 or>1||p.Value.To is<0 or>1||p.Value.From>=p.Value.To))throw new InvalidDataException(DesktopText.Get("UI_Invalid_keyframe_values_timing_or_d0c138c3"));
   before=point.Position;
  }
 }
 public static void Slice(DmxTimelineSegment source, DmxTimelineSegment target, double from, double to)
 {
  if(source.Keyframes.Count==0)return;
  var points=Points(source);
  var positions=points.Select(p=>p.Position).Where(p=>p>from&&p<to).Prepend(from).Append(to).ToArray();
  var keyframes=new List<DmxKeyframe>();
  for(var i=0;i<positions.Length;i++)
  {
   var position=positions[i];var before=points.Last(k=>k.Position<=position);var after=points.FirstOrDefault(k=>k.Position>position);
   var curves=new Dictionary<int,DmxCurve>(before.Curves);
   if(after is not null && i+1<positions.Length)
    foreach(var pair in before.Curves)
    {
     var curve=pair.Value;
     // From 0, To 1 between keyframes 0.2 and 0.6, sliced 0.4 to 0.6, becomes From 0.5, To 1, so
     // the shape continues.
     curves[pair.Key]=curve with{From=curve.From+(curve.To-curve.From)*(position-before.Position)/(after.Position-before.Position),To=curve.From+(curve.To-curve.From)*(positions[i+1]-before.Position)/(after.Position-before.Position)};
    }
   keyframes.Add(new(){Position=(position-from)/(to-from),Values=Evaluate(source,position),Curves=curves});
  }
  foreach(var channel in target.Values)
  {
   // IsOverride is restored after assigning Value so that flag stays as it was.
   var preserve=channel.IsOverride;
   channel.Value=keyframes[0].Values[channel.Offset];
   channel.IsOverride=preserve;
  }
  target.Keyframes=keyframes;
 }
}
