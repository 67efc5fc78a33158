/*
 * Hands out increasing tokens so a caller can check whether a newer session has begun since it
 * took its own token.
 */
namespace ObroLio.Resources.Helper;

/// <summary>播放器准备期会话令牌，用于丢弃过期的 SetMedia 请求。</summary>
internal static class TheaterPlaybackStartGuard
{
    private static int _session;

    public static int BeginSession()
    {
        return Interlocked.Increment(ref _session);
    }

    public static bool IsCurrent(int session)
    {
        return session == Volatile.Read(ref _session);
    }

    public static void Reset()
    {
        Interlocked.Exchange(ref _session, 0);
    }
}
