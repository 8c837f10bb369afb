/*
 * Bundles the face's text, progress, tone, awake deadline and touch readiness into one immutable
 * value.
 */
namespace TeldeTec.Interaction;

public readonly record struct WatchFacePresentation(
    string Time,
    string Date,
    string Status,
    float Progress,
    WatchStatusTone Tone,
    double AwakeDeadline,
    bool TouchReady);
