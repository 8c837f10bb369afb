/*
 * Drives moving a Fusion client to a destination server. Begin arms it, and the caller then polls
 * Evaluate with a seconds clock and the current network facts, performing each returned action
 * until Completed or TimedOut. It lets a join run through its grace period, asks once to
 * disconnect if a server is still present, waits for the disconnect to hold, then requests a join,
 * at most two joins per switch. Cancel disarms it.
 */
namespace TeldeTec.Compatibility;

public sealed class FusionServerSwitchCoordinator
{
    /// <summary>
    /// Grace lengths: 4 s after a join the caller started, 18 s after a join this class requested.
    /// </summary>
    private const double NativeJoinGraceSeconds = 4;
    private const double DirectJoinGraceSeconds = 18;
    /// <summary>
    /// The server must stay gone this long before a join. It is also the spacing between
    /// network-layer restore requests.
    /// </summary>
    private const double StableDisconnectSeconds = 1.25;
    private const double SwitchTimeoutSeconds = 40;

    private double _expiresAt;
    private double _joinGraceUntil;
    private double _loginRetryAt;
    private bool _disconnectRequested;
    private bool _fallbackUsed;
    /// <summary>
    /// NaN means no server-less moment has been observed since the last reset.
    /// </summary>
    private double _disconnectedSince = double.NaN;

    public bool Active { get; private set; }
    public int JoinAttempts { get; private set; }

    public void Begin(double nowSeconds, bool joinAlreadyStarted, bool disconnectAlreadyRequested)
    {
        Active = true;
        // A join the caller already started counts as one of the two allowed attempts.
        JoinAttempts = joinAlreadyStarted ? 1 : 0;
        _fallbackUsed = false;
        _disconnectRequested = disconnectAlreadyRequested;
        _disconnectedSince = double.NaN;
        _expiresAt = nowSeconds + SwitchTimeoutSeconds;
        // Without a join in flight, the grace ends at once and the first Evaluate can act.
        _joinGraceUntil = joinAlreadyStarted ? nowSeconds + NativeJoinGraceSeconds : nowSeconds;
        // The first restore request can be issued 0.1 s after Begin.
        _loginRetryAt = nowSeconds + 0.1;
    }

    public FusionServerSwitchAction Evaluate(
        double nowSeconds,
        bool destinationConnected,
        bool hasNetworkLayer,
        bool hasServer)
    {
        if (!Active)
            return FusionServerSwitchAction.None;
        // Checked before the timeout, so reaching the destination at the deadline still counts as
        // completed.
        if (destinationConnected)
        {
            Active = false;
            return FusionServerSwitchAction.Completed;
        }
        if (nowSeconds >= _expiresAt)
        {
            Active = false;
            return FusionServerSwitchAction.TimedOut;
        }

        // Without a network layer, ask for it to be restored, at most once per settle interval.
        if (!hasNetworkLayer)
        {
            if (nowSeconds < _loginRetryAt)
                return FusionServerSwitchAction.None;
            _loginRetryAt = nowSeconds + StableDisconnectSeconds;
            return FusionServerSwitchAction.RestoreNetworkLayer;
        }

        if (_disconnectRequested)
        {
            // A server reappearing restarts the steady-disconnect timer.
            if (hasServer)
            {
                _disconnectedSince = double.NaN;
                return FusionServerSwitchAction.None;
            }
            if (double.IsNaN(_disconnectedSince))
                _disconnectedSince = nowSeconds;
            // Example: server gone at 10.0 s, so the join is returned at 11.25 s or later.
            if (nowSeconds - _disconnectedSince < StableDisconnectSeconds)
                return FusionServerSwitchAction.None;
            return StartJoin(nowSeconds);
        }

        _disconnectedSince = double.NaN;
        if (nowSeconds < _joinGraceUntil)
            return FusionServerSwitchAction.None;
        if (hasServer)
        {
            // Only one disconnect is requested per switch. After a requested join, which also sets
            // this flag, a lingering server just waits for the timeout.
            if (_fallbackUsed)
                return FusionServerSwitchAction.None;
            _disconnectRequested = true;
            _fallbackUsed = true;
            return FusionServerSwitchAction.Disconnect;
        }
        return StartJoin(nowSeconds);
    }

    public void Cancel()
    {
        Active = false;
        _disconnectRequested = false;
        // JoinAttempts is left as is; only Begin resets it.
        _disconnectedSince = double.NaN;
    }

    private FusionServerSwitchAction StartJoin(double nowSeconds)
    {
        // After two joins Evaluate returns None until completion or timeout.
        if (JoinAttempts >= 2)
            return FusionServerSwitchAction.None;
        JoinAttempts++;
        _fallbackUsed = true;
        _disconnectRequested = false;
        _disconnectedSince = double.NaN;
        _joinGraceUntil = nowSeconds + DirectJoinGraceSeconds;
        return FusionServerSwitchAction.JoinDestination;
    }
}
