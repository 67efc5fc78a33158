/*
 * Keeps the process-wide HTTP proxy settings in line with the current user's system proxy switch,
 * and builds HttpClient handlers that follow the same decision. A proxy failure reported through
 * MarkProxyUnusable switches the process to direct connections. That lasts until a later network
 * change finds the system proxy enabled again. Network-change events and that first switch both
 * increment a generation counter, which callers can compare to notice that their clients were
 * built under old conditions. The error classifiers judge from message text alone whether a
 * failure looks transient or proxy-caused.
 */
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;

namespace ObroLio.Resources.Helper;

public static class NetworkConnectivityHelper
{
    /// <summary>
    /// Guards only the debounce timestamp; the other flags use Volatile and Interlocked.
    /// </summary>
    private static readonly object Gate = new();
    private static int _networkGeneration;
    /// <summary>
    /// 1 means a proxy failure was reported and connections go direct even when the system proxy is
    /// on; 0 means follow the system setting.
    /// </summary>
    private static int _preferDirect;
    /// <summary>
    /// -1 until the first RefreshSystemProxy, then 1 or 0 for the last registry reading.
    /// </summary>
    private static int _lastProxyEnable = -1;
    /// <summary>
    /// Environment.TickCount64 milliseconds of the last accepted network-change event.
    /// </summary>
    private static long _lastChangeTicks;
    private static bool _initialized;

    public static Action<string>? Log { get; set; }

    public static int NetworkGeneration => Volatile.Read(ref _networkGeneration);

    public static bool PreferDirectConnection => Volatile.Read(ref _preferDirect) != 0;

    /// <summary>
    /// Repeat calls return early so the event handlers are attached once; the first call also sets
    /// the default proxies before any event arrives.
    /// </summary>
    public static void Initialize()
    {
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        RefreshSystemProxy();
        NetworkChange.NetworkAddressChanged += OnNetworkChanged;
        NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
    }

    private static void OnNetworkChanged(object? sender, EventArgs e)
    {
        long now = Environment.TickCount64;
        lock (Gate)
        {
            // Bursts of change events are collapsed: after an accepted event at 10000 ms, one at
            // 12000 is dropped and one at 13500 is processed.
            if (now - _lastChangeTicks < 3000)
            {
                return;
            }

            _lastChangeTicks = now;
        }

        RefreshSystemProxy();
        // When the system proxy is on after a network change, the direct preference is cleared, so
        // handlers created afterwards try the proxy again.
        if (IsInternetExplorerProxyEnabled())
        {
            Interlocked.Exchange(ref _preferDirect, 0);
        }

        BumpGeneration();
        try
        {
            ServicePointManager.DnsRefreshTimeout = 0;
        }
        catch
        {
            // ignore
        }

        WriteLog($"Network topology changed (generation={NetworkGeneration})");
    }

    private static void BumpGeneration()
    {
        Volatile.Write(ref _networkGeneration, NetworkGeneration + 1);
    }

    public static void MarkProxyUnusable(string? detail = null)
    {
        // Only the first 0→1 transition logs and bumps the generation; later reports just reapply
        // the default proxies.
        if (Interlocked.Exchange(ref _preferDirect, 1) == 0)
        {
            WriteLog(string.IsNullOrWhiteSpace(detail)
                ? "Prefer direct connection after proxy failure"
                : "Prefer direct connection after proxy failure: " + detail);
            // Runs after the flag is set, so the process defaults switch to the direct proxy at
            // once.
            RefreshSystemProxy();
            BumpGeneration();
            return;
        }

        RefreshSystemProxy();
    }

    /// <summary>
    /// Sets both WebRequest.DefaultWebProxy and HttpClient.DefaultProxy, which later requests
    /// relying on the default proxy pick up; any error is ignored and leaves the previous defaults.
    /// </summary>
    public static void RefreshSystemProxy()
    {
        try
        {
            bool proxyEnabled = IsInternetExplorerProxyEnabled();
            Volatile.Write(ref _lastProxyEnable, proxyEnabled ? 1 : 0);
            if (!proxyEnabled || PreferDirectConnection)
            {
                var directProxy = DirectWebProxy.Instance;
                WebRequest.DefaultWebProxy = directProxy;
                HttpClient.DefaultProxy = directProxy;
                return;
            }

            var proxy = WebRequest.GetSystemWebProxy();
            // Passes the logged-on user's credentials so an authenticating proxy can be used
            // without a prompt.
            proxy.Credentials = CredentialCache.DefaultCredentials;
            WebRequest.DefaultWebProxy = proxy;
            HttpClient.DefaultProxy = proxy;
        }
        catch
        {
            // ignore
        }
    }

    public static bool IsInternetExplorerProxyEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Internet Settings");
            // Reads ProxyEnable under the current user's Internet Settings; a missing key or
            // value, or any type other than int or long, counts as disabled.
            object? value = key?.GetValue("ProxyEnable");
            return value switch
            {
                int i => i != 0,
                long l => l != 0,
                _ => false,
            };
        }
        catch
        {
            return false;
        }
    }

    private static IWebProxy GetSystemProxy()
    {
        if (!IsInternetExplorerProxyEnabled() || PreferDirectConnection)
        {
            return DirectWebProxy.Instance;
        }

        var proxy = WebRequest.GetSystemWebProxy();
        proxy.Credentials = CredentialCache.DefaultCredentials;
        return proxy;
    }

    /// <summary>
    /// The proxy decision is made once, at creation, so a handler keeps it until it is replaced;
    /// the generation counter is how callers learn to build a new one.
    /// </summary>
    public static SocketsHttpHandler CreateSocketsHttpHandler(
        X509Certificate2? clientCertificate = null,
        bool useSystemProxy = true,
        string? pinHost = null)
    {
        bool enableProxy = useSystemProxy && !PreferDirectConnection && IsInternetExplorerProxyEnabled();
        // Connections are recycled after two minutes and closed after one idle minute, so a
        // long-lived client keeps opening fresh connections instead of reusing old ones
        // indefinitely.
        var handler = new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(1),
            ConnectTimeout = TimeSpan.FromSeconds(30),
            AutomaticDecompression = DecompressionMethods.All,
            UseProxy = enableProxy,
        };

        if (enableProxy)
        {
            handler.Proxy = GetSystemProxy();
        }
        else
        {
            // 直连时不设置 Proxy。
            handler.Proxy = null;
        }

        if (clientCertificate is not null)
        {
            var ssl = handler.SslOptions;
            // The collection is created only if it is absent, then the certificate is appended.
            ssl.ClientCertificates ??= new X509CertificateCollection();
            handler.SslOptions.ClientCertificates.Add(clientCertificate);
        }

        ObroLioServerTrustValidator.ConfigurePinning(handler.SslOptions, pinHost);
        return handler;
    }

    public static HttpClient CreateHttpClient(
        TimeSpan? timeout = null,
        bool useSystemProxy = true,
        string? pinHost = null)
    {
        // No client certificate is passed here; the timeout defaults to 30 seconds when none is
        // given.
        var handler = CreateSocketsHttpHandler(useSystemProxy: useSystemProxy, pinHost: pinHost);
        return new HttpClient(handler)
        {
            Timeout = timeout ?? TimeSpan.FromSeconds(30),
        };
    }

    /// <summary>
    /// Matching uses case-insensitive substrings, so it is broad: any text containing "host" or
    /// "connect" counts. The two Chinese phrases match localized "actively refused" and "unable to
    /// connect" socket messages.
    /// </summary>
    public static bool IsTransientNetworkError(string? message, Exception? exception = null)
    {
        string text = GetErrorMessage(message, exception);
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        return text.Contains("SSL", StringComparison.OrdinalIgnoreCase)
               || text.Contains("TLS", StringComparison.OrdinalIgnoreCase)
               || text.Contains("certificate", StringComparison.OrdinalIgnoreCase)
               || text.Contains("connection", StringComparison.OrdinalIgnoreCase)
               || text.Contains("connect", StringComparison.OrdinalIgnoreCase)
               || text.Contains("host", StringComparison.OrdinalIgnoreCase)
               || text.Contains("timeout", StringComparison.OrdinalIgnoreCase)
               || text.Contains("reset", StringComparison.OrdinalIgnoreCase)
               || text.Contains("refused", StringComparison.OrdinalIgnoreCase)
               || text.Contains("积极拒绝", StringComparison.OrdinalIgnoreCase)
               || text.Contains("无法连接", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsProxyRelatedError(string? message, Exception? exception = null)
    {
        string text = GetErrorMessage(message, exception);
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        if (!(text.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase)
              || text.Contains("localhost", StringComparison.OrdinalIgnoreCase)
              || text.Contains(":7890", StringComparison.OrdinalIgnoreCase)
              || text.Contains(":1080", StringComparison.OrdinalIgnoreCase)
              || text.Contains(":10809", StringComparison.OrdinalIgnoreCase)
              || text.Contains(":7897", StringComparison.OrdinalIgnoreCase)
              || text.Contains("proxy", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        return text.Contains("积极拒绝", StringComparison.OrdinalIgnoreCase)
               || text.Contains("refused", StringComparison.OrdinalIgnoreCase)
               || text.Contains("无法连接", StringComparison.OrdinalIgnoreCase)
               || text.Contains("proxy", StringComparison.OrdinalIgnoreCase)
               || text.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase)
               || text.Contains("localhost", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An explicit message wins even when it is empty, because ?? skips only null; otherwise the
    /// inner exception's message is preferred to the outer one.
    /// </summary>
    private static string GetErrorMessage(string? message, Exception? exception)
    {
        return message
               ?? exception?.InnerException?.Message
               ?? exception?.Message
               ?? string.Empty;
    }

    /// <summary>
    /// Exceptions from the Log callback are swallowed so logging cannot break network handling.
    /// </summary>
    private static void WriteLog(string message)
    {
        try
        {
            Log?.Invoke(message);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Treats every destination as bypassed, so a client given this proxy connects directly;
    /// GetProxy just echoes the destination.
    /// </summary>
    private sealed class DirectWebProxy : IWebProxy
    {
        public static readonly DirectWebProxy Instance = new();

        public ICredentials? Credentials { get; set; }

        public Uri GetProxy(Uri destination) => destination;

        public bool IsBypassed(Uri host) => true;
    }
}
