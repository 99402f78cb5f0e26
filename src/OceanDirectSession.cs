using System.Runtime.InteropServices;

namespace BridaRix.OceanDirect;

/// <summary>
/// Initializes the OceanDirect SDK and manages spectrometers opened through it.
/// </summary>
/// <remarks>
/// Only one session can be active in a process. Create a session, probe or open devices
/// while the session is active, and dispose the session when those devices are no longer
/// needed. Dispose also releases any devices that remain open.
/// </remarks>
public sealed class OceanDirectSession : IDisposable
{
    /// <summary>
    /// Process-wide lock guarding ActiveSession together with the driver's initialize and shutdown
    /// calls, so two sessions can never initialize at once.
    /// </summary>
    private static object GlobalSyncRoot { get; } = new();

    private static bool ActiveSession { get; set; }

    private object SyncRoot { get; } = new();

    /// <summary>
    /// Tracks ids opened through this session so the same id cannot be opened twice and so Dispose
    /// can close whatever remains open.
    /// </summary>
    private HashSet<int> OpenDeviceIds { get; } = [];

    /// <summary>
    /// Initializes OceanDirect for the current process.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// Another OceanDirect session is already active.
    /// </exception>
    public OceanDirectSession()
    {
        lock (GlobalSyncRoot)
        {
            if (ActiveSession)
            {
                throw new InvalidOperationException(
                    "Only one OceanDirect session can be active in a process.");
            }

            // Initialization comes before ActiveSession is set, so if the native call throws the
            // flag stays false and a new session can be attempted.
            OceanDirectNativeMethods.odapi_initialize();
            ActiveSession = true;
        }
    }

    private bool DisposedValue { get; set; }

    /// <summary>
    /// Probes for supported locally attached spectrometers.
    /// </summary>
    /// <returns>Device identifiers to pass to <see cref="OpenDevice"/>.</returns>
    /// <exception cref="OceanDirectException">OceanDirect reported a failure.</exception>
    public IReadOnlyList<int> FindDeviceIds()
    {
        lock (this.SyncRoot)
        {
            this.ThrowIfDisposed();
            OceanDirectNativeMethods.odapi_probe_devices();
            // A zero or negative count returns an empty list without calling the driver with an
            // empty buffer.
            var count = OceanDirectNativeMethods.odapi_get_number_of_device_ids();
            if (count <= 0)
            {
                return [];
            }

            var buffer = new int[count];
            var length = OceanDirectNativeMethods.odapi_get_device_ids(
                buffer,
                (uint)buffer.Length);
            // The id count is read before the ids are fetched, so only the reported number of ids
            // is copied.
            return buffer.AsSpan(0, length).ToArray();
        }
    }

    /// <summary>
    /// Detects spectrometers reachable through supported network protocols.
    /// </summary>
    /// <returns>Device identifiers to pass to <see cref="OpenDevice"/>.</returns>
    /// <exception cref="OceanDirectException">OceanDirect reported a failure.</exception>
    public IReadOnlyList<int> FindNetworkDeviceIds()
    {
        lock (this.SyncRoot)
        {
            this.ThrowIfDisposed();
            var count = OceanDirectNativeMethods.odapi_detect_network_devices();
            if (count <= 0)
            {
                return [];
            }

            var buffer = new int[count];
            var length = OceanDirectNativeMethods.odapi_get_network_device_ids(
                buffer,
                (uint)buffer.Length);
            return buffer.AsSpan(0, length).ToArray();
        }
    }

