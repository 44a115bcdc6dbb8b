/*
 * Draws a preview of a timeline segment's pan/tilt path. It samples DmxAnimation at evenly spaced
 * times and around each keyframe, and maps the Pan and Tilt channels to values from 0 to 1. It
 * then fits the points into the control with a 5-pixel margin and strokes them, adding a start dot
 * and an end arrow. While loaded, it listens to the bound segment and redraws when MotionLabel
 * changes.
 */
using System.Windows;
using System.Windows.Media;
using SoundBoard.App.Services; using SoundBoard.App.ViewModels;
namespace SoundBoard.App.Views.Controls;
public sealed class DmxSegmentMotion : FrameworkElement
{
    public static readonly DependencyProperty SegmentProperty=DependencyProperty.Register(nameof(Segment),typeof(DmxTimelineSegment),typeof(DmxSegmentMotion),new PropertyMetadata(null,Changed)); public DmxTimelineSegment? Segment{get=>(DmxTimelineSegment?)GetValue(SegmentProperty);set=>SetValue(SegmentProperty,value);}
    private DmxTimelineSegment? _observed; public DmxSegmentMotion(){IsHitTestVisible=false;Loaded+=(_,_)=>Attach();Unloaded+=(_,_)=>Detach();}
    /// <summary>
    /// Replacing Segment re-runs Attach, which moves the PropertyChanged subscription from the old
    /// segment to the new one.
    /// </summary>
    private static void Changed(DependencyObject sender,DependencyPropertyChangedEventArgs args){((DmxSegmentMotion)sender).Attach();}
    private void Detach(){if(_observed is not null)_observed.PropertyChanged-=Updated;_observed=null;}
    private void Attach(){Detach();_observed=Segment;if(_observed is not null)_observed.PropertyChanged+=Updated;InvalidateVisual();}
    private void Updated(object? sender,System.ComponentModel.PropertyChangedEventArgs args){if(args.PropertyName==nameof(DmxTimelineSegment.MotionLabel))InvalidateVisual();}
    /// <summary>
    /// Nothing is drawn without motion or when the control is smaller than 8 by 4 pixels.
    /// </summary>
    protected override void OnRender(DrawingContext drawing){base.OnRender(drawing);var segment=Segment;if(segment is null||!segment.HasMotion||ActualWidth<8||ActualHeight<4)return;
        // A function without exactly one channel falls back to the centre 0.5. With one matching
        // "fine" channel the value is 16-bit, so coarse 128 and fine 0 give 32768/65535, about
        // 0.5; otherwise it is coarse/255.
        double Value(Dictionary<int,int> frame,string function){var values=segment.Values.Where(v=>v.Function==function).ToArray();if(values.Length!=1)return .5;var coarse=values[0];var fine=segment.Values.Where(v=>v.Function==function+" fine").ToArray();return fine.Length==1?(frame[coarse.Offset]*256+frame[fine[0].Offset])/65535.0:frame[coarse.Offset]/255.0;}
        Point Sample(double t){var f=DmxAnimation.Evaluate(segment,t);return new(Value(f,"Pan"),Value(f,"Tilt"));}
        // There are 65 times from 0 to 1 in steps of 1/64, plus each keyframe position and points
        // just before and after it, clamped to 0..1. This makes jumps at keyframes show as sharp
        // corners.
        var raw=Enumerable.Range(0,65).Select(i=>i/64.0).Concat(segment.Keyframes.SelectMany(k=>new[]{Math.Max(0,k.Position-.0000001),k.Position,Math.Min(1,k.Position+.0000001)})).Distinct().OrderBy(t=>t).ToArray().Select(Sample).ToArray();
        // The smaller of the two ratios keeps the aspect ratio. The tiny minimum span prevents
        // division by zero when the path is a point or a straight line; for example, width 110
        // with spanX 0.5 gives 200.
        double minX=raw.Min(p=>p.X),minY=raw.Min(p=>p.Y),spanX=raw.Max(p=>p.X)-minX,spanY=raw.Max(p=>p.Y)-minY,scale=Math.Min((ActualWidth-10)/Math.Max(spanX,.00000001),(ActualHeight-10)/Math.Max(spanY,.00000001));
        // Offsets centre the scaled path in both directions.
        Point P(Point p)=>new((ActualWidth-spanX*scale)/2+(p.X-minX)*scale,(ActualHeight-spanY*scale)/2+(p.Y-minY)*scale);
        var points=raw.Select(P).ToArray();var geometry=new StreamGeometry();using(var g=geometry.Open())for(int i=0;i<points.Length;i++){if(i==0)g.BeginFigure(points[i],false,false);else g.LineTo(points[i],true,false);}geometry.Freeze();
        // A wide black stroke under the thin cyan one gives the line an outline.
        drawing.DrawGeometry(null,new(Brushes.Black,3.5),geometry);drawing.DrawGeometry(null,new(Brushes.Cyan,1.7),geometry);drawing.DrawEllipse(Brushes.LimeGreen,new Pen(Brushes.Black,1),points[0],2.5,2.5);
        // The arrow points away from the last point more than 3 pixels from the end, so tiny final
        // steps do not skew it. It falls back to the first point, and no arrow is drawn when the
        // path has zero length.
        var end=points[^1];var prior=points.LastOrDefault(p=>(end-p).Length>3,points[0]);var forward=end-prior;if(forward.Length>0){forward.Normalize();var side=new Vector(-forward.Y,forward.X);var arrow=new StreamGeometry();using(var g=arrow.Open()){g.BeginFigure(end,true,true);g.LineTo(end-forward*6+side*3,true,false);g.LineTo(end-forward*6-side*3,true,false);}drawing.DrawGeometry(Brushes.Orange,new Pen(Brushes.Black,1),arrow);}
    }
}
