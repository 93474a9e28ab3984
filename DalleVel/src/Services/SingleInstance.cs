namespace DalleVel.Services;

/// <summary>
/// 1 ユーザーにつき 1 つだけ動かす。名前付き Mutex で最初のプロセスを決め、後から起動したプロセスは
/// 名前付きイベントで最初のプロセスに知らせてから終わる。
/// </summary>
public static class SingleInstance
{
    private const string Name = "DalleVel.SingleInstance";

    // Kept for the life of the process: releasing the mutex would let a second primary start.
    private static Mutex? _mutex;

    /// <summary>最初のプロセスなら true。後からのプロセスは最初のプロセスの <paramref name="onSecondLaunch"/> を呼ばせて false。</summary>
    public static bool TryBecomePrimary(Action onSecondLaunch)
    {
        var signal = new EventWaitHandle(false, EventResetMode.AutoReset, Name + ".Activate");
        _mutex = new Mutex(true, Name, out bool createdNew);
        if (!createdNew)
        {
            signal.Set();
            return false;
        }

        var listener = new Thread(() =>
        {
            while (signal.WaitOne())
            {
                onSecondLaunch();
            }
        })
        {
            IsBackground = true,
            Name = "DalleVel second launch",
        };
        listener.Start();
        return true;
    }
}
