namespace SoundBoard.App.Services;

public sealed record EspDmxScan(IReadOnlyList<EspDmxDevice> Devices, bool UsbFailed,
    bool NetworkFailed);
