/*
 * Declares the entry points into the native OceanDirect.dll, all using the Cdecl calling
 * convention, which OceanDirectSession and OceanDirectDevice call. The session calls
 * odapi_initialize in its constructor before any other call and odapi_shutdown when it is
 * disposed. The initialize, shutdown, probe, detect, id-list and error-string calls report no
 * error code. The other calls take a ref int errorCode that callers set to 0 and then pass to
 * ThrowIfError. Calls that fill buffers take a managed array marked [Out] plus its capacity.
 */
using System.Runtime.InteropServices;

namespace BridaRix.OceanDirect;

internal static class OceanDirectNativeMethods
{
    [DllImport("OceanDirect.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void odapi_initialize();

    [DllImport("OceanDirect.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void odapi_shutdown();

    [DllImport("OceanDirect.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int odapi_probe_devices();

    /// <summary>
    /// Called after odapi_probe_devices to size the id array; a count of 0 or less makes
    /// FindDeviceIds return an empty list without calling odapi_get_device_ids.
    /// </summary>
    [DllImport("OceanDirect.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int odapi_get_number_of_device_ids();

    /// <summary>
    /// The return value is the number of ids filled, so with a count of 3 and a return of 2 the
    /// session keeps only the first two.
    /// </summary>
    [DllImport("OceanDirect.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int odapi_get_device_ids([Out] int[] ids, uint maximumIds);

    [DllImport("OceanDirect.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int odapi_detect_network_devices();

    [DllImport("OceanDirect.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int odapi_get_network_device_ids(
        [Out] int[] ids,
        uint maximumIds);

    /// <summary>
    /// CharSet.Ansi marshals both strings as narrow ANSI strings; the returned device id is used
    /// only if errorCode is still 0.
    /// </summary>
    [DllImport(
        "OceanDirect.dll",
        CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Ansi)]
    internal static extern int odapi_add_network_devices(
        string ipAddress,
        string deviceType,
        ref int errorCode);

    [DllImport("OceanDirect.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void odapi_open_device(int deviceId, ref int errorCode);

    [DllImport("OceanDirect.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void odapi_close_device(int deviceId, ref int errorCode);

    /// <summary>
    /// GetErrorMessage passes a buffer one byte longer than odapi_get_error_string_length reports,
    /// so 40 gives 41 bytes, and trims trailing zeros after UTF-8 decoding.
    /// </summary>
    [DllImport("OceanDirect.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int odapi_get_error_string(
        int errorCode,
        [Out] byte[] errorString,
        int length);

    [DllImport("OceanDirect.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int odapi_get_error_string_length(int errorCode);

    /// <summary>
    /// Takes a uint length, unlike the serial number call's int; OceanDirectDevice passes a
    /// 256-byte buffer and discards the return value.
    /// </summary>
    [DllImport("OceanDirect.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int odapi_get_device_name(
        int deviceId,
        ref int errorCode,
        [Out] byte[] buffer,
        uint length);

    [DllImport("OceanDirect.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int odapi_get_serial_number_maximum_length(
        int deviceId,
        ref int errorCode);

    [DllImport("OceanDirect.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int odapi_get_serial_number(
        int deviceId,
        ref int errorCode,
        [Out] byte[] buffer,
        int bufferLength);

    [DllImport("OceanDirect.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void odapi_set_trigger_mode(
        int deviceId,
        ref int errorCode,
        int mode);

    [DllImport("OceanDirect.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int odapi_get_trigger_mode(int deviceId, ref int errorCode);

    [DllImport("OceanDirect.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void odapi_set_integration_time_micros(
        int deviceId,
        ref int errorCode,
        uint integrationTimeMicroseconds);

    [DllImport("OceanDirect.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern uint odapi_get_integration_time_micros(
        int deviceId,
        ref int errorCode);

    [DllImport("OceanDirect.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern uint odapi_get_minimum_integration_time_micros(
        int deviceId,
        ref int errorCode);

    [DllImport("OceanDirect.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern uint odapi_get_maximum_integration_time_micros(
        int deviceId,
        ref int errorCode);

    [DllImport("OceanDirect.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int odapi_get_formatted_spectrum_length(
        int deviceId,
        ref int errorCode);

    /// <summary>
    /// The returned count can be smaller than bufferLength, in which case GetSpectrum copies out
    /// only that prefix of the buffer.
    /// </summary>
    [DllImport("OceanDirect.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int odapi_get_formatted_spectrum(
        int deviceId,
        ref int errorCode,
        [Out] double[] buffer,
        int bufferLength);

    [DllImport("OceanDirect.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int odapi_get_wavelengths(
        int deviceId,
        ref int errorCode,
        [Out] double[] wavelengths,
        int length);

    [DllImport("OceanDirect.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern double odapi_get_maximum_intensity(
        int deviceId,
        ref int errorCode);

    [DllImport("OceanDirect.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern uint odapi_get_scans_to_average(int deviceId, ref int errorCode);

    [DllImport("OceanDirect.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void odapi_set_scans_to_average(
        int deviceId,
        ref int errorCode,
        uint scansToAverage);

    [DllImport("OceanDirect.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern ushort odapi_get_boxcar_width(int deviceId, ref int errorCode);

    [DllImport("OceanDirect.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void odapi_set_boxcar_width(
        int deviceId,
        ref int errorCode,
        ushort boxcarWidth);

    /// <summary>
    /// OceanDirectDevice calls this without Session.Invoke, so it does not wait for the session
    /// lock that a blocking ReadSpectrum holds.
    /// </summary>
    [DllImport("OceanDirect.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void odapi_adv_abort_acquisition(
        int deviceId,
        ref int errorCode);
}
