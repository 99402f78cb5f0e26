namespace BridaRix.OceanDirect;

/// <summary>
/// Represents an open spectrometer connected to an <see cref="OceanDirectSession"/>.
/// </summary>
public sealed class OceanDirectDevice : IDisposable
{
    internal OceanDirectDevice(OceanDirectSession session, int deviceId)
    {
        Session = session;
        DeviceId = deviceId;
        // Runs during construction, so the buffer size used by every later spectrum and wavelength
        // read is fixed here; a driver error thrown here propagates to OpenDevice, which closes
        // the device again.
        SpectrumLength = this.GetSpectrumLength();
    }

    private OceanDirectSession Session { get; }

    /// <summary>
    /// Gets the device identifier assigned by OceanDirect.
    /// </summary>
    public int DeviceId { get; }

    /// <summary>
    /// Gets the number of intensity values returned for each spectrum.
    /// </summary>
    public int SpectrumLength { get; }

    private bool DisposedValue { get; set; }

    /// <summary>
    /// Gets the spectrometer model name.
    /// </summary>
    public string GetDeviceName()
    {
        return this.Session.Invoke(() =>
        {
            this.ThrowIfDisposed();
            // Fixed 256-byte buffer; a longer name is limited by the length passed in, and
            // trailing NULs are removed by DecodeString.
            var buffer = new byte[256];
            var errorCode = 0;
            _ = OceanDirectNativeMethods.odapi_get_device_name(
                this.DeviceId,
                ref errorCode,
                buffer,
                (uint)buffer.Length);
            OceanDirectSession.ThrowIfError(errorCode);
            return DecodeString(buffer);
        });
    }

    /// <summary>
    /// Gets the device serial number.
    /// </summary>
    public string GetSerialNumber()
    {
        return this.Session.Invoke(() =>
        {
            this.ThrowIfDisposed();
            var errorCode = 0;
            var maximumLength =
                OceanDirectNativeMethods.odapi_get_serial_number_maximum_length(
                    this.DeviceId,
                    ref errorCode);
            OceanDirectSession.ThrowIfError(errorCode);
            // One extra byte beyond the reported maximum leaves room for a terminating NUL.
            var buffer = new byte[maximumLength + 1];
            _ = OceanDirectNativeMethods.odapi_get_serial_number(
                this.DeviceId,
                ref errorCode,
                buffer,
                buffer.Length);
            OceanDirectSession.ThrowIfError(errorCode);
            return DecodeString(buffer);
        });
    }

    /// <summary>
    /// Gets the factory wavelength calibration for the formatted spectrum.
    /// </summary>
    public double[] GetWavelengths()
    {
        return this.Session.Invoke(() =>
        {
            this.ThrowIfDisposed();
            var wavelengths = new double[this.SpectrumLength];
            var errorCode = 0;
            var length = OceanDirectNativeMethods.odapi_get_wavelengths(
                this.DeviceId,
                ref errorCode,
                wavelengths,
                wavelengths.Length);
            OceanDirectSession.ThrowIfError(errorCode);
            // The driver may report fewer values than requested; only the written prefix is
            // returned, so a short count of 1000 out of 1024 yields a new 1000-element array,
            // while a full count returns the buffer itself without copying.
            return length == wavelengths.Length
                ? wavelengths
                : [.. wavelengths.AsSpan(0, length)];
        });
    }

    /// <summary>
    /// Gets the maximum enabled pixel intensity reported by OceanDirect.
    /// </summary>
    public double GetMaximumIntensity()
    {
        return this.Session.Invoke(() =>
        {
            this.ThrowIfDisposed();
            var errorCode = 0;
            var maximumIntensity = OceanDirectNativeMethods.odapi_get_maximum_intensity(
                this.DeviceId,
                ref errorCode);
            OceanDirectSession.ThrowIfError(errorCode);
            return maximumIntensity;
        });
    }

    /// <summary>
    /// Acquires one dark-current corrected spectrum.
    /// </summary>
    /// <returns>The corrected intensity values in <see cref="GetWavelengths"/> order.</returns>
    /// <remarks>
    /// The operation is blocking. Some device modes can wait indefinitely if the configured
    /// triggering mode is not ready to acquire a spectrum.
    /// </remarks>
    public double[] GetSpectrum()
    {
        var spectrum = new double[this.SpectrumLength];
        var length = this.ReadSpectrum(spectrum);
        // Same trimming as GetWavelengths, so the intensity array keeps the same length as the
        // wavelength array from the same device.
        return length == spectrum.Length
            ? spectrum
            : [.. spectrum.AsSpan(0, length)];
    }

