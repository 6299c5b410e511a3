using System.Diagnostics;

namespace ObveTor.Tests.Support;

public static class Waits
{
    /// <summary>
    /// How long a test waits for something that should come; only a failing run waits this long
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Checks the condition every 20 ms until it holds; throws when it has not within the timeout
    /// </summary>
    public static async Task Until(Func<bool> condition, Func<string>? failure = null, TimeSpan? timeout = null)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed > (timeout ?? Timeout))
                throw new TimeoutException(failure?.Invoke());
            await Task.Delay(20);
        }
    }
}
