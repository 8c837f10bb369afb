/*
 * Plain records for portal destinations and for the pose reached after a portal crossing.
 */
using System.Numerics;
namespace TeldeTec.Interaction;
/// <summary>
/// Windows availability maps to PC and Android to QUEST; with neither the label reads NO COMPATIBLE
/// BUILD.
/// </summary>
public sealed record PortalDestinationEntry(long ModId, string LevelBarcode, string Name, string Pack, string Creator, string ArtworkUrl, long DownloadSize, bool Installed, bool WindowsAvailable, bool AndroidAvailable) { public string PlatformLabel => WindowsAvailable && AndroidAvailable ? "PC + QUEST" : WindowsAvailable ? "PC ONLY" : AndroidAvailable ? "QUEST ONLY" : "NO COMPATIBLE BUILD"; }
public readonly record struct PortalCrossingResult(bool Crossed, Vector3 Position, Quaternion Rotation);
