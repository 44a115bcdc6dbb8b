/*
 * Serializes, loads, saves and checks DMX timeline documents as JSON. Both serializing and loading
 * go through Validate, which rejects malformed data and also rewrites the document in place. It
 * refills each segment value's rules, color presets and inheritance flags from the track's mode.
 * It upgrades effect profiles on fixture tracks and extends legacy-sized group modes to the
 * current default. Save writes through a temporary file so the target is either replaced whole or
 * left untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SoundBoard.App.ViewModels;
using System.IO;
using System.Text.Json;
namespace SoundBoard.App.Services
{
    /// <summary>
    /// The Version init is raised to at least 2 when any track is a group, belongs to a group, or
    /// has a segment value whose IsOverride is false; otherwise the passed version is kept, so
    /// Serialize's 1 only survives for plain fixture timelines.
    /// </summary>
    public sealed record DmxTimelineDocument(int Version,string Name,List<DmxTimelineTrack> Tracks,bool Loop=false,string? ReferenceVideoPath=null){public int Version { get; init; } = Tracks is null || !Tracks.Any(t=>t is not null && (t.IsGroup || t.GroupId.HasValue || t.Segments?.Any(s=>s is not null && s.Values?.Any(v=>v is not null && !v.IsOverride)==true)==true))?Version:Math.Max(2,Version);}
    public static class DmxTimelineStore
    {
        /// <summary>
        /// Always starts at version 1 and lets the record raise it, then validates before producing
        /// indented JSON, so invalid timelines never reach text.
        /// </summary>
        public static string Serialize(string name,IEnumerable<DmxTimelineTrack> tracks,bool loop=false,string? referenceVideoPath=null)
        {
            var document=new DmxTimelineDocument(1,name,tracks.ToList(),loop,referenceVideoPath);
            Validate(document);
            return JsonSerializer.Serialize(document,new JsonSerializerOptions{WriteIndented=true});
        }
        public static DmxTimelineDocument Load(string path)
        {
            // A JSON literal null deserializes to null and is reported as an empty timeline;
            // Validate then both checks and normalizes the loaded document.
            var document=JsonSerializer.Deserialize<DmxTimelineDocument>(File.ReadAllText(path))
                ??throw new InvalidDataException(DesktopText.Get("UI_Empty_timeline_dbb3a972"));
            Validate(document);
            return document;
        }
        public static void Save(string path,string json)
        {
            // The random suffix keeps concurrent saves to the same path from sharing a temp file,
            // and keeping it beside the target keeps the replace or move on one volume.
            var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
            try
            {
                File.WriteAllText(temp,json);
                if(File.Exists(path))
                    File.Replace(temp,path,null);
                else
                    File.Move(temp,path);
            }
            finally
            {
                // Only leaves a temp file behind on failure; after a successful Replace or Move it
                // no longer exists.
                if(File.Exists(temp))
                    File.Delete(temp);
            }
        }
        public static void Validate(DmxTimelineDocument doc)
        {
            // Only versions 1 and 2 are accepted, with at most 512 tracks.
            if(doc.Version is not (1 or 2)||string.IsNullOrWhiteSpace(doc.Name)||doc.Tracks is null||doc.Tracks.Count>512)
                throw new InvalidDataException(DesktopText.Get("UI_Invalid_timeline_format_8fe66c02"));
            var groups=doc.Tracks.Where(t=>t is not null&&t.IsGroup).ToArray();
            // Groups need a non-empty unique Id and cannot themselves belong to a group, and every
            // member's GroupId must name an existing group, so nesting is one level deep.
            if(groups.Any(g=>g.Id==Guid.Empty||g.GroupId is not null)||
                groups.Select(g=>g.Id).Distinct().Count()!=groups.Length||
                doc.Tracks.Any(t=>t is not null&&t.GroupId is {} gid&&!groups.Any(g=>g.Id==gid)))
                throw new InvalidDataException(DesktopText.Get("Dmx_InvalidGroups"));
            foreach(var track in doc.Tracks)
            {
                if(track is null||string.IsNullOrWhiteSpace(track.Name)||string.IsNullOrWhiteSpace(track.ProfileName)||track.Mode is null||track.Segments is null)
                    throw new InvalidDataException(DesktopText.Get("UI_Invalid_fixture_eca94d8f"));
                // Each track's mode is checked by wrapping it in a one-mode profile draft and
                // running the profile editor's validation.
                var draft=new DmxProfileDraft{Name=track.ProfileName};draft.Modes.Add(track.Mode);
                var preview=new DmxProfilesPreview(new[]{draft});
                if(!preview.Validate())throw new InvalidDataException(preview.Error);
                var defaultMode=DmxGroupEvaluation.CreateMode();
                // The legacy mode is the default group mode cut to this track's channel count; a
                // group of 13 or 14 channels must match it exactly, any other group must match the
                // full default, both compared by their JSON text.
                var legacyMode=DmxGroupEvaluation.CreateMode();
                while(legacyMode.Channels.Count>track.Mode.Channels.Count)legacyMode.Channels.RemoveAt(legacyMode.Channels.Count-1);
                bool legacySizedGroup = track.IsGroup && (track.Mode.Channels.Count is 13 or 14);
                bool exactLegacyGroup = legacySizedGroup && JsonSerializer.Serialize(track.Mode) == JsonSerializer.Serialize(legacyMode);
                if(track.IsGroup && !exactLegacyGroup && JsonSerializer.Serialize(track.Mode) != JsonSerializer.Serialize(defaultMode)) throw new InvalidDataException(DesktopText.Get("Dmx_InvalidGroups"));
                // Fixture channels must lie in 1..512: address 505 with 8 channels ends at 512 and
                // passes, 506 would end at 513 and fail.
                if(!track.IsGroup&&(track.Address<1||track.Address+track.Mode.Channels.Count-1>512))
                    throw new InvalidDataException(DesktopText.Get("UI_The_fixture_must_fit_within_6c348d8c"));
                double end=0;
                if(track.Segments.Any(s=>s is null)) throw new InvalidDataException(DesktopText.Get("UI_Invalid_segment_7a0b4f72"));
                // Segments are checked in start order; end holds the previous segment's end, and
                // the tiny tolerance lets a segment start exactly where the last one stopped
                // despite rounding.
                foreach(var segment in track.Segments.OrderBy(s=>s.Start))
                {
                    if(string.IsNullOrWhiteSpace(segment.Name)) throw new InvalidDataException(DesktopText.Get("UI_Invalid_or_overlapping_segment_ec7fb0d2"));

                    // Each segment must last at least 0.1 s, finish by 3600 s and carry exactly
                    // one value per mode channel.
                    if(!double.IsFinite(segment.Start) || !double.IsFinite(segment.Duration) || segment.Start<0 || segment.Start<end-0.00000001 || segment.Duration<0.1 || segment.Start+segment.Duration>3600
                       || segment.Values is null || segment.Values.Count!=track.Mode.Channels.Count)
                        throw new InvalidDataException(DesktopText.Get("UI_Invalid_or_overlapping_segment_ec7fb0d2"));

                    for(int i=0;i<segment.Values.Count;i++)
                    {
                        var value=segment.Values[i];
                        var channel=track.Mode.Channels[i];
                        // Values are matched to channels by position, and offset, name and
                        // function must agree.
                        if(value is null || value.Offset!=channel.Offset || value.Name!=channel.Name || value.Function!=channel.Function || value.Value is < 0 or >255)
                            throw new InvalidDataException(DesktopText.Get("UI_Segment_channels_do_not_match_675f6693"));
                        if(value.GroupChannelDefinition is { } definition)
                        {
                            if(!track.IsGroup||!DmxGroupEvaluation.IsProfileEffect(value.Function)||
                             definition.Function!=value.Function||definition.Rules is null||
                             definition.ColorPresets is null||!DmxGroupEvaluation.CanMap(definition))
                                throw new InvalidDataException(DesktopText.Get("Dmx_InvalidGroups"));
                        }
                        // Rules are rebuilt as copies rather than trusted from the file; group
                        // definition rules are re-pointed at this value's own offset as their
                        // condition channel.
                        value.Rules=(value.GroupChannelDefinition?.Rules??channel.Rules)
                            .Select(r=>
                            {
                                var copy=r.Copy();
                                if(value.GroupChannelDefinition is not null)
                                    copy.ConditionChannel=value.Offset;
                                return copy;
                            })
                            .ToList();
                        value.ColorPresets=channel.ColorPresets.ToList();
                        value.CanInherit=track.GroupId is not null||track.IsGroup;
                        value.IsGroupStrobe=track.IsGroup&&value.Function=="Strobe";
                    }
                    DmxAnimation.Validate(segment);
                    end=segment.Start+segment.Duration;
                }
                // When the upgrade changes a fixture mode, each stored value takes the new
                // function of its channel by offset; Single throws if an offset is missing or
                // repeated.
                if(!track.IsGroup&&DmxEffectProfileUpgrade.Upgrade(track.Mode))
                    foreach(var segment in track.Segments)
                        foreach(var value in segment.Values)
                            value.Function=track.Mode.Channels.Single(c=>c.Offset==value.Offset).Function;
                // Runs after the segment checks, which compared values against the shorter legacy
                // mode; each added channel gets a zero, non-override, inheriting value in every
                // segment and a zero in every keyframe.
                if(exactLegacyGroup)
                    foreach(var extra in defaultMode.Channels.Skip(track.Mode.Channels.Count))
                    {
                        track.Mode.Channels.Add(extra);
                        foreach(var segment in track.Segments)
                        {
                            segment.Values.Add(new()
                            {
                                Offset=extra.Offset,Name=extra.Name,Function=extra.Function,Value=0,IsOverride=false,CanInherit=true
                            });
                            foreach(var keyframe in segment.Keyframes)
                                keyframe.Values.Add(extra.Offset,0);
                        }
                    }
            }
        }
    }
}
