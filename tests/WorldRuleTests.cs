/*
 * Unit tests for the pure rules underneath the world jobs: FusionServerSwitchCoordinator's timed
 * state machine, PortalTraversalGuard's crossing detection with PortalMath's mapping between
 * portal ends, and CompassHeadingMath's angle handling. Each is called with explicit times or
 * angles, so no host is needed.
 */
using System.Numerics;
using TeldeTec.Compatibility;
using TeldeTec.Interaction;
using Action = TeldeTec.Compatibility.FusionServerSwitchAction;

namespace TeldeTec.Tests;

/// <summary>The rules the portal, compass and server-switch jobs rest on.</summary>
public class WorldRuleTests
{
    [Fact]
    public void A_server_switch_left_on_the_old_server_disconnects_once_settles_then_joins_and_finally_times_out()
    {
        var s = new FusionServerSwitchCoordinator();
        // The switch starts at t = 0 with a join already started. The times passed to Evaluate
        // below show its phases: nothing at 1 s, a network-layer restore at 2 s, a disconnect at 5
        // s, settling that restarts when the last flag turns true again at 6 s, a join at 7.8 s,
        // and a timeout at 40 s.
        s.Begin(0, joinAlreadyStarted: true, disconnectAlreadyRequested: false);

        Assert.Equal(Action.None, s.Evaluate(1, false, true, true));                 // the native join's grace
        Assert.Equal(Action.RestoreNetworkLayer, s.Evaluate(2, false, false, false));
        Assert.Equal(Action.Disconnect, s.Evaluate(5, false, true, true));
        Assert.Equal(Action.None, s.Evaluate(5.5, false, true, false));              // settling
        Assert.Equal(Action.None, s.Evaluate(6, false, true, true));                 // the server came back: settle again
        Assert.Equal(Action.None, s.Evaluate(6.5, false, true, false));
        Assert.Equal(Action.JoinDestination, s.Evaluate(7.8, false, true, false));
        // Two attempts: the join that was already started at Begin, plus the one at 7.8 s.
        Assert.Equal(2, s.JoinAttempts);
        Assert.Equal(Action.None, s.Evaluate(30, false, true, false));               // no third join
        Assert.Equal(Action.TimedOut, s.Evaluate(40, false, true, false));
        Assert.False(s.Active);

        s.Begin(50, joinAlreadyStarted: true, disconnectAlreadyRequested: false);
        // When the second argument is true the switch completes, and later calls return None.
        Assert.Equal(Action.Completed, s.Evaluate(51, true, true, true));
        Assert.Equal(Action.None, s.Evaluate(52, false, true, true));
    }

    [Fact]
    public void A_portal_crossing_counts_inside_the_rim_once_per_cooldown_and_comes_out_ahead_of_the_exit()
    {
        var entry = new PortalEndpoint(new Vector3(0, 1.5f, 3), Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathF.PI));
        var exit = new PortalEndpoint(new Vector3(8, 1.5f, 0), Quaternion.Identity);
        var guard = new PortalTraversalGuard();
        var wide = new PortalTraversalGuard();

        // The head goes from z 2.6 to z 3.4 across the entrance plane at z 3. A crossing needs a
        // previous sample, and after one counts, a crossing 0.1 s later is refused but one 0.9 s
        // later is accepted.
        Assert.False(guard.TryCross(entry, 2.5f, new Vector3(0, 1.6f, 2.6f), 0));    // the first sample only records
        Assert.True(guard.TryCross(entry, 2.5f, new Vector3(0, 1.6f, 3.4f), 0.1));
        Assert.False(guard.TryCross(entry, 2.5f, new Vector3(0, 1.6f, 2.6f), 0.2));  // cooling down
        Assert.True(guard.TryCross(entry, 2.5f, new Vector3(0, 1.6f, 3.4f), 1.0));
        wide.TryCross(entry, 2.5f, new Vector3(1.4f, 1.6f, 2.6f), 0);
        // With a 2.5 m diameter the rim is 1.25 m from the centre, so a crossing at x = 1.4 does
        // not count.
        Assert.False(wide.TryCross(entry, 2.5f, new Vector3(1.4f, 1.6f, 3.4f), 0.1)); // past the 1.25 m rim

        // The entrance is turned by π, so it faces -z. A head 0.4 m past it and 0.1 m above its
        // centre maps to 0.75 m ahead of the exit at height 1.6, and it keeps facing +z.
        var mapped = PortalMath.MapBetween(entry, exit, new Vector3(0, 1.6f, 3.4f), Quaternion.Identity);
        Assert.True(Vector3.Distance(new Vector3(8, 1.6f, 0.75f), mapped.Position) < 1e-4f);
        Assert.True(Vector3.Distance(Vector3.UnitZ, Vector3.Transform(Vector3.UnitZ, mapped.Rotation)) < 1e-4f);
    }

    [Fact]
    public void Compass_headings_wrap_at_north_and_smooth_along_the_short_way()
    {
        // Heading(30, 60) gives 30 − 60 = −30, which wraps to 330.
        Assert.Equal(330f, CompassHeadingMath.Heading(30f, 60f));
        Assert.Equal("N", CompassHeadingMath.Cardinal(350f));
        // Exactly 22.5° already counts as NE.
        Assert.Equal("NE", CompassHeadingMath.Cardinal(22.5f));
        var eased = CompassHeadingMath.Smooth(350f, 10f, 0.05f);
        // Easing from 350 to 10 goes through 0 rather than back through 180, so the result stays
        // above 350 or below 10.
        Assert.True(eased > 350f || eased < 10f, $"eased to {eased}");
    }
}