    /// <summary>
    /// Adds a network spectrometer to the OceanDirect device registry.
    /// </summary>
    /// <returns>The assigned device identifier to pass to <see cref="OpenDevice"/>.</returns>
    /// <exception cref="OceanDirectException">OceanDirect reported a failure.</exception>
    public int AddNetworkDevice(string ipAddress, string deviceType)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ipAddress);
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceType);
        lock (this.SyncRoot)
        {
            this.ThrowIfDisposed();
            var errorCode = 0;
            var deviceId = OceanDirectNativeMethods.odapi_add_network_devices(
                ipAddress,
                deviceType,
                ref errorCode);
            ThrowIfError(errorCode);
            return deviceId;
        }
    }

    /// <summary>
    /// Opens a spectrometer identified by an OceanDirect device identifier.
    /// </summary>
    /// <param name="deviceId">The device identifier assigned by probing or network detection.</param>
    /// <remarks>
    /// Device identifiers can be reused by OceanDirect if a device is closed and then probed again.
    /// An identifier is valid for subsequent operations only while this session remains active.
    /// </remarks>
    /// <exception cref="InvalidOperationException">
    /// The same identifier is already open in this session.
    /// </exception>
    /// <exception cref="OceanDirectException">OceanDirect could not open the device.</exception>
    public OceanDirectDevice OpenDevice(int deviceId)
    {
        lock (this.SyncRoot)
        {
            this.ThrowIfDisposed();
            if (this.OpenDeviceIds.Contains(deviceId))
            {
                throw new InvalidOperationException(
                    $"OceanDirect device {deviceId} is already open in this session.");
            }

            var errorCode = 0;
            // The id is registered only after the driver reports a successful open, so a failed
            // open leaves nothing tracked.
            OceanDirectNativeMethods.odapi_open_device(deviceId, ref errorCode);
            ThrowIfError(errorCode);
            this.OpenDeviceIds.Add(deviceId);
            // If device construction fails, for example when reading the spectrum length, the id
            // is untracked and closed so a retry can open it again. The close error is ignored so
            // the original exception is the one rethrown.
            try
            {
                return new OceanDirectDevice(this, deviceId);
            }
            catch
            {
                this.OpenDeviceIds.Remove(deviceId);
                OceanDirectNativeMethods.odapi_close_device(deviceId, ref errorCode);
                throw;
            }
        }
    }

    /// <summary>
    /// Every device call runs under this session's lock, so driver calls from all devices are
    /// serialized and cannot run after the session has been disposed.
    /// </summary>
    internal T Invoke<T>(Func<T> action)
    {
        lock (this.SyncRoot)
        {
            this.ThrowIfDisposed();
            return action();
        }
    }

    internal void Invoke(Action action)
    {
        lock (this.SyncRoot)
        {
            this.ThrowIfDisposed();
            action();
        }
    }

    internal void CloseDevice(int deviceId)
    {
        lock (this.SyncRoot)
        {
            // Returns quietly for untracked ids or a disposed session, which makes repeated device
            // disposal idempotent and avoids any driver calls after shutdown.
            if (this.DisposedValue || !this.OpenDeviceIds.Remove(deviceId))
            {
                return;
            }

            var errorCode = 0;
            // Close errors are ignored here, so disposing a device never throws.
            OceanDirectNativeMethods.odapi_close_device(deviceId, ref errorCode);
        }
    }

    internal static void ThrowIfError(int errorCode)
    {
        if (errorCode == 0)
        {
            return;
        }

        throw new OceanDirectException(errorCode, GetErrorMessage(errorCode));
    }

    private static string GetErrorMessage(int errorCode)
    {
        // A length of zero or less means no message text, so a generic message that contains the
        // code is used instead.
        var length = OceanDirectNativeMethods.odapi_get_error_string_length(errorCode);
        if (length <= 0)
        {
            return $"OceanDirect error {errorCode}.";
        }

        var buffer = new byte[length + 1];
        _ = OceanDirectNativeMethods.odapi_get_error_string(
            errorCode,
            buffer,
            buffer.Length);
        return System.Text.Encoding.UTF8.GetString(buffer).TrimEnd('\0');
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(this.DisposedValue, this);
    }

    private void Dispose(bool disposing)
    {
        // This early check runs without the lock, so two concurrent Dispose calls can both pass
        // it; the check is repeated under the lock so only one of them shuts down.
        if (this.DisposedValue)
        {
            return;
        }

        lock (this.SyncRoot)
        {
            if (this.DisposedValue)
            {
                return;
            }

            if (disposing)
            {
                // Devices still open are closed before shutdown, ignoring close errors so every id
                // gets a close attempt.
                foreach (var deviceId in this.OpenDeviceIds)
                {
                    var errorCode = 0;
                    OceanDirectNativeMethods.odapi_close_device(
                        deviceId,
                        ref errorCode);
                }

                this.OpenDeviceIds.Clear();
            }

            // Locks are taken as SyncRoot then GlobalSyncRoot. The constructor takes only the
            // global lock, so this order cannot deadlock against it.
            lock (GlobalSyncRoot)
            {
                // ActiveSession is cleared only after shutdown, so a new session cannot initialize
                // while this shutdown is still in progress.
                OceanDirectNativeMethods.odapi_shutdown();
                ActiveSession = false;
            }

            this.DisposedValue = true;
        }
    }

    /// <summary>
    /// Shuts down OceanDirect and releases any remaining open devices.
    /// </summary>
    public void Dispose()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        this.Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
