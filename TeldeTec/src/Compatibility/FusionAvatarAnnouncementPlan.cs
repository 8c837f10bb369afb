namespace TeldeTec.Compatibility;

/// <summary>
/// Bounded retry schedule for announcing an avatar after Fusion reaches a destination.
/// </summary>
public static class FusionAvatarAnnouncementPlan
{
    /// <summary>
    /// Waits after the 1st, 2nd and 3rd successful sends; with the first send this gives four sends
    /// in total.
    /// </summary>
    private static readonly double[] DelaysAfterSuccessfulSendSeconds = { 8, 24, 60 };

    public static int MaximumSuccessfulSends => DelaysAfterSuccessfulSendSeconds.Length + 1;
    public static double InitialDelaySeconds => 0.75;

    /// <summary>
    /// Returns the delay before the next attempt, or false when the bounded
    /// announcement cycle is exhausted.
    /// </summary>
    public static bool TryGetDelayAfterSuccessfulSend(int successfulSendCount, out double delaySeconds)
    {
        // Counts of 0 or below, or above 3, end the cycle; for example a count of 2 yields a 24 s
        // delay.
        if (successfulSendCount < 1 || successfulSendCount > DelaysAfterSuccessfulSendSeconds.Length)
        {
            delaySeconds = 0;
            return false;
        }
        delaySeconds = DelaysAfterSuccessfulSendSeconds[successfulSendCount - 1];
        return true;
    }
}
