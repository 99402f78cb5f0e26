using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BridaRix.OceanDirect.Tests;

/// <summary>
/// Runs the library against the driver stand-in, one session at a time.
/// </summary>
public sealed class OceanDirectTests
{
    /// <summary>
    /// Only one session is active at a time, and a new one starts after Dispose. A Dispose that
    /// waited for the session's lock while another disposed it leaves the next session running.
    /// </summary>
    [Fact]
    public void OnlyOneSessionIsActiveAtATime()
    {
        using (var session = new OceanDirectSession())
        {
            Assert.Throws<InvalidOperationException>(() => new OceanDirectSession());
        }

        var next = new OceanDirectSession();
        var syncRoot = typeof(OceanDirectSession)
            .GetProperty("SyncRoot", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(next)!;
        var waiting = new Thread(next.Dispose);
        OceanDirectSession last;
        OceanDirectDevice device;
        lock (syncRoot)
        {
            waiting.Start();
            while (waiting.ThreadState != ThreadState.WaitSleepJoin)
            {
                Thread.Sleep(10);
            }

            next.Dispose();
            last = new OceanDirectSession();
            device = last.OpenDevice(last.FindDeviceIds()[0]);
        }

        waiting.Join();
        using (last)
        {
            Assert.Equal("SimSpec-2048", device.GetDeviceName());
        }
    }

    /// <summary>
    /// Probing finds the two USB spectrometers.
    /// </summary>
    [Fact]
    public void FindDeviceIdsReturnsTheUsbSpectrometers()
    {
        using var session = new OceanDirectSession();
        var ids = session.FindDeviceIds();
        Assert.Equal(2, ids.Distinct().Count());
    }

    /// <summary>
    /// Network detection finds the network spectrometer, and it opens.
    /// </summary>
    [Fact]
    public void FindNetworkDeviceIdsReturnsADeviceThatOpens()
    {
        using var session = new OceanDirectSession();
        var id = Assert.Single(session.FindNetworkDeviceIds());
        using var device = session.OpenDevice(id);
        Assert.NotEmpty(device.GetDeviceName());
    }

    /// <summary>
    /// An added network spectrometer opens as its model; bad arguments are refused.
    /// </summary>
    [Fact]
    public void AddNetworkDeviceRegistersTheModel()
    {
        using var session = new OceanDirectSession();
        var knownIds = session.FindDeviceIds().Concat(session.FindNetworkDeviceIds()).ToList();
        string model;
        using (var usb = session.OpenDevice(knownIds[1]))
        {
            model = usb.GetDeviceName();
        }

        var id = session.AddNetworkDevice("127.0.0.1", model);
        Assert.DoesNotContain(id, knownIds);
        using (var device = session.OpenDevice(id))
        {
            Assert.Equal(model, device.GetDeviceName());
        }

        Assert.Throws<ArgumentException>(() => session.AddNetworkDevice(" ", model));
        Assert.Throws<ArgumentException>(() => session.AddNetworkDevice("127.0.0.1", ""));
        var badAddress = Assert.Throws<OceanDirectException>(
            () => session.AddNetworkDevice("127.0.0", model));
        var badType = Assert.Throws<OceanDirectException>(
            () => session.AddNetworkDevice("127.0.0.1", "NoSuchModel"));
        foreach (var error in new[] { badAddress, badType })
        {
            Assert.NotEqual(0, error.ErrorCode);
            Assert.NotEqual($"OceanDirect error {error.ErrorCode}.", error.Message);
        }
    }

    /// <summary>
    /// Opening tracks each id once, a failed open leaves nothing open, and a closed id reopens.
    /// </summary>
    [Fact]
    public void OpenDeviceAndDisposeTrackOpenIds()
    {
        using var session = new OceanDirectSession();
        var ids = session.FindDeviceIds();
        var first = session.OpenDevice(ids[0]);
        using (var second = session.OpenDevice(ids[1]))
        {
            Assert.NotEqual(first.SpectrumLength, second.SpectrumLength);
        }

        Assert.Throws<InvalidOperationException>(() => session.OpenDevice(ids[0]));
        Assert.Throws<OceanDirectException>(() => session.OpenDevice(999));
        Assert.Throws<OceanDirectException>(() => session.OpenDevice(999));
        first.Dispose();
        using var reopened = session.OpenDevice(ids[0]);
        Assert.Equal(first.SpectrumLength, reopened.SpectrumLength);
        Assert.Throws<ObjectDisposedException>(() => first.GetDeviceName());
    }

    /// <summary>
    /// Each device reports its own name and serial number.
    /// </summary>
    [Fact]
    public void IdentityDiffersBetweenDevices()
    {
        using var session = new OceanDirectSession();
        var ids = session.FindDeviceIds();
        using var first = session.OpenDevice(ids[0]);
        using var second = session.OpenDevice(ids[1]);
        Assert.NotEqual(first.GetDeviceName(), second.GetDeviceName());
        Assert.NotEmpty(first.GetSerialNumber());
        Assert.NotEqual(first.GetSerialNumber(), second.GetSerialNumber());
    }

    /// <summary>
    /// The calibration gives one increasing wavelength a pixel.
    /// </summary>
    [Fact]
    public void WavelengthsIncreaseOverTheSpectrum()
    {
        using var session = new OceanDirectSession();
        using var device = session.OpenDevice(session.FindDeviceIds()[1]);
        var wavelengths = device.GetWavelengths();
        Assert.Equal(device.SpectrumLength, wavelengths.Length);
        Assert.All(
            wavelengths.Skip(1).Zip(wavelengths),
            pair => Assert.True(pair.First > pair.Second));
    }

    /// <summary>
    /// Spectra match the wavelengths, scale with integration time, and check the buffer size.
    /// </summary>
    [Fact]
    public void SpectrumScalesWithIntegrationTime()
    {
        using var session = new OceanDirectSession();
        using var device = session.OpenDevice(session.FindDeviceIds()[0]);
        var minimum = device.GetIntegrationTimeRangeMicroseconds().Minimum;
        device.SetIntegrationTimeMicroseconds(minimum);
        var single = device.GetSpectrum();
        Assert.Equal(device.GetWavelengths().Length, single.Length);
        Assert.True(single.Max() > 0);
        device.SetIntegrationTimeMicroseconds(2 * minimum);
        var doubled = device.GetSpectrum();
        Assert.All(single.Zip(doubled), pair => Assert.Equal(2 * pair.First, pair.Second, 6));

        var longer = new double[device.SpectrumLength + 5];
        Assert.Equal(device.SpectrumLength, device.ReadSpectrum(longer));
        Assert.Throws<ArgumentException>(
            () => device.ReadSpectrum(new double[device.SpectrumLength - 1]));
    }

    /// <summary>
    /// At the longest integration time the spectrum is clipped at the maximum intensity.
    /// </summary>
    [Fact]
    public void SpectrumSaturatesAtMaximumIntensity()
    {
        using var session = new OceanDirectSession();
        using var device = session.OpenDevice(session.FindDeviceIds()[1]);
        var longest = device.GetIntegrationTimeRangeMicroseconds().Maximum;
        device.SetIntegrationTimeMicroseconds(longest);
        var maximum = device.GetMaximumIntensity();
        var spectrum = device.GetSpectrum();
        Assert.All(spectrum, intensity => Assert.True(intensity <= maximum));
        Assert.Contains(maximum, spectrum);
    }

    /// <summary>
    /// The integration time reads back, and a value outside the range keeps the old one.
    /// </summary>
    [Fact]
    public void IntegrationTimeStaysInItsRange()
    {
        using var session = new OceanDirectSession();
        using var device = session.OpenDevice(session.FindDeviceIds()[0]);
        var (minimum, maximum) = device.GetIntegrationTimeRangeMicroseconds();
        Assert.True(minimum < maximum);
        device.SetIntegrationTimeMicroseconds(minimum + 1);
        Assert.Equal(minimum + 1, device.GetIntegrationTimeMicroseconds());
        Assert.Throws<OceanDirectException>(
            () => device.SetIntegrationTimeMicroseconds(maximum + 1));
        Assert.Equal(minimum + 1, device.GetIntegrationTimeMicroseconds());
    }

    /// <summary>
    /// Trigger mode, scans to average and boxcar width read back and refuse unsupported values.
    /// </summary>
    [Fact]
    public void AcquisitionSettingsReadBackAndRefuseUnsupportedValues()
    {
        using var session = new OceanDirectSession();
        using var device = session.OpenDevice(session.FindDeviceIds()[0]);
        device.SetTriggerMode(1);
        Assert.Equal(1, device.GetTriggerMode());
        device.SetTriggerMode(0);
        device.SetScansToAverage(3);
        Assert.Equal(3u, device.GetScansToAverage());
        var highest = device.GetSpectrum().Max();
        device.SetBoxcarWidth(5);
        Assert.Equal(5, device.GetBoxcarWidth());
        Assert.True(device.GetSpectrum().Max() < highest);

        Assert.Throws<OceanDirectException>(() => device.SetTriggerMode(-1));
        Assert.Throws<OceanDirectException>(() => device.SetScansToAverage(0));
        Assert.Throws<OceanDirectException>(() => device.SetBoxcarWidth(ushort.MaxValue));
    }

    /// <summary>
    /// A read waiting for an external trigger ends when the acquisition is aborted.
    /// </summary>
    [Fact]
    public async Task AbortAcquisitionEndsABlockedRead()
    {
        using var session = new OceanDirectSession();
        using var device = session.OpenDevice(session.FindDeviceIds()[0]);
        device.SetTriggerMode(1);
        var read = Task.Run(device.GetSpectrum);
        await Task.Delay(200);
        Assert.False(read.IsCompleted);
        while (!read.IsCompleted)
        {
            device.AbortAcquisition();
            await Task.WhenAny(read, Task.Delay(50));
        }

        await Assert.ThrowsAsync<OceanDirectException>(() => read);
        device.SetTriggerMode(0);
        Assert.Equal(device.SpectrumLength, device.GetSpectrum().Length);
    }

    /// <summary>
    /// Disposing a session closes its devices, which then refuse calls.
    /// </summary>
    [Fact]
    public void SessionDisposeClosesOpenDevices()
    {
        int id;
        OceanDirectDevice device;
        using (var session = new OceanDirectSession())
        {
            id = session.FindDeviceIds()[0];
            device = session.OpenDevice(id);
        }

        Assert.Throws<ObjectDisposedException>(() => device.GetDeviceName());
        device.Dispose();
        using var next = new OceanDirectSession();
        Assert.Contains(id, next.FindDeviceIds());
        using var reopened = next.OpenDevice(id);
    }
}
