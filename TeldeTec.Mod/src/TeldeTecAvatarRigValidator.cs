/*
 * Checks a loaded avatar prefab and returns one of three outcomes: reject when the prefab or its
 * avatar definition is missing, ready when every check passes, or allow with the warnings joined
 * into one message. The metadata checks cover height, a boolean precompute flag read by reflection
 * under several spellings, and the count of renderers that have meshes. The skeleton checks read
 * the named landmark members by reflection and require each one found to be a Transform under the
 * prefab root. If any landmark is absent, a humanoid Animator's bones are checked instead. An
 * exception anywhere in the checks becomes an allow result naming the exception type, not a
 * rejection.
 */
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using TeldeTec.Interaction;
using UnityEngine;

namespace TeldeTec.Mod;

internal static class TeldeTecAvatarRigValidator
{
    // Essential humanoid landmarks read by member name from the avatar definition. When some
    // are absent, a Humanoid Animator is checked for the equivalent bones instead.
    private static readonly string[] EssentialArtTransforms =
    {
        "artHips", "artSpine", "artChest", "artNeck", "artHead",
        "artUpperArmLf", "artLowerArmLf", "artHandLf",
        "artUpperArmRt", "artLowerArmRt", "artHandRt",
        "artUpperLegLf", "artLowerLegLf", "artFootLf",
        "artUpperLegRt", "artLowerLegRt", "artFootRt"
    };

    public static AvatarRigValidationResult Validate(GameObject? prefab)
    {
        // The whole check is guarded so that reflection or native-object failures produce an
        // allowed result instead of propagating to the caller.
        try
        {
            if (prefab == null)
                return AvatarRigValidationResult.Reject("The avatar asset did not load.");

            // A usable preview without its height/mesh metadata is still treated as degraded
            // rather than hard-rejected.
            var avatar = prefab.GetComponent<Il2CppSLZ.VRMK.Avatar>();
            // The search includes inactive children and takes the first non-null component when
            // the root has none.
            if (avatar == null)
                avatar = prefab.GetComponentsInChildren<Il2CppSLZ.VRMK.Avatar>(true)
                    .FirstOrDefault(candidate => candidate != null);

            if (avatar == null)
                return AvatarRigValidationResult.Reject("A BONELAB Avatar definition is missing.");

            var warnings = new List<string>(4);
            // Finiteness is tested first so NaN or infinity never reaches the usable-height rule.
            if (!float.IsFinite(avatar.height) || !AvatarPreviewMath.IsUsableHeight(avatar.height))
                warnings.Add("Height metadata is unavailable");

            // Each spelling is tried in order, and the first member holding a bool decides. When
            // none exists the result is null and adds no warning, so only an explicit false warns.
            bool? precomputed = ReadBoolean(avatar, "PreComputed", "preComputed", "precomputed", "_preComputed");
            if (precomputed == false)
                warnings.Add("Runtime precompute flag is false");

            // Null lists count as zero, and renderers without a shared mesh are skipped. For
            // example, two meshed body renderers, a null head list and one hair renderer with no
            // mesh give 2.
            int renderers = CountValid(avatar.bodyMeshes) + CountValid(avatar.headMeshes) + CountValid(avatar.hairMeshes);
            if (renderers == 0)
                warnings.Add("Declared preview renderers are unavailable");

            // Read ArtTransforms by member name rather than through a version-specific type.
            // When some are absent, a Humanoid Animator is checked for the equivalent group.
            int foundArtTransforms = 0;
            bool artTransformsInside = true;
            // Absent or null members are skipped and not counted. A found value that is not a
            // Transform, is destroyed, or lies outside the prefab still counts as found but marks
            // the group unverified.
            foreach (string name in EssentialArtTransforms)
            {
                object? transform = ReadMember(avatar, name);
                if (transform == null) continue;
                foundArtTransforms++;
                if (transform is not Transform attachment || attachment == null || !IsInside(attachment, prefab.transform))
                    artTransformsInside = false;
            }
            if (!artTransformsInside)
                warnings.Add("Some reflected ArtTransforms could not be verified");

            // The fallback depends only on how many members were present. For example, 15 of 17
            // found triggers the Animator check, even if all 15 were valid Transforms.
            if (foundArtTransforms < EssentialArtTransforms.Length)
            {
                // The first humanoid Animator anywhere in the hierarchy, including inactive
                // objects, is used.
                var animator = prefab.GetComponentsInChildren<Animator>(true)
                    .FirstOrDefault(candidate => candidate != null && candidate.isHuman);
                if (animator == null || !HasEssentialHumanoidBones(animator, prefab.transform))
                    warnings.Add("The complete humanoid rig could not be verified through IL2CPP");
            }

            return warnings.Count == 0
                ? AvatarRigValidationResult.Ready()
                : AvatarRigValidationResult.Allow(string.Join("; ", warnings));
        }
        catch (System.Exception exception)
        {
            return AvatarRigValidationResult.Allow(
                "Rig preflight was unavailable: " + exception.GetType().Name);
        }
    }

    /// <summary>
    /// Returns zero when the list itself is null.
    /// </summary>
    private static int CountValid(IEnumerable<SkinnedMeshRenderer>? renderers)
        => renderers?.Count(renderer => renderer != null && renderer.sharedMesh != null) ?? 0;

    /// <summary>
    /// Stops at the first required bone that is unmapped or outside the root, so every listed bone
    /// must pass for true.
    /// </summary>
    private static bool HasEssentialHumanoidBones(Animator animator, Transform root)
    {
        // Hips/spine/chest/neck/head/arms/legs/feet are required. Shoulders, thumbs
        // and fingers remain ordinary optional bones.
        HumanBodyBones[] required =
        {
            HumanBodyBones.Hips, HumanBodyBones.Spine, HumanBodyBones.Chest,
            HumanBodyBones.Neck, HumanBodyBones.Head,
            HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand,
            HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand,
            HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot,
            HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot
        };

        foreach (HumanBodyBones bone in required)
        {
            Transform transform = animator.GetBoneTransform(bone);
            if (transform == null || !IsInside(transform, root))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Walks up the parent chain until it reaches the scene root. A candidate equal to the root
    /// counts as inside.
    /// </summary>
    private static bool IsInside(Transform candidate, Transform root)
    {
        for (Transform current = candidate; current != null; current = current.parent)
        {
            if (current == root)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns null when no listed name yields a bool, including when members exist with other
    /// types.
    /// </summary>
    private static bool? ReadBoolean(object value, params string[] names)
    {
        foreach (string name in names)
        {
            object? member = ReadMember(value, name);
            if (member is bool typed)
                return typed;
        }
        return null;
    }

    /// <summary>
    /// Looks for an instance field first, public or not, then a property of the same name. A field
    /// holding null falls through to the property lookup, and null is returned when neither exists.
    /// </summary>
    private static object? ReadMember(object value, string name)
    {
        System.Type type = value.GetType();
        object? field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(value);
        if (field != null)
            return field;
        PropertyInfo? property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        return property?.GetValue(value);
    }
}
