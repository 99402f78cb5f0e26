namespace BridaRix.OceanDirect;

/// <summary>
/// Represents a failure reported by the BridaRix OceanDirect SDK.
/// </summary>
public class OceanDirectException : Exception
{
    /// <summary>
    /// Initializes a new OceanDirect exception.
    /// </summary>
    /// <param name="errorCode">The non-zero OceanDirect error code.</param>
    /// <param name="message">The error message reported by OceanDirect.</param>
    public OceanDirectException(int errorCode, string message)
        : base(message)
    {
        // Kept so callers can branch on the driver's numeric code; the message alone may be the
        // generic fallback text.
        this.ErrorCode = errorCode;
    }

    /// <summary>
    /// Gets the OceanDirect error code associated with this exception.
    /// </summary>
    public int ErrorCode { get; }
}
