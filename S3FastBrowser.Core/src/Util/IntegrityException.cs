/*
 * Retry.IsTransient treats this exception as non-transient, so it is never retried.
 */
namespace S3FastBrowser.Core.Util;

public sealed class IntegrityException : Exception
{
    public IntegrityException(string message) : base(message)
    {
    }
}
