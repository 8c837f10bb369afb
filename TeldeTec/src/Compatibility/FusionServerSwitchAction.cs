namespace TeldeTec.Compatibility;

/// <summary>
/// None is zero, and values follow declaration order, so inserting a member renumbers the later
/// ones.
/// </summary>
public enum FusionServerSwitchAction
{
    /// <summary>No cleanup or navigation requested.</summary>
    None,
    /// <summary>Restore the client layer's status override.</summary>
    RestoreNetworkLayer,
    /// <summary>Disconnect from the source server.</summary>
    Disconnect,
    /// <summary>Join the requested destination once disconnected.</summary>
    JoinDestination,
    /// <summary>Destination connected and override restored.</summary>
    Completed,
    /// <summary>Connection or restoration did not finish in time.</summary>
    TimedOut
}
