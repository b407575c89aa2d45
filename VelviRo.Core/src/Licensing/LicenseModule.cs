using System;

namespace VelviRo.Core.Licensing
{
    /// <summary>
    /// Thrown when a request to the license server fails. It carries the kind of failure as
    /// <see cref="Failure"/> and the number of transfers left as <see cref="TransfersLeft"/>.
    /// </summary>
    public sealed class LicenseServerException : Exception
    {
        /// <summary>
        /// Callers branch on this kind rather than parsing the message text.
        /// </summary>
        public LicenseServerFailure Failure { get; }
        public int TransfersLeft { get; }

        /// <summary>
        /// TransfersLeft defaults to 0, so a failure raised without a count reads as no transfers
        /// left rather than an unknown number.
        /// </summary>
        public LicenseServerException(LicenseServerFailure failure, string message,
        int transfersLeft = 0, Exception? inner = null)
        : base(message, inner)
        {
            // Both values are set only here and exposed read-only, so an exception keeps the kind
            // and count it was thrown with.
            Failure = failure;
            TransfersLeft = transfersLeft;
        }
    }
    /// <summary>
    /// A licence seat: its <see cref="Token"/> and the number of transfers still left.
    /// </summary>
    public sealed record LicenseActivation(string Token, int TransfersLeft);

    /// <summary>
    /// An open checkout: its ID, the page to pay on, the secret claim that retrieves the key,
    /// and when it was started.
    /// </summary>
    public sealed record CheckoutSession(string Id, Uri Url, string Claim, DateTimeOffset Started);

    /// <summary>
    /// What came back from polling an open checkout. While payment is outstanding there is no
    /// activation, so this is a value rather than an exception.
    /// </summary>
    public sealed record ClaimOutcome(LicenseActivation? Activation, string? Key)
    {
        /// <summary>True until the person actually pays.</summary>
        public bool Pending => Activation is null;
    }
}
