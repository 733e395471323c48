namespace MileZo.InfrastructureDetectors;

internal static class Extensions
{
    /// <summary>
    /// The message of the exception and of each inner exception, so that a cause wrapped by a driver
    /// reaches the log.
    /// </summary>
    public static string FullMessage(this Exception exception)
    {
        return String.Join(" --> ", Chain(exception).Select(e => e.Message));
    }

    public static string FullExType(this Exception exception)
    {
        return String.Join(" --> ", Chain(exception).Select(e => e.GetType().FullName));
    }

    public static bool IsNullOrEmpty(this string? value)
    {
        return String.IsNullOrEmpty(value);
    }

    private static IEnumerable<Exception> Chain(Exception? exception)
    {
        for (; exception != null; exception = exception.InnerException)
        {
            yield return exception;
        }
    }
}