    /// <summary>
    /// Acquires one dark-current corrected spectrum into an existing buffer.
    /// </summary>
    /// <param name="destination">The caller-owned buffer to receive intensity values.</param>
    /// <returns>The number of intensity values written to <paramref name="destination"/>.</returns>
    /// <remarks>
    /// The operation is blocking. Some device modes can wait indefinitely if the configured
    /// triggering mode is not ready to acquire a spectrum.
    /// </remarks>
    public int ReadSpectrum(double[] destination)
    {
        ArgumentNullException.ThrowIfNull(destination);
        // Checked before taking the session lock so an undersized buffer fails without touching
        // the driver; a longer buffer is allowed, and its whole length is passed as the native
        // limit.
        if (destination.Length < this.SpectrumLength)
        {
            throw new ArgumentException(
                $"The spectrum buffer must contain at least {this.SpectrumLength} elements.",
                nameof(destination));
        }

        // The lock is held for the entire blocking acquisition, so every other call on this
        // session, for any device, waits until the spectrum arrives.
        return this.Session.Invoke(() =>
        {
            this.ThrowIfDisposed();
            var errorCode = 0;
            var length = OceanDirectNativeMethods.odapi_get_formatted_spectrum(
                this.DeviceId,
                ref errorCode,
                destination,
                destination.Length);
            OceanDirectSession.ThrowIfError(errorCode);
            return length;
        });
    }

    /// <summary>
    /// Gets the current integration time in microseconds.
    /// </summary>
    public uint GetIntegrationTimeMicroseconds()
    {
        return this.Session.Invoke(() =>
        {
            this.ThrowIfDisposed();
            var errorCode = 0;
            var integrationTime = OceanDirectNativeMethods.odapi_get_integration_time_micros(
                this.DeviceId,
                ref errorCode);
            OceanDirectSession.ThrowIfError(errorCode);
            return integrationTime;
        });
    }

    /// <summary>
    /// Gets the supported integration time range in microseconds.
    /// </summary>
    public (uint Minimum, uint Maximum) GetIntegrationTimeRangeMicroseconds()
    {
        return this.Session.Invoke(() =>
        {
            this.ThrowIfDisposed();
            var errorCode = 0;
            // Both bounds share one errorCode; each result is checked before the next call so a
            // failure from the first call is never overwritten.
            var minimum = OceanDirectNativeMethods.odapi_get_minimum_integration_time_micros(
                this.DeviceId,
                ref errorCode);
            OceanDirectSession.ThrowIfError(errorCode);
            var maximum = OceanDirectNativeMethods.odapi_get_maximum_integration_time_micros(
                this.DeviceId,
                ref errorCode);
            OceanDirectSession.ThrowIfError(errorCode);
            return (minimum, maximum);
        });
    }

    /// <summary>
    /// Sets the integration time in microseconds.
    /// </summary>
    public void SetIntegrationTimeMicroseconds(uint integrationTimeMicroseconds)
    {
        this.Session.Invoke(() =>
        {
            this.ThrowIfDisposed();
            var errorCode = 0;
            OceanDirectNativeMethods.odapi_set_integration_time_micros(
                this.DeviceId,
                ref errorCode,
                integrationTimeMicroseconds);
            OceanDirectSession.ThrowIfError(errorCode);
        });
    }

    /// <summary>
    /// Gets the device's raw triggering mode value.
    /// </summary>
    public int GetTriggerMode()
    {
        return this.Session.Invoke(() =>
        {
            this.ThrowIfDisposed();
            var errorCode = 0;
            var triggerMode = OceanDirectNativeMethods.odapi_get_trigger_mode(
                this.DeviceId,
                ref errorCode);
            OceanDirectSession.ThrowIfError(errorCode);
            return triggerMode;
        });
    }

