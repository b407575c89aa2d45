namespace VelviRo.Core.Licensing;

/// <summary>
/// A licence that could not be verified, with the reason as a value the caller can branch on.
/// </summary>
public sealed class LicenseVerifyException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="LicenseVerifyException"/> class.
    /// </summary>
    /// <param name="reason">Why the licence was rejected.</param>
    /// <param name="message">The user-presentable explanation.</param>
    public LicenseVerifyException(LicenseVerifyFailure reason, string message) : base(message)
    {
        // Callers branch on Reason rather than on the message text, which is for display.
        Reason = reason;
    }

    /// <summary>
    /// Gets why the licence was rejected.
    /// </summary>
    /// <value>The rejection reason.</value>
    public LicenseVerifyFailure Reason { get; }

    /// <summary>
    /// Maps a rejection reason to a user-presentable sentence.
    /// </summary>
    /// <param name="reason">The rejection reason.</param>
    /// <returns>The explanation shown to the user.</returns>
    public static string Describe(LicenseVerifyFailure reason) => reason switch
    {
        LicenseVerifyFailure.Malformed => "This license key isn't formatted correctly.",
        LicenseVerifyFailure.BadSignature => "This license key is invalid or has been altered.",
        LicenseVerifyFailure.WrongProduct => "This license key is for a different product.",
        LicenseVerifyFailure.WrongMachine => "This license key is registered to a different PC.",
        LicenseVerifyFailure.NotMachineBound => "This license key isn't registered to a PC.",
        LicenseVerifyFailure.NotConfigured => "Licensing isn't configured in this build.",
        _ => "This license key could not be verified.",
    };
}
