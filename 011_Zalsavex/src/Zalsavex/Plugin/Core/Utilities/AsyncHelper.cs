using System.Globalization;

namespace Zalsavex.Plugin.Core.Utilities;

/// <summary>
/// AsyncHelper
/// </summary>
public static class AsyncHelper
{
    /// <summary>
    /// Uses the default scheduler so the delegate starts on a pool thread without the caller's
    /// synchronization context. Blocking on the result then cannot wait on that context.
    /// </summary>
    private static readonly TaskFactory taskFactory = new(
        CancellationToken.None,
        TaskCreationOptions.None,
        TaskContinuationOptions.None,
        TaskScheduler.Default);

    /// <summary>
    /// Runs the synchronize.
    /// </summary>
    /// <typeparam name="TResult">The type of the t result.</typeparam>
    /// <param name="func">The function.</param>
    /// <returns>
    /// TResult
    /// </returns>
    public static TResult? RunSync<TResult>(Func<Task<TResult?>> func)
    {
        return taskFactory
            .StartNew(() =>
            {
                Thread.CurrentThread.CurrentCulture = CultureInfo.CurrentCulture;
                Thread.CurrentThread.CurrentUICulture = CultureInfo.CurrentUICulture;
                return func();
            })
            .Unwrap()
            .GetAwaiter()
            .GetResult();
    }

    /// <summary>
    /// Runs the synchronize.
    /// </summary>
    /// <param name="func">The function.</param>
    public static void RunSync(Func<Task> func)
    {
        taskFactory
            .StartNew(() =>
            {
                Thread.CurrentThread.CurrentCulture = CultureInfo.CurrentCulture;
                Thread.CurrentThread.CurrentUICulture = CultureInfo.CurrentUICulture;
                return func();
            })
            .Unwrap()
            .GetAwaiter()
            .GetResult();
    }
}
