/*
 * Holds editable DMX fixture profiles for a profile editor. The selected profile and selected mode
 * decide which collections the add and delete commands change. The constructor copies every source
 * profile, so edits stay in this object. Commands report problems by setting Error instead of
 * throwing. Validate walks profiles, modes, channels and rules and stops at the first failure.
 * Static factories build the built-in catalogue, each fixture assembled with consecutive channel
 * offsets from 1.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SoundBoard.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
namespace SoundBoard.App.ViewModels;
public sealed class DmxProfilesPreview : ObservableObject {
    public ObservableCollection<DmxProfileDraft> Profiles { get; }
    /// <summary>
    /// Validate rejects any channel or rule function not in this list, compared exactly and
    /// case-sensitively.
    /// </summary>
    public static string[] Functions { get; } = ["Unassigned","Dimmer","Red","Green","Blue","White","Amber","UV","Strobe","Pan","Pan fine","Tilt","Tilt fine","Color wheel","Gobo","Focus","Zoom","Shutter","Program","Speed","Custom","Prism","Prism rotation"];
  public bool IsSaveSuccessful { get; private set; }
    /// <summary>
    /// IsSaveSuccessful turns true only when Error is set to the text under the saved key, and
    /// false for any other message or an empty string; an unchanged value does nothing.
    /// </summary>
    public string Error { get => _error; set { if (!SetProperty(ref _error, value)) return; IsSaveSuccessful = value == DesktopText.Get("UI_Profiles_saved_31c9a779"); OnPropertyChanged(nameof(IsSaveSuccessful)); } }
  private string _error = "";
  private DmxProfileDraft? _selectedProfile;
  /// <summary>
  /// Changing the profile moves the mode selection to its first mode, or null when it has none, and
  /// clears any old error.
  /// </summary>
  public DmxProfileDraft? SelectedProfile { get => _selectedProfile; set { if (SetProperty(ref _selectedProfile, value)) { SelectedMode = value?.Modes.FirstOrDefault(); Error = ""; } } }
  private DmxModeDraft? _selectedMode;
  public DmxModeDraft? SelectedMode { get => _selectedMode; set => SetProperty(ref _selectedMode, value); }
  public DmxProfilesPreview(IEnumerable<DmxProfileDraft> source) { Profiles = new(source.Select(p => p.Copy())); SelectedProfile = Profiles.FirstOrDefault(); }
  /// <summary>
  /// The name follows the flag: with duplicate set it is the draft's name plus the copy suffix,
  /// otherwise the new-fixture text. A fresh Guid keeps ids distinct for Validate, and an empty
  /// mode is added if needed so the new selection has a mode.
  /// </summary>
  public void AddProfile(bool duplicate) { var p = duplicate && SelectedProfile is not null ? SelectedProfile.Copy() : new DmxProfileDraft(); p.Id = Guid.NewGuid(); p.Name = UniqueName(duplicate ? DesktopText.Concat(p.Name, DesktopText.Get("UI_copy_f06ae45a")) : DesktopText.Get("UI_New_fixture_7393daea"), Profiles.Select(x=>x.Name)); if (p.Modes.Count == 0) p.Modes.Add(new()); Profiles.Add(p); SelectedProfile = p; }
    public void DeleteProfile() { if (SelectedProfile is not null) { Profiles.Remove(SelectedProfile); SelectedProfile = Profiles.FirstOrDefault(); } }
    public void AddMode() { if (SelectedProfile is null) return; var m = new DmxModeDraft { Name = UniqueName(DesktopText.Get("UI_New_mode_97d83a4f"), SelectedProfile.Modes.Select(x=>x.Name)) }; SelectedProfile.Modes.Add(m); SelectedMode = m; }
    /// <summary>
    /// Deleting the last mode only sets Error, matching Validate's rule that a profile keeps at
    /// least one mode.
    /// </summary>
    public void DeleteMode() { if (SelectedProfile is null || SelectedMode is null) return; if (SelectedProfile.Modes.Count == 1) { Error = DesktopText.Get("UI_Keep_at_least_one_mode_ba91d1c1"); return; } SelectedProfile.Modes.Remove(SelectedMode); SelectedMode = SelectedProfile.Modes.First(); }
    /// <summary>
    /// Appending with Offset = count + 1 keeps offsets consecutive; 512 is the size of one DMX
    /// universe.
    /// </summary>
    public void AddChannel() { if (SelectedMode is null) return; if (SelectedMode.Channels.Count == 512) { Error = DesktopText.Get("UI_A_mode_cannot_exceed_512_e17d18d4"); return; } SelectedMode.Channels.Add(new DmxChannelDraft { Offset = SelectedMode.Channels.Count + 1 }); }
    /// <summary>
    /// Deletion is refused while another channel has a rule on this offset. Otherwise rules past it
    /// shift down and channels are renumbered, so references stay on the same channels. Deleting
    /// offset 3 of 5 turns a rule on 5 into one on 4, and channels 4 and 5 become 3 and 4.
    /// </summary>
    public void DeleteChannel(DmxChannelDraft? channel) { if (SelectedMode is null || channel is null) return; if (SelectedMode.Channels.Any(c=>c!=channel&&c.Rules.Any(r=>r.ConditionChannel==channel.Offset))) { Error=DesktopText.Get("UI_Remove_rules_referencing_this_channel_64107d4f"); return; } foreach(var rule in SelectedMode.Channels.SelectMany(c=>c.Rules)) if(rule.ConditionChannel>channel.Offset)rule.ConditionChannel--; SelectedMode.Channels.Remove(channel); for(int i=0;i<SelectedMode.Channels.Count;i++)SelectedMode.Channels[i].Offset=i+1; }
  /// <summary>
  /// The first failure sets Error and returns false; true leaves Error empty.
  /// </summary>
  public bool Validate() {
    Error = "";
    var ids = new HashSet<Guid>(); foreach (var p in Profiles) { if (!ids.Add(p.Id)) { Error = DesktopText.Get("UI_Each_profile_needs_a_unique_d45b88a8"); return false; } if (string.IsNullOrWhiteSpace(p.Name)) { Error = DesktopText.Get("DMX_ProfileNameRequired"); return false; } var modeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase); if (p.Modes.Count==0) { Error=DesktopText.Format("UI_0_add_at_least_one_6d132ebe",p.Name); return false; } foreach (var mode in p.Modes) {
    // Mode names are compared trimmed and case-insensitively, so "Basic" and " basic " clash.
    if (string.IsNullOrWhiteSpace(mode.Name) || !modeNames.Add(mode.Name.Trim())) { Error = DesktopText.Format("UI_0_each_mode_needs_a_b7600fa4",p.Name); return false; }
    if (mode.Channels.Count is < 1 or > 512) { Error = DesktopText.Format("UI_0_1_add_between_1_76fe09de",p.Name,mode.Name); return false; }

    // Each offset must equal its position plus one, so three channels must hold 1, 2, 3 in order.
    if (mode.Channels.Where((c, i) => c.Offset != i + 1).Any()) { Error = DesktopText.Get("UI_Channel_offsets_must_be_consecutive_3263d709"); return false; }
      if (mode.Channels.Any(c => string.IsNullOrWhiteSpace(c.Name) || c.DefaultValue is < 0 or > 255 || !Functions.Contains(c.Function))) { Error = DesktopText.Format("UI_0_1_check_channel_names_5555bede",p.Name,mode.Name); return false; }
      foreach (var channel in mode.Channels) {
        // A channel with no strobe calibration passes; only one reporting IsValid false fails.
        if (channel.StrobeCalibration is { IsValid: false }) { Error = DesktopText.Get("DMX_StrobeInvalid"); return false; }
        // A null preset list fails, an empty one passes; each preset needs a name, a value 0 to
        // 255 and a colour like #FF00FF.
        if (channel.ColorPresets is null || channel.ColorPresets.Any(p => p is null || string.IsNullOrWhiteSpace(p.Name) || p.Value is < 0 or > 255 || p.Color is null || !System.Text.RegularExpressions.Regex.IsMatch(p.Color, "^#[0-9a-fA-F]{6}$"))) { Error = DesktopText.Get("UI_Invalid_color_preset_enter_a_4785bc9a"); return false; }
        var rules = channel.Rules;
        // The condition channel must be an offset within this mode, and both ranges must lie in 0
        // to 255 with min not above max.
        if (rules is null || rules.Any(r => r is null || r.ConditionChannel < 1 || r.ConditionChannel > mode.Channels.Count || r.ConditionMin < 0 || r.ConditionMax > 255 || r.ConditionMin > r.ConditionMax || r.ValueMin < 0 || r.ValueMax > 255 || r.ValueMin > r.ValueMax || !Functions.Contains(r.Function))) { Error = DesktopText.Format("UI_0_1_invalid_conditional_function_2dffd894",mode.Name,channel.Name); return false; }
        // Two rules clash when their value ranges overlap, unless they watch the same channel with
        // disjoint condition ranges. Channel 2 at 0–100 giving 4–251 and channel 2 at 101–255
        // giving 0–255 pass, but moving the second to channel 3 fails.
        for (int i=0;i<rules.Count;i++) for (int j=i+1;j<rules.Count;j++) { var a=rules[i];var b=rules[j]; if (a.ValueMin <= b.ValueMax && b.ValueMin <= a.ValueMax && (a.ConditionChannel != b.ConditionChannel || (a.ConditionMin <= b.ConditionMax && b.ConditionMin <= a.ConditionMax))) { Error = DesktopText.Format("UI_0_1_conditional_rules_must_a3de974b",mode.Name,channel.Name); return false; } }
      }
    } }
    return true; }
  /// <summary>
  /// Matching ignores case. The basis is used as is when free, otherwise a number from 2 up is
  /// appended: with "Mode" and "mode 2" taken, the result is "Mode 3".
  /// </summary>
  private static string UniqueName(string basis, IEnumerable<string> existing) { var names = existing.ToHashSet(StringComparer.OrdinalIgnoreCase); var candidate = basis; int i = 2; while (names.Contains(candidate)) candidate = $"{basis} {i++}"; return candidate; }
  /// <summary>
  /// The wall-wash profile has a 12-channel mode, with notes on channels 7 to 12, and a 32-channel
  /// mode of eight red, green, blue and white groups: index 5 becomes group 2, Green. It comes
  /// first in the returned list.
  /// </summary>
  public static ObservableCollection<DmxProfileDraft> CreateCatalogue() { var p=new DmxProfileDraft{Name="24 x 12W Wall Wash"}; var m12=new DmxModeDraft{Name="12 CH / A001"}; var functions=new[]{"Dimmer","Red","Green","Blue","White","Strobe","Unassigned","Unassigned","Unassigned","Unassigned","Unassigned","Unassigned"}; var names=new[]{DesktopText.Get("UI_Master_dimmer_53624901"),"Red","Green","Blue","White","Strobe",DesktopText.Get("UI_Function_choice_cd1a66fa"),DesktopText.Get("UI_Function_speed_5b39c595"),DesktopText.Get("UI_R1_dimmer_34e21f8a"),DesktopText.Get("UI_G1_dimmer_da0749d2"),DesktopText.Get("UI_B1_dimmer_946dbd92"),DesktopText.Get("UI_W1_dimmer_45a48e5b")}; for(int i=0;i<12;i++) m12.Channels.Add(new(){Offset=i+1,Name=names[i],Function=functions[i],Notes=i>=6?DesktopText.Get("UI_Mapping_ranges_to_verify_9d303123"):""}); var m32=new DmxModeDraft{Name="32 CH / d001"}; var groups=new[]{"Red","Green","Blue","White"}; for(int i=0;i<32;i++) m32.Channels.Add(new() { Offset=i+1, Name=DesktopText.Format("UI_Group_0_1_076dbfaf",i/4+1,groups[i%4]), Function=groups[i%4] }); p.Modes.Add(m12); p.Modes.Add(m32); return [p,CreateShowtecPar56(),CreateMovingHead18(),DmxMovingBeamProfile.Create(),DmxDualPrism20Profile.Create(),CreateUkingPar(),DmxSplashPwrProfile.Create(),DmxPerimetraleProfile.Create()]; }
    public static DmxProfileDraft CreateUkingPar() {
        var p = new DmxProfileDraft { Name = "UKING Par", Manufacturer = "UKING" };
        var m8 = new DmxModeDraft { Name = "8 CH / A001" };
        var functions = new[] { "Dimmer", "Red", "Green", "Blue", "White", "Strobe", "Program", "Speed" };
        var names = new[] { DesktopText.Get("UI_Master_dimmer_53624901"), "Red", "Green", "Blue", "White", "Strobe", DesktopText.Get("UI_Function_choice_cd1a66fa"), DesktopText.Get("UI_Function_speed_5b39c595") };
        // Indexes 5, 6 and 7 each get their own note key, and the rest share the intensity key.
        for (int i = 0; i < 8; i++) m8.Channels.Add(new() {
            Offset = i + 1, Name = names[i], Function = functions[i], DefaultValue = 0,
            Notes = DesktopText.Get(i == 6 ? "DMX_UkingParPrograms" : i == 7 ? "DMX_UkingParSpeed" : i == 5 ? "DMX_UkingParStrobe" : "DMX_UkingParIntensity")
        });
        var m4 = new DmxModeDraft { Name = "4 CH / d001" };
        // The 4-channel mode reuses names 1 to 4, so Red, Green, Blue and White serve as both name
        // and function.
        for (int i = 0; i < 4; i++) m4.Channels.Add(new() { Offset = i + 1, Name = names[i + 1], Function = names[i + 1], DefaultValue = 0, Notes = DesktopText.Get("DMX_UkingParIntensity") });
        p.Modes.Add(m8); p.Modes.Add(m4); return p;
    }
    public static DmxProfileDraft CreateMovingHead18() {
        var profile = new DmxProfileDraft { Name = "UKING ZQ02371 200W BEAM", Manufacturer = "UKING" };
        var mode = new DmxModeDraft { Name = "18 CH" };
        // Each call appends at the next offset, so the call order below fixes the channel numbers.
        void add(string name, string function, string notes) => mode.Channels.Add(new() { Offset = mode.Channels.Count+1, Name=name, Function=function, DefaultValue=0, Notes=notes });
        // The second channel gets a rule conditioned on itself over 0–255 that marks values 4 to
        // 251 as Strobe.
        add("Dimmer","Dimmer",DesktopText.Get("UI_0_0_255_100_Defaults_19acc831")); add(DesktopText.Get("UI_Stop_strobe_fe3e366b"),"Custom",DesktopText.Get("UI_0_3_and_252_255_14590e0d")); mode.Channels[1].Rules.Add(new(){ ConditionChannel=2, ConditionMin=0,ConditionMax=255,ValueMin=4,ValueMax=251,Function="Strobe"});
        add("Pan","Pan",DesktopText.Get("UI_0_255_coarse_position_CH15_b630ce86")); add("Tilt","Tilt",DesktopText.Get("UI_0_255_coarse_position_CH16_a5f78c23")); add(DesktopText.Get("UI_Pan_tilt_speed_028d4e54"),"Speed",DesktopText.Get("UI_0_fastest_255_slowest_Pan_7a295f98"));
        add(DesktopText.Get("UI_Colour_wheel_e0661b20"),"Color wheel",DesktopText.Get("UI_Fixture_tested_setpoints_0_white_64755a8d")); add("Gobo","Gobo",DesktopText.Get("UI_Manual_setpoints_0_open_WHITE_e8242d67")); add(DesktopText.Get("UI_Gobo_1_96ca5008"),"Gobo",DesktopText.Get("UI_0_open_WHITE_10_20_0e706a30")); add(DesktopText.Get("UI_Gobo_1_rotation_c0d2517d"),"Custom",DesktopText.Get("UI_0_63_position_64_127_9b57ed8b"));
        add("Prism","Prism",DesktopText.Get("UI_0_127_excluded_128_255_f2509c14")); add(DesktopText.Get("UI_Prism_rotation_a287e801"),"Prism rotation",DesktopText.Get("UI_0_127_position_manual_also_d6d79843")); add("Frost","Custom",DesktopText.Get("UI_0_255_channel_listed_detailed_cf6d66e1")); add("Focus","Focus","0: 0%; 255: 100%."); add("Zoom","Zoom","0: 0%; 255: 100%.");
        add("Pan fine","Pan fine",DesktopText.Get("UI_Fine_position_for_CH3_Separate_82b488b6")); add("Tilt fine","Tilt fine",DesktopText.Get("UI_Fine_position_for_CH4_Separate_e6fd47cc")); add("Macro","Program",DesktopText.Get("UI_0_9_none_10_120_4b10eda1")); add(DesktopText.Get("UI_Reset_daee7606"),"Custom",DesktopText.Get("UI_0_127_unused_128_255_787d118c"));
        var colors = new[]{("White","#FFFFFF"),("Red","#FF0000"),("Yellow","#FFFF00"),("Blue","#0000FF"),("Green","#008000"),(DesktopText.Get("UI_Pink_fuchsia_9c1fc86a"),"#FF00FF"),(DesktopText.Get("UI_Golden_yellow_df84a4de"),"#FFD700"),(DesktopText.Get("UI_Light_blue_087adcfa"),"#87CEFA"),(DesktopText.Get("UI_Light_green_b561c35b"),"#90EE90"),(DesktopText.Get("UI_Orange_78e7771b"),"#FFA500")};
        // The presets go on the sixth channel, the colour wheel, at values 0, 5, 10 up to 45 in
        // list order.
        mode.Channels[5].ColorPresets = colors.Select((c,i)=>new DmxColorPreset(c.Item1,i*5,c.Item2)).ToList();
        profile.Modes.Add(mode);
        return profile;
    }
    public static DmxProfileDraft CreateShowtecPar56() {
        var p = new DmxProfileDraft { Name = "LED Par 56 Short (42417)", Manufacturer = "Showtec" };

        var m = new DmxModeDraft { Name = "6 CH" };
        m.Channels.Add(new() { Offset = 1, Name = "Red", Function = "Red", Notes = DesktopText.Get("UI_0_255_intensity_Use_CH6_605ba89f") });
        m.Channels.Add(new() { Offset = 2, Name = "Green", Function = "Green", Notes = DesktopText.Get("UI_0_255_intensity_Use_CH6_605ba89f") });
        m.Channels.Add(new() { Offset = 3, Name = "Blue", Function = "Blue", Notes = DesktopText.Get("UI_0_255_intensity_Use_CH6_605ba89f") });
        m.Channels.Add(new() { Offset = 4, Name = DesktopText.Get("UI_Full_color_f8b8c471"),  Function = "Custom", Notes =DesktopText.Get("UI_Preset_colors_Exact_value_ranges_f9cb88d1") });
        m.Channels.Add(new() { Offset = 5, Name = DesktopText.Get("UI_Strobe_speed_479261ac"), Function = "Custom", Notes =DesktopText.Get("UI_Strobe_and_program_speed_Exact_13f976c1") });
        m.Channels.Add(new() { Offset = 6, Name = "Mode", Function = "Program", Notes = DesktopText.Get("UI_0_63_RGB_control_64_c2e488a7")});

        p.Modes.Add(m);
        return p;
    }
}
