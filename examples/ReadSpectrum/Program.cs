// Reads one spectrum from the first USB spectrometer; the first argument, when given, sets the
// integration time in microseconds.
using BridaRix.OceanDirect;

try
{
    // Declared before the device, so C# disposes the session after the device when the try block
    // ends.
    using var session = new OceanDirectSession();
    var deviceIds = session.FindDeviceIds();
    Console.WriteLine($"USB device ids: {string.Join(", ", deviceIds)}");
    Console.WriteLine($"Network device ids: {string.Join(", ", session.FindNetworkDeviceIds())}");
    // Only USB ids count here; network devices are listed but never opened.
    if (deviceIds.Count == 0)
    {
        Console.WriteLine("No USB spectrometer found.");
        return 1;
    }

    using var device = session.OpenDevice(deviceIds[0]);
    var (minimum, maximum) = device.GetIntegrationTimeRangeMicroseconds();
    Console.WriteLine($"Name: {device.GetDeviceName()}");
    Console.WriteLine($"Serial number: {device.GetSerialNumber()}");
    Console.WriteLine($"Pixels: {device.SpectrumLength}");
    Console.WriteLine($"Integration time range: {minimum} to {maximum} us");
    if (args.Length > 0)
    {
        // A non-numeric or negative argument makes uint.Parse throw FormatException or
        // OverflowException, which the handler below does not catch.
        device.SetIntegrationTimeMicroseconds(uint.Parse(args[0]));
    }

    // The wavelengths and spectrum arrays share pixel indices, so the peak index below selects
    // from both.
    var wavelengths = device.GetWavelengths();
    var spectrum = device.GetSpectrum();
    // IndexOf returns the first index of the maximum, so [3, 7, 7] gives peak 1. An empty spectrum
    // makes Max throw.
    var peak = Array.IndexOf(spectrum, spectrum.Max());
    Console.WriteLine(
        $"Integration time: {device.GetIntegrationTimeMicroseconds()} us; "
        + $"peak {spectrum[peak]} at {wavelengths[peak]:F2} nm; "
        + $"maximum intensity {device.GetMaximumIntensity()}");
    return 0;
}
catch (OceanDirectException exception)
{
    // A driver failure returns exit code 1, the same as finding no device.
    Console.WriteLine($"OceanDirect error {exception.ErrorCode}: {exception.Message}");
    return 1;
}
