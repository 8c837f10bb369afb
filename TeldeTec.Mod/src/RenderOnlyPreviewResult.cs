/*
 * Immutable outcome of building a render-only avatar preview, with two derived flags for whether
 * it succeeded and can be interacted with.
 */
using System.Collections.Generic;
using TeldeTec.Interaction;
using UnityEngine;

namespace TeldeTec.Mod
{
    /// <summary>
    /// Result of building a render-only avatar preview visual.
    /// </summary>
    internal readonly record struct RenderOnlyPreviewResult(
        GameObject Root,
        Bounds Bounds,
        float GameplayHeightMeters,
        AvatarPreviewVisualSource VisualSource,
        AvatarPreviewHeightSource HeightSource,
        int DeclaredRendererCount,
        int RendererCount,
        int VertexCount,
        IReadOnlyList<Mesh> OwnedMeshes,
        string Error)
    {
        /// <summary>
        /// Any non-blank Error makes the result invalid even when Root exists; Unity's GameObject
        /// equality also treats a destroyed Root as null.
        /// </summary>
        public bool Valid => Root != null
            && VisualSource != AvatarPreviewVisualSource.Unavailable
            && string.IsNullOrWhiteSpace(Error);

        /// <summary>
        /// Needs at least one counted renderer, so a valid result with RendererCount 0 still
        /// reports false.
        /// </summary>
        public bool InteractionReady => Valid && RendererCount > 0;
    }

}
