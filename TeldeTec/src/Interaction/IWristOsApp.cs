using TeldeTec.Models;
using TeldeTec.Persistence;

namespace TeldeTec.Interaction;

/// <summary>
/// One full frontend module on the WristOS home surface.
/// </summary>
public interface IWristOsApp
{
    WristOsAppId Id { get; }
    string DisplayName { get; }
    bool IsAvailable { get; }
    int NotificationCount { get; }
    void Open();
    void Close();
    /// <summary>
    /// Takes the current time in seconds, not a frame delta.
    /// </summary>
    void Tick(double nowSeconds);
    bool HandleBack();
}
