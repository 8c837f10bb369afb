/*
 * Builds mini-map snapshots of the remote Fusion players on each update. Collect empties the
 * caller's list and resets both counters, then passes every network player to TryAddPlayer.
 * TryAddPlayer skips the local player, then skips players with no rig or no received pose, then
 * reads the head and rig transforms. ResolveRole assigns each peer a role from host status or
 * permission level.
 */
using System.Collections.Generic;
using TeldeTec.Interaction;
using LabFusion.Player;
using LabFusion.Representation;
using LabFusion.Utilities;
using UnityEngine;

namespace TeldeTec.Mod
{
    internal readonly record struct FusionMiniMapPeer(
        int Id,
        Vector3 Position,
        float HeadingDegrees,
        MiniMapPeerRole Role,
        Transform RigRoot,
        Transform TrackingTransform);

    internal sealed class FusionMiniMapBridge
    {
        /// <summary>
        /// Counts remote players seen in the last Collect, including those skipped for lacking a
        /// rig or pose.
        /// </summary>
        public int LastDetectedCount { get; private set; }
        /// <summary>
        /// Counts remote players whose head and rig were read, so it never exceeds
        /// LastDetectedCount.
        /// </summary>
        public int LastValidPoseCount { get; private set; }

        public void Collect(List<FusionMiniMapPeer> destination)
        {
            // Clearing first means a failed walk leaves an empty or partial list, never peers from
            // an earlier call.
            destination.Clear();
            LastDetectedCount = 0;
            LastValidPoseCount = 0;

            try
            {
                foreach (LabFusion.Entities.NetworkPlayer networkPlayer in LabFusion.Entities.NetworkPlayer.Players)
                {
                    try
                    {
                        TryAddPlayer(destination, networkPlayer);
                    }
                    catch
                    {
                        // Live Fusion can remove or recreate individual players; never let one of them
                        // abort the whole bridge update.
                    }
                }
            }
            catch
            {
                // Fusion static state can be temporarily unavailable during its own reconnect flows.
            }
        }

        private void TryAddPlayer(List<FusionMiniMapPeer> destination, LabFusion.Entities.NetworkPlayer player)
        {
            if (player?.PlayerID == null || player.PlayerID.IsMe)
                return;

            // Incremented before the rig and pose checks, so players still loading are counted as
            // detected.
            LastDetectedCount++;
            if (!player.HasRig || !player.ReceivedPose)
                return;

            try
            {
                LabFusion.Entities.RigRefs rigRefs = player.RigRefs;
                if (rigRefs == null || !rigRefs.IsValid || rigRefs.Head == null || rigRefs.RigManager == null)
                    return;

                Transform head = rigRefs.Head;
                Transform rigRoot = rigRefs.RigManager.transform;
                if (rigRoot == null)
                    return;

                LastValidPoseCount++;
                int id = player.PlayerID.SmallID;
                // Yaw is measured clockwise from +Z on the ground plane, so a forward of (1,0,0)
                // gives atan2(1,0) = 90°. A head looking straight up or down projects to near zero
                // and falls back to 0°.
                Vector3 horizontalForward = Vector3.ProjectOnPlane(head.forward, Vector3.up);
                float heading = horizontalForward.sqrMagnitude < 0.001f
                    ? 0f
                    : Mathf.Atan2(horizontalForward.x, horizontalForward.z) * Mathf.Rad2Deg;
                MiniMapPeerRole role = ResolveRole(player.PlayerID);

                destination.Add(new FusionMiniMapPeer(
                    id,
                    head.position,
                    heading,
                    role,
                    rigRoot,
                    head));
            }
            catch
            {
                // Optional peer pose data can disappear between the status check and the transform read.
            }
        }

        private static MiniMapPeerRole ResolveRole(PlayerID playerId)
        {
            // The host is checked first and is Owner whatever its permission level.
            if (playerId.IsHost)
                return MiniMapPeerRole.Owner;

            try
            {
                LabFusion.Representation.FusionPermissions.FetchPermissionLevel(
                    playerId.PlatformID,
                    out PermissionLevel permission,
                    out _);
                // This compares enum values, so any level at or above OPERATOR maps to Operator.
                return permission >= PermissionLevel.OPERATOR
                    ? MiniMapPeerRole.Operator
                    : MiniMapPeerRole.Player;
            }
            catch
            {
                return MiniMapPeerRole.Player;
            }
        }

        /// <summary>
        /// Resets only the counters and leaves any list from an earlier Collect as it is.
        /// </summary>
        public void Invalidate()
        {
            LastDetectedCount = 0;
            LastValidPoseCount = 0;
        }
    }
}
