/*
 * Backs a fixture-profile editor and the settings panel for a local HTTP API. DmxProfilesPreview
 * holds an editable list of profile drafts plus the selected profile and mode; the add and delete
 * commands keep channel offsets consecutive and rule references in step, and Validate checks the
 * whole list before it is accepted, reporting the first problem through Error. The static factory
 * methods build a built-in catalogue of ready-made profiles. LocalApiSettingsViewModel checks the
 * address and port the user entered, then restarts the server with the supplied request gateways
 * and publishes status text.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Net;
using CommunityToolkit.Mvvm.ComponentModel;
using SoundBoard.App.Services;
using static SoundBoard.App.Services.DesktopText;

namespace SoundBoard.App.ViewModels;

public sealed class DmxProfilesPreview : ObservableObject
{
    private string _error = "";
    private DmxProfileDraft? _selectedProfile;
    private DmxModeDraft? _selectedMode;
    /// <summary>
    /// The collection is a new list built from Copy() of each source draft. The first profile is
    /// selected, which in turn selects its first mode.
    /// </summary>
    public DmxProfilesPreview(IEnumerable<DmxProfileDraft> source)
    {
        Profiles=new ObservableCollection<DmxProfileDraft>(source.Select(p=>p.Copy()));
        SelectedProfile=Profiles.FirstOrDefault();
    }
    public ObservableCollection<DmxProfileDraft> Profiles {get;}
    public bool IsSaveSuccessful {get;private set;}
    /// <summary>
    /// The setter raises the IsSaveSuccessful change by hand because that property has no backing
    /// field of its own. It only does so when the text actually changes.
    /// </summary>
    public string Error
    {
        get=>_error;
        set
        {
            if(!SetProperty(ref _error,value)) return;
            // IsSaveSuccessful is true only while Error holds exactly the "profiles saved" text.
            // Any other message, including the empty string, makes it false.
            IsSaveSuccessful=value == Get("UI_Profiles_saved_31c9a779");
            OnPropertyChanged(nameof(IsSaveSuccessful));
        }
    }
    public DmxProfileDraft? SelectedProfile
    {
        get=>_selectedProfile;
        // Selecting a different profile also selects that profile's first mode, or null if it has
        // none, and clears any earlier message.
        set
        {
            if(SetProperty(ref _selectedProfile,value)) {SelectedMode=value?.Modes.FirstOrDefault(); Error="";}
        }
    }
    public DmxModeDraft? SelectedMode {get=>_selectedMode;set=>SetProperty(ref _selectedMode,value);}
    /// <summary>
    /// With duplicate false, or with no profile selected, a blank draft is created. Either way the
    /// new profile gets a fresh Id, so Validate's unique-Id check passes. It always has at least
    /// one mode and becomes the selection.
    /// </summary>
    public void AddProfile(bool duplicate)
    {
        DmxProfileDraft next=duplicate && SelectedProfile is not null ? SelectedProfile.Copy() : new();
        next.Id=Guid.NewGuid();
        // A copy gets the copy suffix added to the original name. UniqueName then adds a number if
        // that name is already taken.
        string basis=duplicate ? Concat(next.Name,Get("UI_copy_f06ae45a")) : Get("UI_New_fixture_7393daea");
        next.Name=UniqueName(basis,Profiles.Select(x=>x.Name));
        if(next.Modes.Count==0) next.Modes.Add(new DmxModeDraft());
        Profiles.Add(next);SelectedProfile=next;
    }
    public void DeleteProfile()
    {
        if(SelectedProfile is null) return;
        Profiles.Remove(SelectedProfile);
        // After a deletion the first remaining profile is selected, or null when the list is
        // empty.
        SelectedProfile=Profiles.FirstOrDefault();
    }
    public void AddMode()
    {
        if(SelectedProfile is null) return;
        var mode=new DmxModeDraft{Name=UniqueName(Get("UI_New_mode_97d83a4f"),SelectedProfile.Modes.Select(x=>x.Name))};
        SelectedProfile.Modes.Add(mode);SelectedMode=mode;
    }
    public void DeleteMode()
    {
        if(SelectedProfile is null || SelectedMode is null) return;
        // A profile must keep at least one mode, so removing the last one is refused with a
        // message and nothing changes.
        if(SelectedProfile.Modes.Count==1) {Error=Get("UI_Keep_at_least_one_mode_ba91d1c1");return;}
        SelectedProfile.Modes.Remove(SelectedMode);SelectedMode=SelectedProfile.Modes.First();
    }
    public void AddChannel()
    {
        if(SelectedMode is null) return;
        // A mode is capped at 512 channels, the same upper limit Validate applies.
        if(SelectedMode.Channels.Count==512){Error=Get("UI_A_mode_cannot_exceed_512_e17d18d4");return;}
        // Each new channel's offset is the count plus one, which keeps offsets consecutive from 1
        // as Validate requires.
        SelectedMode.Channels.Add(new DmxChannelDraft{Offset=SelectedMode.Channels.Count+1});
    }
    public void DeleteChannel(DmxChannelDraft channel)
    {
        // A channel that other channels' rules use as their condition cannot be deleted. The check
        // skips the channel's own rules, so rules that point at the channel being deleted do not
        // block it.
        if(SelectedMode is null || channel is null) return;
        if(SelectedMode.Channels.Any(c=>c!=channel&&c.Rules.Any(r=>r.ConditionChannel==channel.Offset)))
        {Error=Get("UI_Remove_rules_referencing_this_channel_64107d4f");return;}
        // Rules that point above the removed offset move down by one before the channel is removed
        // and the offsets are renumbered. For example, deleting offset 3 turns a condition on
        // channel 5 into channel 4, matching the channel's new offset.
        foreach(var rule in SelectedMode.Channels.SelectMany(c=>c.Rules)) if(rule.ConditionChannel>channel.Offset) rule.ConditionChannel--;
        SelectedMode.Channels.Remove(channel);
        for(int i=0;i<SelectedMode.Channels.Count;i++) SelectedMode.Channels[i].Offset=i+1;
    }
    /// <summary>
    /// The checks run in order, and the first failure sets Error and returns false; on success
    /// Error is left empty. Profile and mode names are compared after trimming and without regard
    /// to case. Function names must match an entry in Functions exactly.
    /// </summary>
    public bool Validate()
    {
        Error="";
        var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase); var ids=new HashSet<Guid>();
        foreach(var p in Profiles)
        {
            if(!ids.Add(p.Id)){Error=Get("UI_Each_profile_needs_a_unique_d45b88a8");return false;}
            if(string.IsNullOrWhiteSpace(p.Name)||!names.Add(p.Name.Trim())){Error=Get("UI_Each_profile_needs_a_unique_256fc273");return false;}
            var modeNames=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if(p.Modes.Count==0){Error=Format("UI_0_add_at_least_one_6d132ebe",p.Name);return false;}
            foreach(var mode in p.Modes)
            {
                if(string.IsNullOrWhiteSpace(mode.Name)||!modeNames.Add(mode.Name.Trim())){Error=Format("UI_0_each_mode_needs_a_b7600fa4",p.Name);return false;}
                if(mode.Channels.Count is<1 or>512){Error=Format("UI_0_1_add_between_1_76fe09de",p.Name,mode.Name);return false;}
                // Each channel's offset must equal its position plus one. For example, offsets
                // 1,2,4 fail at the third channel.
                if(mode.Channels.Where((c,i)=>c.Offset!=i+1).Any()){Error=Get("UI_Channel_offsets_must_be_consecutive_3263d709");return false;}
                if(mode.Channels.Any(c=>string.IsNullOrWhiteSpace(c.Name)||c.DefaultValue is<0 or>255||!Functions.Contains(c.Function))){Error=Format("UI_0_1_check_channel_names_5555bede",p.Name,mode.Name);return false;}
                foreach(var channel in mode.Channels)
                {
                    // A colour preset needs a name, a value from 0 to 255 and a colour in #RRGGBB
                    // form with six hex digits.
                    if(channel.ColorPresets is null || channel.ColorPresets.Any(p=>p is null||string.IsNullOrWhiteSpace(p.Name)||p.Value is<0 or>255||p.Color is null||!System.Text.RegularExpressions.Regex.IsMatch(p.Color,"^#[0-9a-fA-F]{6}$")))
                    {Error=Get("UI_Invalid_color_preset_enter_a_4785bc9a");return false;}
                    var rules=channel.Rules;
                    // A rule's condition channel must be from 1 to the mode's channel count. Its
                    // condition range and value range must each lie within 0 to 255 with min ≤
                    // max.
                    if(rules is null || rules.Any(r=>r is null||r.ConditionChannel is<1||r.ConditionChannel>mode.Channels.Count||r.ConditionMin is<0||r.ConditionMax>255||r.ConditionMin>r.ConditionMax||r.ValueMin is<0||r.ValueMax>255||r.ValueMin>r.ValueMax||!Functions.Contains(r.Function)))
                    {Error=Format("UI_0_1_invalid_conditional_function_2dffd894",mode.Name,channel.Name);return false;}
                    // Every pair of rules is compared. Two rules conflict when their value ranges
                    // overlap and either their condition channels differ or their condition ranges
                    // overlap. For example, values 4–251 on channel 2 and values 0–10 on channel 3
                    // overlap at 4–10, so they are rejected.
                    for(int i=0;i<rules.Count;i++) for(int j=i+1;j<rules.Count;j++)
                    {
                        var left=rules[i]; var right=rules[j];
                        if(left.ValueMin<=right.ValueMax && right.ValueMin<=left.ValueMax
                            && (left.ConditionChannel!=right.ConditionChannel || left.ConditionMin<=right.ConditionMax && right.ConditionMin<=left.ConditionMax))
                        {Error=Format("UI_0_1_conditional_rules_must_a3de974b",mode.Name,channel.Name);return false;}
                    }
                }
            }
        }
        return true;
    }
    /// <summary>
    /// The comparison ignores case. For basis "Mode" with "Mode" and "mode 2" already present,
    /// "Mode 2" is taken, so the result is "Mode 3".
    /// </summary>
    private static string UniqueName(string basis,IEnumerable<string> existing)
    {
        var names=existing.ToHashSet(StringComparer.OrdinalIgnoreCase);
        string name=basis; int i=2; while(names.Contains(name)) name=basis+" "+i++;
        return name;
    }
    /// <summary>
    /// Returns six built-in profiles. The first is built here with two modes: 12 channels and 32
    /// channels.
    /// </summary>
    public static ObservableCollection<DmxProfileDraft> CreateCatalogue()
    {
        var empty=new DmxProfileDraft{Name="24 x 12W Wall Wash"};
        var a12=new DmxModeDraft{Name="12 CH / A001"};
        // Function names for the 12 channels, by position. The last six are left unassigned and
        // get a mapping note, because Notes is only filled when i>=6.
        var a=new[]{"Dimmer","Red","Green","Blue","White","Strobe","Unassigned","Unassigned","Unassigned","Unassigned","Unassigned","Unassigned"};
        var aChannelNames=new[]{Get("UI_Master_dimmer_53624901"),"Red","Green","Blue","White","Strobe",Get("UI_Function_choice_cd1a66fa"),Get("UI_Function_speed_5b39c595"),Get("UI_R1_dimmer_34e21f8a"),Get("UI_G1_dimmer_da0749d2"),Get("UI_B1_dimmer_946dbd92"),Get("UI_W1_dimmer_45a48e5b")};
        for(int i=0;i<12;i++) a12.Channels.Add(new DmxChannelDraft{Offset=i+1,Name=aChannelNames[i],
            Function=a[i],Notes=i>=6?Get("UI_Mapping_ranges_to_verify_9d303123"):""});
        var d32=new DmxModeDraft{Name="32 CH / d001"};
        var d=new[]{"Red","Green","Blue","White"};
        // The 32 channels repeat a four-colour cycle in groups. For i=5, the group is 5/4+1=2 and
        // the colour is d[1], Green.
        for(int i=0;i<32;i++) d32.Channels.Add(new DmxChannelDraft{Offset=i+1,Name=Format("UI_Group_0_1_076dbfaf",i/4+1,d[i%4]),Function=d[i%4]});
        empty.Modes.Add(a12); empty.Modes.Add(d32);
        return [empty,CreateShowtecPar56(),CreateMovingHead18(),DmxMovingBeamProfile.Create(),DmxDualPrism20Profile.Create(),CreateUkingPar()];
    }
    public static DmxProfileDraft CreateUkingPar()
    {
        var p=new DmxProfileDraft{Name="UKING Par",Manufacturer="UKING"};
        var m8=new DmxModeDraft{Name="8 CH / A001"};
        var f=new[]{"Dimmer","Red","Green","Blue","White","Strobe","Program","Speed"};
        var n=new[]{Get("UI_Master_dimmer_53624901"),"Red","Green","Blue","White","Strobe",Get("UI_Function_choice_cd1a66fa"),Get("UI_Function_speed_5b39c595")};
        // The 8-channel mode takes its strobe, program and speed notes by index (5, 6 and 7).
        // Every other channel gets the intensity note.
        for(int i=0;i<8;i++)
        {
            m8.Channels.Add(new DmxChannelDraft{Offset=i+1,Name=n[i],Function=f[i],DefaultValue=0,
                Notes=Get(i switch{6=>"DMX_UkingParPrograms",5=>"DMX_UkingParStrobe",7=>"DMX_UkingParSpeed",_=>"DMX_UkingParIntensity"})});
        }
        var m4=new DmxModeDraft{Name="4 CH / d001"};
        // The 4-channel mode reuses entries 1–4 of the 8-channel names and functions, leaving out
        // the master dimmer.
        for(int i=0;i<4;i++) m4.Channels.Add(new DmxChannelDraft{Offset=i+1,Name=n[i+1],Function=f[i+1],DefaultValue=0,
            Notes=Get("DMX_UkingParIntensity")});
        p.Modes.Add(m8);p.Modes.Add(m4);return p;
    }
    public static DmxProfileDraft CreateMovingHead18()
    {
            var p=new DmxProfileDraft{Name="UKING ZQ02371 200W BEAM",Manufacturer="UKING"};
            var m=new DmxModeDraft{Name="18 CH"};
            // The local helper appends a channel whose offset is the current count plus one. This
            // means the order of the add calls below sets each channel's offset.
            static void add(string name,string function,string notes,ref DmxModeDraft mode) =>
                mode.Channels.Add(new DmxChannelDraft{Offset=mode.Channels.Count+1,Name=name,Function=function,DefaultValue=0,Notes=notes});
            add("Dimmer","Dimmer",Get("UI_0_0_255_100_Defaults_19acc831"),ref m);
            add(Get("UI_Stop_strobe_fe3e366b"),"Custom",Get("UI_0_3_and_252_255_14590e0d"),ref m);
            // The second channel (index 1, offset 2) gets a rule conditioned on its own offset. It
            // maps values 4–251 to Strobe for any condition value from 0 to 255.
            m.Channels[1].Rules.Add(new DmxFunctionRule{ConditionChannel=2,ConditionMin=0,ConditionMax=255,ValueMin=4,ValueMax=251,Function="Strobe"});
            add("Pan","Pan",Get("UI_0_255_coarse_position_CH15_b630ce86"),ref m);
            add("Tilt","Tilt",Get("UI_0_255_coarse_position_CH16_a5f78c23"),ref m);
            add(Get("UI_Pan_tilt_speed_028d4e54"),"Speed",Get("UI_0_fastest_255_slowest_Pan_7a295f98"),ref m);
            add(Get("UI_Colour_wheel_e0661b20"),"Color wheel",Get("UI_Fixture_tested_setpoints_0_white_64755a8d"),ref m);
            add("Gobo","Gobo",Get("UI_Manual_setpoints_0_open_WHITE_e8242d67"),ref m);
            add(Get("UI_Gobo_1_96ca5008"),"Gobo",Get("UI_0_open_WHITE_10_20_0e706a30"),ref m);
            add(Get("UI_Gobo_1_rotation_c0d2517d"),"Custom",Get("UI_0_63_position_64_127_9b57ed8b"),ref m);
            add("Prism","Prism",Get("UI_0_127_excluded_128_255_f2509c14"),ref m);
            add(Get("UI_Prism_rotation_a287e801"),"Prism rotation",Get("UI_0_127_position_manual_also_d6d79843"),ref m);
            add("Frost","Custom",Get("UI_0_255_channel_listed_detailed_cf6d66e1"),ref m);
            add("Focus","Focus","0: 0%; 255: 100%.",ref m);
            add("Zoom","Zoom","0: 0%; 255: 100%.",ref m);
            add("Pan fine","Pan fine",Get("UI_Fine_position_for_CH3_Separate_82b488b6"),ref m);
            add("Tilt fine","Tilt fine",Get("UI_Fine_position_for_CH4_Separate_e6fd47cc"),ref m);
            add("Macro","Program",Get("UI_0_9_none_10_120_4b10eda1"),ref m);
            add(Get("UI_Reset_daee7606"),"Custom",Get("UI_0_127_unused_128_255_787d118c"),ref m);
            var values=new (string name,string color)[]{("White","#FFFFFF"),("Red","#FF0000"),("Yellow","#FFFF00"),("Blue","#0000FF"),("Green","#008000"),(Get("UI_Pink_fuchsia_9c1fc86a"),"#FF00FF"),(Get("UI_Golden_yellow_df84a4de"),"#FFD700"),(Get("UI_Light_blue_087adcfa"),"#87CEFA"),(Get("UI_Light_green_b561c35b"),"#90EE90"),(Get("UI_Orange_78e7771b"),"#FFA500")};
            // The colour wheel is the sixth channel (index 5). Its presets take values in steps of
            // 5 in list order, so White is 0, Red 5 and so on up to 45 for the tenth entry.
            m.Channels[5].ColorPresets=values.Select((c,i)=>new DmxColorPreset(c.name,i*5,c.color)).ToList();
            p.Modes.Add(m); return p;
    }
    public static DmxProfileDraft CreateShowtecPar56()
    {
        var p=new DmxProfileDraft{Name="LED Par 56 Short (42417)",Manufacturer="Showtec"};
        var m=new DmxModeDraft{Name="6 CH"};
        m.Channels.Add(new DmxChannelDraft{Offset=1,Name="Red",Function="Red",Notes=Get("UI_0_255_intensity_Use_CH6_605ba89f")});
        m.Channels.Add(new DmxChannelDraft{Offset=2,Name="Green",Function="Green",Notes=Get("UI_0_255_intensity_Use_CH6_605ba89f")});
        m.Channels.Add(new DmxChannelDraft{Offset=3,Name="Blue",Function="Blue",Notes=Get("UI_0_255_intensity_Use_CH6_605ba89f")});
        m.Channels.Add(new DmxChannelDraft{Offset=4,Name=Get("UI_Full_color_f8b8c471"),Function="Custom",Notes=Get("UI_Preset_colors_Exact_value_ranges_f9cb88d1")});
        m.Channels.Add(new DmxChannelDraft{Offset=5,Name=Get("UI_Strobe_speed_479261ac"),Function="Custom",Notes=Get("UI_Strobe_and_program_speed_Exact_13f976c1")});
        m.Channels.Add(new DmxChannelDraft{Offset=6,Name="Mode",Function="Program",Notes=Get("UI_0_63_RGB_control_64_c2e488a7")});
        p.Modes.Add(m); return p;
    }
    /// <summary>
    /// The allowed function names. Validate checks both channel functions and rule functions
    /// against this list.
    /// </summary>
    public static string[] Functions { get; } =["Unassigned","Dimmer","Red","Green","Blue","White","Amber","UV","Strobe","Pan","Pan fine","Tilt","Tilt fine","Color wheel","Gobo","Focus","Zoom","Shutter","Program","Speed","Custom","Prism","Prism rotation"];
}

public sealed class LocalApiSettingsViewModel : ObservableObject
{
    /// <summary>
    /// The view model owns a single server instance, which ApplyAsync stops and restarts and
    /// StopAsync shuts down.
    /// </summary>
    private readonly LocalApiServer _server=new();
    private bool _enabled,_busy;
    private string _port="47831", _status=Get("UI_Disabled_75081b59"), _address="";
    private string _ipAddress="127.0.0.1";
    public string IpAddress { get=>_ipAddress; set=>SetProperty(ref _ipAddress,value); }
    public bool Enabled { get=>_enabled; set=>SetProperty(ref _enabled,value); }
    public string Port { get=>_port; set=>SetProperty(ref _port,value); }
    public string Status { get=>_status; private set=>SetProperty(ref _status,value); }
    public string Address { get=>_address; private set=>SetProperty(ref _address,value); }
    /// <summary>
    /// IsEditable is false while an apply is running.
    /// </summary>
    public bool IsEditable => !_busy;
    /// <summary>
    /// Returns false if an apply is already running or the address or port is invalid; in those
    /// cases the server is left untouched. Otherwise the server is always stopped first, and it is
    /// started again only when Enabled is set. The gateways are passed straight to the server
    /// start.
    /// </summary>
    public async Task<bool> ApplyAsync(Func<string,Guid?,CancellationToken,Task<LocalApiReply>> gateway,
        Func<Guid,DmxSyncRequest,CancellationToken,Task<LocalApiReply>>? syncGateway=null,
        Func<string,Guid?,PlaybackRequest,CancellationToken,Task<LocalApiReply>>? playbackGateway=null)
    {
        if(_busy)return false;
        if(!LocalApiServer.TryParseBindAddress(IpAddress,out var bindAddress)){ Status=Get("UI_Enter_a_specific_IPv4_address_c695a599");return false; }
        // The port must be a whole number from 1024 to 65535. For example, "80" or "70000" is
        // refused here.
        if(!int.TryParse(Port,out int port) || port is<1024 or>65535){ Status=Get("UI_Enter_a_port_between_1024_3c095c13"); return false; }
        // _busy blocks a second concurrent apply. The IsEditable change is raised by hand because
        // it is computed from that field.
        _busy=true;OnPropertyChanged(nameof(IsEditable));
        try
        {
            Status=Get("UI_Stopping_6f68db10");
            await _server.StopAsync();
            // Address is cleared as soon as the server stops. It is set again only after a
            // successful start.
            Address="";
            if(!Enabled){ Status=Get("UI_Disabled_75081b59"); return true; }
            Status=Get("UI_Starting_82b93630");
            await _server.StartAsync(bindAddress.ToString(),port,gateway,syncGateway,playbackGateway);
            // The entered address is replaced by the parsed address's text form. Address is then
            // built from that parsed value plus the port.
            IpAddress=bindAddress.ToString();
            Address=$"http://{bindAddress}:{port}/api/v1";
            Status=IPAddress.IsLoopback(bindAddress)?Get("UI_Running_local_only_no_authentication_8e52ec90"):Get("UI_Running_LAN_no_authentication_05bf9e9f");
            return true;
        }
        catch(Exception ex){ System.Diagnostics.Trace.TraceError("Local API startup: "+ex); Status=Get("UI_Cannot_start_IP_unavailable_on_e3b9e379");return false; }
        finally {_busy=false;OnPropertyChanged(nameof(IsEditable));}
    }
    public Task StopAsync()=>_server.StopAsync();
}
