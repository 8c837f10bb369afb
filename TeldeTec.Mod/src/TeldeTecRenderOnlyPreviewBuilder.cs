/*
 * Builds a small, render-only copy of an avatar prefab for a wrist preview, or a fallback preview
 * from a single ready mesh, and reports the outcome as a RenderOnlyPreviewResult instead of
 * throwing. Build reads the avatar definition, resolves a height, gathers the body, head and hair
 * skinned renderers it declares, and checks them against mesh, transform, vertex and material
 * budgets. It then clones the prefab's transform tree under an inactive root, copies only those
 * renderers onto the clones, activates the root, and scales and centres it through
 * ApplyNormalizedLayout. BuildNativePreview uses the same layout step for one mesh and material
 * and can carry an earlier Build error into its message. In both methods every failure is caught,
 * any partly built root is destroyed, and the error text is returned in the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeldeTec.Interaction;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.VRMK;
using UnityEngine;

namespace TeldeTec.Mod;

internal static class TeldeTecRenderOnlyPreviewBuilder
{
    public static RenderOnlyPreviewResult Build(GameObject prefab, Transform parent, bool constrained)
    {
        // The constrained flag picks the tighter budget: 24 meshes, 350,000 vertices, 512
        // transforms and 48 materials, against 64, 1,250,000, 2048 and 128 otherwise.
        int maxMeshes = constrained ? 24 : 64;
        int maxVertices = constrained ? 350_000 : 1_250_000;
        int maxTransforms = constrained ? 512 : 2048;
        int maxMaterials = constrained ? 48 : 128;
        // These are declared outside the try block so the catch block can still report whatever
        // height and counts were reached before the failure.
        GameObject previewRoot = null;
        int declaredRendererCount = 0;
        int rendererCount = 0;
        int vertexCount = 0;
        float avatarHeightMeters = 0f;
        AvatarPreviewHeightSource avatarHeightSource = AvatarPreviewHeightSource.Unavailable;
        var temporaryMeshes = new List<Mesh>();

        try
        {
            Avatar definition = prefab.GetComponent<Avatar>();
            // A missing definition is thrown like every other check here, and the catch block
            // turns it into an Unavailable result carrying this message.
            if (definition == null) throw new InvalidOperationException("The crate did not expose a BONELAB avatar definition.");

            float prefabAuthoredHeight = 0f;
            float bodyMeasuredHeight = 0f;
            // The authored height is read before RefreshBodyMeasurements, because the refresh
            // rewrites definition.height. Each read has its own empty catch, so a failure leaves
            // that value at 0 for ResolveGameplayHeight, which receives the measured height first
            // and the authored height second.
            try { prefabAuthoredHeight = definition.height; } catch { }
            try { definition.RefreshBodyMeasurements(); bodyMeasuredHeight = definition.height; }
            catch { }
            AvatarResolvedHeight resolvedHeight = AvatarPreviewMath.ResolveGameplayHeight(bodyMeasuredHeight, prefabAuthoredHeight);
            avatarHeightMeters = resolvedHeight.Meters;
            avatarHeightSource = resolvedHeight.Source;

            // declaredRendererCount counts every non-null declared entry, rendererCount only the
            // unique renderers that passed validation, and bodyRenderers holds the accepted body
            // and head renderers used for framing.
            List<Renderer> declaredRenderers = CollectDeclaredRenderers(definition, prefab.transform, out declaredRendererCount, out List<Renderer> bodyRenderers);
            rendererCount = declaredRenderers.Count;
            if (rendererCount == 0)
                throw new InvalidOperationException("The avatar definition did not expose usable body, head, or hair renderers.");
            if (rendererCount > maxMeshes)
                throw new InvalidOperationException("The avatar is too complex for a wrist preview.");
            // Inactive children are included, so the transform budget covers the whole hierarchy
            // that CloneTransform will copy.
            int transformCount = prefab.GetComponentsInChildren<Transform>(true).Length;
            if (transformCount == 0 || transformCount > maxTransforms)
                throw new InvalidOperationException("The avatar transform hierarchy exceeds the safe preview budget.");

            int materialCount = 0;
            foreach (Renderer declaredRenderer in declaredRenderers)
            {
                // The running vertex and material totals are checked after each renderer, so the
                // loop stops at the first renderer that pushes a total over its budget. Only
                // non-null material slots are counted.
                Mesh sourceMesh = RendererMesh(declaredRenderer);
                if (sourceMesh == null) continue;
                vertexCount += Math.Max(0, sourceMesh.vertexCount);
                materialCount += declaredRenderer.sharedMaterials.Count(material => material != null);
                if (vertexCount > maxVertices)
                    throw new InvalidOperationException("The avatar exceeds the safe preview vertex budget.");
                if (materialCount > maxMaterials)
                    throw new InvalidOperationException("The avatar exceeds the safe preview material budget.");
            }

            if (vertexCount == 0 || materialCount == 0)
                throw new InvalidOperationException("The avatar has no usable mesh and material data.");

            // The root is parented without keeping world position and stays inactive while clones
            // and renderers are added to it.
            previewRoot = new GameObject("Sanitized Full-Color Avatar Preview");
            previewRoot.transform.SetParent(parent, false);
            previewRoot.SetActive(false);

            Dictionary<Transform, Transform> transforms = new();
            // The prefab root's clone gets an identity local transform, so the prefab's own
            // offset, rotation and scale are dropped, while the recursive calls keep each child's
            // local transform. The map from source to clone is what CopyRenderers uses to remap
            // transforms and bones.
            CloneTransform(prefab.transform, previewRoot.transform, transforms, copyLocalTransform: false);
            Dictionary<int, Renderer> copiedRenderers = CopyRenderers(declaredRenderers, transforms);
            // Only enabled copies count, and CopyRenderers enables every copy it makes, so this is
            // empty only when no declared renderer could be copied.
            Renderer[] modelRenderers = previewRoot.GetComponentsInChildren<Renderer>(true)
                .Where(renderer => renderer != null && renderer.enabled)
                .ToArray();
            if (modelRenderers.Length == 0)
                throw new InvalidOperationException("The sanitized preview did not contain a visible mesh.");

            // The root is activated before ApplyNormalizedLayout, which measures renderer.bounds
            // on the copies.
            previewRoot.SetActive(true);
            // Hair renderers are left out of framing. If no body or head copy exists, every
            // enabled copy is measured instead.
            Renderer[] displayedRenderers = bodyRenderers
                .Select(renderer => copiedRenderers.TryGetValue(renderer.GetInstanceID(), out Renderer copied) ? copied : null)
                .Where(renderer => renderer != null)
                .ToArray();
            if (displayedRenderers.Length == 0) displayedRenderers = modelRenderers;
            // The returned bounds are the first measurement, in parent space and before scaling,
            // and this is the height IsSafePreview checks.
            Bounds bounds = ApplyNormalizedLayout(previewRoot.transform, displayedRenderers, parent);
            if (!AvatarPreviewMath.IsSafePreview(bounds.size.y, rendererCount, vertexCount, constrained))
                throw new InvalidOperationException("The avatar reported invalid or unbounded preview dimensions.");

            return new RenderOnlyPreviewResult(previewRoot, bounds, avatarHeightMeters,
                AvatarPreviewVisualSource.FullColor, avatarHeightSource, declaredRendererCount, modelRenderers.Length,
                vertexCount, temporaryMeshes, null);
        }
        catch (Exception exception)
        {
            // Destroying the root also removes all cloned children and copied renderers.
            if (previewRoot != null) UnityEngine.Object.Destroy(previewRoot);
            foreach (Mesh mesh in temporaryMeshes)
                if (mesh != null) UnityEngine.Object.Destroy(mesh);
            return new RenderOnlyPreviewResult(null, default, avatarHeightMeters,
                AvatarPreviewVisualSource.Unavailable, avatarHeightSource, declaredRendererCount, rendererCount,
                vertexCount, Array.Empty<Mesh>(), exception.Message);
        }
    }

    /// <summary>
    /// fullColorError carries a failure from an earlier Build so both reasons end up in one
    /// message. Only the vertex budget applies here, because the preview is a single mesh with no
    /// hierarchy or material list to check.
    /// </summary>
    public static RenderOnlyPreviewResult BuildNativePreview(Mesh mesh, Material material, Transform parent,
        bool constrained, float preferredHeightMeters = 0f, AvatarPreviewHeightSource preferredHeightSource =
        AvatarPreviewHeightSource.Unavailable, int declaredRendererCount = 0, string? fullColorError = null)
    {
        GameObject previewRoot = null;
        try
        {
            int maxVertices = constrained ? 350_000 : 1_250_000;
            if (mesh == null || mesh.vertexCount <= 0 || mesh.vertexCount > maxVertices)
                throw new InvalidOperationException("The native preview mesh is missing or exceeds the safe preview budget.");
            // These are the mesh's local bounds, and they are what gets returned, unlike Build,
            // which returns measured renderer bounds in parent space.
            Bounds bounds = mesh.bounds;
            if (!IsFinite(bounds.center) || !IsFinite(bounds.size) || bounds.size.sqrMagnitude < 0.000001f)
                throw new InvalidOperationException("The native preview mesh did not report usable bounds.");

            // A preferred height is used only when it comes from avatar metadata. It is resolved
            // with 0 as the authored height; any other source reports no height.
            AvatarResolvedHeight nativeHeight = preferredHeightSource == AvatarPreviewHeightSource.AvatarMetadata
                ? AvatarPreviewMath.ResolveGameplayHeight(preferredHeightMeters, 0f)
                : new AvatarResolvedHeight(0f, AvatarPreviewHeightSource.Unavailable);

            previewRoot = new GameObject("BONELAB Native Avatar Preview Mesh");
            previewRoot.transform.SetParent(parent, false);
            previewRoot.SetActive(false);
            // The mesh sits on a child, so ApplyNormalizedLayout moves and scales the root while
            // the visual keeps an identity local transform.
            GameObject visual = new("Native Preview Visual");
            visual.transform.SetParent(previewRoot.transform, false);
            MeshFilter filter = visual.AddComponent<MeshFilter>();
            // The caller's mesh is assigned rather than copied, and the result lists no temporary
            // meshes, so this method never destroys it.
            filter.sharedMesh = mesh;
            MeshRenderer renderer = visual.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.enabled = true;
            previewRoot.SetActive(true);
            ApplyNormalizedLayout(previewRoot.transform, new Renderer[] { renderer }, parent);

            return new RenderOnlyPreviewResult(previewRoot, bounds, nativeHeight.Meters,
                AvatarPreviewVisualSource.NativePreviewMesh, nativeHeight.Source, declaredRendererCount,
                RendererCount: 1, VertexCount: mesh.vertexCount, Array.Empty<Mesh>(), null);
        }
        catch (Exception exception)
        {
            if (previewRoot != null) UnityEngine.Object.Destroy(previewRoot);
            // For example, an earlier error "A" and a failure "B" produce "A Native fallback: B".
            string message = string.IsNullOrWhiteSpace(fullColorError)
                ? exception.Message
                : $"{fullColorError} Native fallback: {exception.Message}";
            // On failure the caller's preferred height and source are returned unchanged.
            return new RenderOnlyPreviewResult(null, default, preferredHeightMeters,
                AvatarPreviewVisualSource.Unavailable, preferredHeightSource, declaredRendererCount,
                RendererCount: 0, VertexCount: mesh == null ? 0 : mesh.vertexCount, Array.Empty<Mesh>(), message);
        }
    }

    /// <summary>
    /// Lists are read in the order body, head, hair. A renderer listed twice is counted each time
    /// but added once, and goes to the category of the first list that accepted it, so one in both
    /// the body and hair lists still counts as a body renderer.
    /// </summary>
    private static List<Renderer> CollectDeclaredRenderers(Avatar avatar, Transform prefabRoot, out int declaredRendererCount, out List<Renderer> bodyRenderers)
    {
        var result = new List<Renderer>();
        bodyRenderers = new List<Renderer>();
        var instanceIds = new HashSet<int>();
        declaredRendererCount = 0;
        AddDeclared(avatar.bodyMeshes, prefabRoot, result, instanceIds, ref declaredRendererCount, bodyRenderers);
        AddDeclared(avatar.headMeshes, prefabRoot, result, instanceIds, ref declaredRendererCount, bodyRenderers);
        AddDeclared(avatar.hairMeshes, prefabRoot, result, instanceIds, ref declaredRendererCount);
        return result;
    }

    private static void AddDeclared(IEnumerable<SkinnedMeshRenderer> declared, Transform prefabRoot, ICollection<Renderer> result,
        ISet<int> instanceIds, ref int declaredRendererCount, ICollection<Renderer> category = null)
    {
        // A null list adds nothing to the declared count.
        if (declared is null) return;
        foreach (SkinnedMeshRenderer renderer in declared)
        {
            if (renderer == null) continue;
            // The count rises before validation, so rejected renderers still count. For example,
            // three entries with one missing its mesh give a declared count of 3 and two accepted
            // renderers.
            declaredRendererCount++;
            if (renderer.sharedMesh == null || !IsInside(renderer.transform, prefabRoot) || !HasValidBones(renderer, prefabRoot)) continue;
            if (!instanceIds.Add(renderer.GetInstanceID())) continue;
            result.Add(renderer);
            category?.Add(renderer);
        }
    }

    private static bool HasValidBones(SkinnedMeshRenderer renderer, Transform prefabRoot)
    {
        // A null root bone is allowed, but any null or outside bone rejects the whole renderer, so
        // every bone is inside the prefab and can be remapped onto a clone.
        if (renderer.rootBone != null && !IsInside(renderer.rootBone, prefabRoot)) return false;
        Il2CppReferenceArray<Transform> bones = renderer.bones;
        for (int index = 0; index < bones.Length; index++)
            if (bones[index] == null || !IsInside(bones[index], prefabRoot)) return false;
        return true;
    }

    private static bool IsInside(Transform candidate, Transform root)
    {
        // The walk starts at the candidate itself, so the root counts as inside itself.
        for (Transform current = candidate; current != null; current = current.parent)
            if (current == root) return true;
        return false;
    }

    private static Mesh RendererMesh(Renderer renderer)
    {
        if (renderer is SkinnedMeshRenderer skinned) return skinned.sharedMesh;
        // Declared lists hold only skinned renderers, so this branch serves plain MeshRenderers
        // with a MeshFilter.
        return renderer.GetComponent<MeshFilter>()?.sharedMesh;
    }

    private static bool IsFinite(Vector3 value) =>
        float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);

    /// <summary>
    /// Copies depth-first, recording each source-to-clone pair. Recursion depth is bounded by the
    /// transform budget checked earlier. Only transforms and names are copied, not other
    /// components.
    /// </summary>
    private static Transform CloneTransform(Transform source, Transform parent, IDictionary<Transform, Transform> transforms, bool copyLocalTransform = true)
    {
        Transform clone = new GameObject($"Preview Mesh - {source.name}").transform;
        clone.SetParent(parent, false);
        clone.localPosition = copyLocalTransform ? source.localPosition : Vector3.zero;
        clone.localRotation = copyLocalTransform ? source.localRotation : Quaternion.identity;
        clone.localScale = copyLocalTransform ? source.localScale : Vector3.one;
        transforms[source] = clone;
        for (int index = 0; index < source.childCount; index++) CloneTransform(source.GetChild(index), clone, transforms);
        return clone;
    }

    private static Bounds ApplyNormalizedLayout(Transform previewRoot, IReadOnlyList<Renderer> renderers, Transform previewSpace)
    {
        // The root is reset to the origin, a front-facing yaw and unit scale so every measurement
        // starts from the same pose.
        previewRoot.localPosition = Vector3.zero;
        previewRoot.localRotation = Quaternion.Euler(0, AvatarPreviewMath.FrontFacingYawDegrees, 0);
        previewRoot.localScale = Vector3.one;

        // Bounds are measured in previewSpace, which is the parent of previewRoot in both callers,
        // so a centre measured there can be subtracted directly from localPosition.
        Bounds initialBounds = MeasureRenderedBounds(renderers, previewSpace);
        if (!IsFinite(initialBounds.center) || !IsFinite(initialBounds.size) || initialBounds.size.sqrMagnitude <= 0.000001f ||
            initialBounds.size.y <= 0.0001f || initialBounds.size.y > 10000f)
            throw new InvalidOperationException("The copied avatar did not report usable rendered bounds.");
        AvatarPreviewPlacement placement = AvatarPreviewMath.FitBounds(
            new System.Numerics.Vector3(initialBounds.center.x, initialBounds.center.y, initialBounds.center.z),
            new System.Numerics.Vector3(initialBounds.size.x, initialBounds.size.y, initialBounds.size.z));
        if (!placement.Valid) throw new InvalidOperationException("The copied avatar could not be normalized.");
        // FitBounds supplies one uniform factor, so proportions are kept.
        previewRoot.localScale = Vector3.one * placement.UniformScale;

        // Each pass rescales so the measured height matches DisplayHeightMeters and then
        // recentres. For example, a measured height twice the target gives a verticalScale of 0.5.
        // Because measurements are axis-aligned boxes of world bounds, one pass may not settle
        // exactly, so three are run.
        for (int iteration = 0; iteration < 3; iteration++)
        {
            Bounds corrected = MeasureRenderedBounds(renderers, previewSpace);
            if (!IsFinite(corrected.center) || !IsFinite(corrected.size) || corrected.size.y <= 0.0001f)
                throw new InvalidOperationException("The normalized avatar bounds became invalid.");
            float verticalScale = AvatarPreviewMath.DisplayHeightMeters / corrected.size.y;
            if (!float.IsFinite(verticalScale) || verticalScale <= 0 || verticalScale > 1000)
                throw new InvalidOperationException("The avatar required an unsafe preview correction.");
            previewRoot.localScale *= verticalScale;
            corrected = MeasureRenderedBounds(renderers, previewSpace);
            previewRoot.localPosition -= corrected.center;
        }
        // The pre-scaling measurement is returned, not the final one.
        return initialBounds;
    }

    /// <summary>
    /// Each renderer's world box is turned into eight corners, each corner is moved into space, and
    /// all of them are merged. With a rotated space the result can be looser than the mesh.
    /// Near-zero or non-finite boxes are skipped, and an error is thrown if none remain.
    /// </summary>
    private static Bounds MeasureRenderedBounds(IEnumerable<Renderer> renderers, Transform space)
    {
        bool valid = false;
        Bounds result = default;
        foreach (Renderer renderer in renderers.Where(renderer => renderer != null && renderer.enabled))
        {
            Bounds bounds = renderer.bounds;
            if (!IsFinite(bounds.center) || !IsFinite(bounds.size) || bounds.size.sqrMagnitude < 0.000001f) continue;

            Vector3 center = bounds.center;
            Vector3 extents = bounds.extents;
            for (int xSign = -1; xSign <= 1; xSign += 2)
            for (int ySign = -1; ySign <= 1; ySign += 2)
            for (int zSign = -1; zSign <= 1; zSign += 2)
            {
                Vector3 corner = center + Vector3.Scale(extents, new Vector3(xSign, ySign, zSign));
                Vector3 localCorner = space.InverseTransformPoint(corner);
                if (!valid)
                {
                    // The first corner seeds the box with zero size, so the default bounds at the
                    // origin are never merged in.
                    result = new Bounds(localCorner, Vector3.zero);
                    valid = true;
                }
                else result.Encapsulate(localCorner);
            }
        }
        if (!valid) throw new InvalidOperationException("The copied avatar has no visible rendered bounds.");
        return result;
    }

    private static Dictionary<int, Renderer> CopyRenderers(IEnumerable<Renderer> sourceRenderers, IReadOnlyDictionary<Transform, Transform> transforms)
    {
        var copiedRenderers = new Dictionary<int, Renderer>();
        foreach (Renderer sourceRenderer in sourceRenderers)
        {
            // Renderers whose transform was not cloned are skipped, leaving no entry for them in
            // the returned map.
            if (!transforms.TryGetValue(sourceRenderer.transform, out Transform target)) continue;
            if (sourceRenderer is MeshRenderer meshRenderer)
            {
                MeshFilter sourceFilter = meshRenderer.GetComponent<MeshFilter>();
                if (sourceFilter?.sharedMesh == null) continue;

                MeshFilter filter = target.gameObject.AddComponent<MeshFilter>();
                filter.sharedMesh = sourceFilter.sharedMesh;
                MeshRenderer copiedRenderer = target.gameObject.AddComponent<MeshRenderer>();
                // Material arrays are shared with the source, not duplicated.
                copiedRenderer.sharedMaterials = meshRenderer.sharedMaterials;
                copiedRenderer.enabled = true;
                copiedRenderers[sourceRenderer.GetInstanceID()] = copiedRenderer;
                continue;
            }
            if (sourceRenderer is not SkinnedMeshRenderer skinned || skinned.sharedMesh == null) continue;

            SkinnedMeshRenderer copy = target.gameObject.AddComponent<SkinnedMeshRenderer>();
            copy.sharedMesh = skinned.sharedMesh;
            copy.sharedMaterials = skinned.sharedMaterials;
            // updateWhenOffscreen makes the copy recompute its bounds from its bones instead of
            // relying only on the copied localBounds.
            copy.localBounds = skinned.localBounds;
            copy.updateWhenOffscreen = true;
            copy.enabled = true;

            // Each bone is mapped to its clone. A null or unmapped bone falls back to the
            // renderer's own clone, and the array keeps the source length.
            Il2CppReferenceArray<Transform> sourceBones = skinned.bones;
            var bones = new Il2CppReferenceArray<Transform>(sourceBones.Length);
            for (int index = 0; index < sourceBones.Length; index++)
                bones[index] = sourceBones[index] != null && transforms.TryGetValue(sourceBones[index], out Transform boneTransform)
                    ? boneTransform : target;
            copy.bones = bones;
            // The root bone is set only when it was cloned; otherwise the copy keeps its default.
            if (skinned.rootBone != null && transforms.TryGetValue(skinned.rootBone, out Transform rootBoneTransform))
                copy.rootBone = rootBoneTransform;
            // Blend shape weights are copied by index so the preview keeps the source's current
            // shape.
            for (int index = 0; index < skinned.sharedMesh.blendShapeCount; index++)
                copy.SetBlendShapeWeight(index, skinned.GetBlendShapeWeight(index));
            copiedRenderers[sourceRenderer.GetInstanceID()] = copy;
        }
        return copiedRenderers;
    }
}
