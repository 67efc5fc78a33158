// Stand-in for the Windows App SDK (Microsoft.WindowsAppSDK): app activation and runtime deployment.
// An unpackaged, plainly started process is what it reports: a Launch activation, runtime Ok.
using System;

namespace Microsoft.Windows.AppLifecycle
{
    public enum ExtendedActivationKind
    {
        Launch,
        Protocol,
        AppNotification
    }

    public sealed class AppActivationArguments
    {
        public ExtendedActivationKind Kind { get; init; }
        public object? Data { get; init; }
    }

    public sealed class AppInstance
    {
        private static readonly AppInstance Current = new();

        public static AppInstance GetCurrent() => Current;

        public AppActivationArguments GetActivatedEventArgs() => new() { Kind = ExtendedActivationKind.Launch };
    }
}

namespace Windows.ApplicationModel.Activation
{
    public sealed class ProtocolActivatedEventArgs
    {
        public Uri Uri { get; init; } = null!;
    }
}

namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime
{
    public enum DeploymentStatus
    {
        Ok
    }

    public sealed class DeploymentResult
    {
        public DeploymentStatus Status { get; init; }
    }

    public static class DeploymentManager
    {
        public static DeploymentResult GetStatus() => new() { Status = DeploymentStatus.Ok };

        public static DeploymentResult Initialize() => new() { Status = DeploymentStatus.Ok };
    }
}

namespace Microsoft.Windows.System
{
    // The program imports this namespace only; a namespace needs a type to exist in an assembly.
    internal static class NamespaceMarker
    {
    }
}