    /// <summary>
    /// Sets the device's raw triggering mode value.
    /// </summary>
    /// <remarks>
    /// Acquisition modes other than normal triggering can make acquisition blocking during external trigger.
    /// </remarks>
    public void SetTriggerMode(int triggerMode)
    {
        this.Session.Invoke(() =>
        {
            this.ThrowIfDisposed();
            var errorCode = 0;
            OceanDirectNativeMethods.odapi_set_trigger_mode(
                this.DeviceId,
                ref errorCode,
                triggerMode);
            OceanDirectSession.ThrowIfError(errorCode);
        });
    }

    /// <summary>
    /// Gets the number of scans averaged for each returned spectrum.
    /// </summary>
    public uint GetScansToAverage()
    {
        return this.Session.Invoke(() =>
        {
            this.ThrowIfDisposed();
            var errorCode = 0;
            var scansToAverage = OceanDirectNativeMethods.odapi_get_scans_to_average(
                this.DeviceId,
                ref errorCode);
            OceanDirectSession.ThrowIfError(errorCode);
            return scansToAverage;
        });
    }

    /// <summary>
    /// Sets how many acquired spectra are averaged for each returned spectrum.
    /// </summary>
    public void SetScansToAverage(uint scansToAverage)
    {
        this.Session.Invoke(() =>
        {
            this.ThrowIfDisposed();
            var errorCode = 0;
            OceanDirectNativeMethods.odapi_set_scans_to_average(
                this.DeviceId,
                ref errorCode,
                scansToAverage);
            OceanDirectSession.ThrowIfError(errorCode);
        });
    }

    /// <summary>
    /// Gets the boxcar smoothing width in pixels.
    /// </summary>
    public ushort GetBoxcarWidth()
    {
        return this.Session.Invoke(() =>
        {
            this.ThrowIfDisposed();
            var errorCode = 0;
            var boxcarWidth = OceanDirectNativeMethods.odapi_get_boxcar_width(
                this.DeviceId,
                ref errorCode);
            OceanDirectSession.ThrowIfError(errorCode);
            return boxcarWidth;
        });
    }

    /// <summary>
    /// Sets the boxcar smoothing width in pixels.
    /// </summary>
    /// <remarks>
    /// Set the width to zero to disable boxcar smoothing between acquisitions.
    /// </remarks>
    public void SetBoxcarWidth(ushort boxcarWidth)
    {
        this.Session.Invoke(() =>
        {
            this.ThrowIfDisposed();
            var errorCode = 0;
            OceanDirectNativeMethods.odapi_set_boxcar_width(
                this.DeviceId,
                ref errorCode,
                boxcarWidth);
            OceanDirectSession.ThrowIfError(errorCode);
        });
    }

    /// <summary>
    /// Requests termination of an active spectrum acquisition.
    /// </summary>
    public void AbortAcquisition()
    {
        // Deliberately not routed through Session.Invoke: a blocking ReadSpectrum holds the
        // session lock, so an abort that waited for that lock could never reach the driver while
        // the read is waiting on a trigger.
        this.ThrowIfDisposed();
        var errorCode = 0;
        OceanDirectNativeMethods.odapi_adv_abort_acquisition(this.DeviceId, ref errorCode);
        OceanDirectSession.ThrowIfError(errorCode);
    }

    private int GetSpectrumLength()
    {
        // Skips ThrowIfDisposed because the object is still being constructed and cannot have been
        // disposed yet.
        return this.Session.Invoke(() =>
        {
            var errorCode = 0;
            var length = OceanDirectNativeMethods.odapi_get_formatted_spectrum_length(
                this.DeviceId,
                ref errorCode);
            OceanDirectSession.ThrowIfError(errorCode);
            return length;
        });
    }

    private static string DecodeString(byte[] buffer)
    {
        // Decodes the entire buffer and then drops trailing NULs, so the unused tail of a
        // fixed-size buffer does not appear in the result.
        return System.Text.Encoding.UTF8.GetString(buffer).TrimEnd('\0');
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(this.DisposedValue, this);
    }

    /// <summary>
    /// With disposing false nothing is closed; the instance is only marked disposed. Closing twice
    /// is harmless because the session ignores ids it no longer tracks.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (!this.DisposedValue)
        {
            if (disposing)
            {
                // The session removes the id from its open set and closes it; after the session
                // itself is disposed this does nothing.
                this.Session.CloseDevice(this.DeviceId);
            }

            this.DisposedValue = true;
        }
    }

    /// <summary>
    /// Closes this device.
    /// </summary>
    public void Dispose()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        this.Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
