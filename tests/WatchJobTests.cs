/*
 * Plays scripted watch sessions through ModHost and calls SmartWatchWakeMath directly. The tests
 * check that the face wakes only after a sustained look, shows date, time and ready lines, stays
 * awake once woken early, and toggles the hub projection when its glass is touched.
 */
using TeldeTec.Interaction;

namespace TeldeTec.Tests;

public class WatchJobTests
{
    [Fact]
    public void The_clock_face_wakes_after_a_one_second_look_with_time_date_and_status()
    {
        var start = DateTime.Now;
        // Splitting on the "> show" echoes gives parts[0] for the look and first 60 steps and
        // parts[1] for the next 20, so the wake must land between step 60 and step 80.
        var parts = ModHost.Play("look\nstep 60\nshow\nstep 20\nshow").Split("> show");

        Assert.DoesNotContain("watch woke after a one-second wrist gaze", parts[0]);
        Assert.Contains("watch woke after a one-second wrist gaze", parts[1]);
        // Either the start time or the current time may match, so the test still passes if the
        // date rolls over during the run.
        Assert.Contains(new[] { start, DateTime.Now }, time => parts[2].Contains(": " + time.ToString("ddd  MMM dd").ToUpperInvariant()));
        Assert.Matches(@"Watch Text - 00:00: \d\d:\d\d", parts[2]);
        Assert.Contains("Watch Text - READY: READY", parts[2]);
    }

    [Fact]
    public void A_face_awake_before_its_deadline_stays_awake_when_a_new_look_begins()
    {
        Assert.Equal(SmartWatchState.GazeWaking, SmartWatchWakeMath.Resolve(false, false, false, true, 0.2, 3, 0));
        Assert.Equal(SmartWatchState.Awake, SmartWatchWakeMath.Resolve(false, false, false, true, 0.2, 3, 6));
    }

    [Fact]
    public void Touching_the_face_opens_and_closes_the_os()
    {
        var output = ModHost.Play(TabletScript.Hub + """
            touch High Contrast Watch Glass
            step 72
            touch High Contrast Watch Glass
            step 72
            touch High Contrast Watch Glass
            step 72
            show
            """);

        // Two openings, the close message and a final show without the browser together mean the
        // touches alternated and the last one closed.
        Assert.Equal(2, output.Split("hub projection opened").Length - 1);
        Assert.Contains("watch touch started the reverse projection close", output);
        Assert.DoesNotContain("Wrist Avatar Browser", output.Split("> show").Last());
    }
}
