/*
 * Derives the watch state in strict priority: an open menu, then projection, then a press; after
 * those, gaze timing and the awake deadline decide. ExtendDeadline moves the deadline to now + 5 s
 * once a gaze has lasted a full second. It never moves the deadline earlier.
 */
using System;

namespace TeldeTec.Interaction;

/// <summary>Small sequential state function.</summary>
public static class SmartWatchWakeMath
{
    public const double GazeSeconds = 1.0;
    public const double AwakeHoldSeconds = 5.0;
    public const double ProjectionSeconds = 0.55;

    public static SmartWatchState Resolve(
        bool menuOpen,
        bool projecting,
        bool pressed,
        bool observed,
        double observedFor,
        double now,
        double awakeDeadline)
    {
        if (menuOpen) return SmartWatchState.MenuOpen;
        if (projecting) return SmartWatchState.Projecting;
        if (pressed) return SmartWatchState.Pressed;

        // A newly observed wrist paints a visible charge before the face wakes; a face still
        // awake before its deadline stays awake.
        if (observedFor > 0 && observedFor < GazeSeconds && now >= awakeDeadline)
            return SmartWatchState.GazeWaking;
        // Example with the deadline passed: a wrist observed for 0.4 s is GazeWaking, and at 1.0 s
        // it becomes Awake.
        if (observed || now < awakeDeadline || observedFor >= GazeSeconds)
            return SmartWatchState.Awake;
        return SmartWatchState.Sleeping;
    }

    public static double ExtendDeadline(
        bool observed,
        double observedFor,
        double now,
        double currentDeadline) =>
        observed && observedFor >= GazeSeconds
            ? Math.Max(currentDeadline, now + AwakeHoldSeconds)
            : currentDeadline;
}
