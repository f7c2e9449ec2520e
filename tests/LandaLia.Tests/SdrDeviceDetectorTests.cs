namespace LandaLia.Tests;

/// <summary>
/// The device choice behind the bar's Scanner button, on the RTL-SDR stand-in. The SDRplay API is
/// found through the Windows registry, so here it is reported unavailable.
/// </summary>
public class SdrDeviceDetectorTests
{
    [Fact]
    public async Task EachPreferenceChoosesAsItSaysWithOnlyTheRtlSdrPresent()
    {
        var result = await SdrDeviceDetector.DetectAsync();
        Assert.False(result.SdrPlayApiAvailable);
        Assert.NotEmpty(result.SdrPlayError);
        Assert.True(result.RtlSdrLibraryAvailable);
        Assert.True(result.HasRtlSdr);
        Assert.Equal(SdrDeviceType.RtlSdr, result.SelectedDeviceType);
        Assert.Equal("00000001", result.SelectedDevice!.Serial);
        Assert.Contains("RTL-SDR", result.StatusMessage);

        Assert.Equal(SdrDeviceType.RtlSdr, SdrDeviceDetector.Detect(PreferredSdrDevice.RtlSdrFirst).SelectedDeviceType);
        Assert.Equal(SdrDeviceType.RtlSdr, SdrDeviceDetector.Detect(PreferredSdrDevice.OnlyRtlSdr).SelectedDeviceType);
        var onlySdrPlay = SdrDeviceDetector.Detect(PreferredSdrDevice.OnlySdrPlay);
        Assert.Null(onlySdrPlay.SelectedDevice);
        Assert.Equal(SdrDeviceType.None, onlySdrPlay.SelectedDeviceType);
    }
}
