/*
 * Runs an async action and retries it with exponential backoff while the error is transient,
 * retries remain and cancellation is not requested. IsTransient treats cancellation, access and
 * missing-file errors, bad arguments, integrity failures and 400/401/403/404 responses as
 * permanent.
 */
namespace S3FastBrowser.Core.Util;

public static class Retry
{
    public static async Task RunAsync(Func<Task> action, int maxRetries, CancellationToken ct)
    {
        // With maxRetries retries the action runs up to maxRetries+1 times; the last failure
        // propagates because the filter rejects it.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                await action().ConfigureAwait(false);
                return;
            }
            catch (Exception ex) when (attempt < maxRetries && !ct.IsCancellationRequested && IsTransient(ex))
            {
                // Delays run 500, 1000, 2000 ms and so on, capped at 15 s from attempt 5.
                int delayMs = (int)Math.Min(500 * Math.Pow(2, attempt), 15_000);
                await Task.Delay(TimeSpan.FromMilliseconds(delayMs), ct).ConfigureAwait(false);
            }
        }
    }

    public static bool IsTransient(Exception ex) => ex switch
    {
        OperationCanceledException => false,
        UnauthorizedAccessException or FileNotFoundException or DirectoryNotFoundException or ArgumentException => false,
        IntegrityException => false,
        Amazon.S3.AmazonS3Exception s3 => s3.StatusCode is not (System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.Unauthorized
            or System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.NotFound),
        Azure.RequestFailedException az => az.Status is not (400 or 401 or 403 or 404),
        _ => true  // unknown: network-ish; a couple of retries then surfaces
    };
}
