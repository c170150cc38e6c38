/*
 * Defines the exception thrown when automatic registration fails, optionally wrapping the
 * underlying error.
 */
namespace DilemmaRemotePlayHost;

internal sealed class AutomaticRegistrationFailedException : Exception
{
    public AutomaticRegistrationFailedException(string message) : base(message)
    {
    }

    public AutomaticRegistrationFailedException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
