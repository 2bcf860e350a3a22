/*
 * Defines timed spans over connection stages: an attempt opens a span for one stage, optionally
 * tied to a daemon launch number, and the span is later completed by reporting an outcome.
 */
namespace TelroRex.Core.Application.Ports;

public enum ConnectionPlatformStage
{
    ProcessLaunch,
    ControlReady,
    StartupProbe,
    CredentialsFetch,
    OperationQueue,
    TunRouteSettle,
    SplitDnsReady,
    MixedInboundReady,
    SubscriptionCheck,
    ServerLookup,
    CredentialWarmup,
}

public enum ConnectionPlatformOutcome
{
    Started,
    Succeeded,
    Failed,
    TimedOut,
    Cancelled,
    NotApplicable,
}

public interface IConnectionPlatformSpan
{
    void Complete(ConnectionPlatformOutcome outcome);
}

public interface IConnectionPlatformAttempt
{
    IConnectionPlatformSpan BeginSpan(ConnectionPlatformStage stage, int? daemonLaunch);
}
