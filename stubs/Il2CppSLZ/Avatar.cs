// Stand-in for the game's avatar definition (Il2CppSLZ.VRMK.Avatar) and the objects a crate's
// asset load makes from its manifest data: an avatar body (a humanoid bone tree with its Animator
// map, the art bone references and a skinned box mesh sized to the avatar's height; a crate with
// "definition": false gets a body that lacks its avatar definition), a
// spawnable item with a grip, and the crate's preview mesh.
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Il2CppSLZ.VRMK
{
    public class Avatar : MonoBehaviour
    {
        public float height;
        public bool PreComputed;
        public SkinnedMeshRenderer[] bodyMeshes = Array.Empty<SkinnedMeshRenderer>();
        public SkinnedMeshRenderer[] headMeshes = Array.Empty<SkinnedMeshRenderer>();
        public SkinnedMeshRenderer[] hairMeshes = Array.Empty<SkinnedMeshRenderer>();
        public Transform artHips, artSpine, artChest, artNeck, artHead;
        public Transform artUpperArmLf, artLowerArmLf, artHandLf, artUpperArmRt, artLowerArmRt, artHandRt;
        public Transform artUpperLegLf, artLowerLegLf, artFootLf, artUpperLegRt, artLowerLegRt, artFootRt;
        internal Marrow.AvatarFingers LeftFingers, RightFingers;

        // The head bone sits at 0.9 of the height and the feet at 0.05, in the body's own frame.
        public void RefreshBodyMeasurements()
        {
            // Only the height is measured here; the game's Avatar also works out limb lengths and
            // other body proportions from the art bones.
            if (artHead == null || artFootLf == null || artFootRt == null) return;
            float feet = (transform.InverseTransformPoint(artFootLf.position).y + transform.InverseTransformPoint(artFootRt.position).y) / 2f;
            height = (transform.InverseTransformPoint(artHead.position).y - feet) / 0.85f;
            PreComputed = true;
        }
    }
}

namespace Il2CppSLZ.Marrow
{
    // The index and thumb bones of one hand; pinching moves the thumb onto the index finger.
    internal sealed class AvatarFingers
    {
        internal Transform IndexIntermediate, IndexDistal, ThumbIntermediate, ThumbDistal;
        internal Vector3 ThumbIntermediateOpen, ThumbDistalOpen;

        internal void Pose(float pinch)
        {
            ThumbIntermediate.localPosition = Vector3.Lerp(ThumbIntermediateOpen, IndexIntermediate.localPosition, pinch);
            ThumbDistal.localPosition = Vector3.Lerp(ThumbDistalOpen, IndexDistal.localPosition, pinch);
        }
    }

    internal static class AvatarBodyBuilder
    {
        // Without a definition the body is built the same, but its avatar definition stays on a
        // loose hidden object instead of the body.
        internal static GameObject Build(string name, float height, bool definition = true)
        {
            float s = height / 1.75f;
            var root = new GameObject(name);
            root.SetActive(false);
            var holder = definition ? root : new GameObject(name + " Loose Definition");
            holder.SetActive(false);
            var avatar = holder.AddComponent<VRMK.Avatar>();
            var animator = root.AddComponent<Animator>();
            Transform Bone(string boneName, Transform parent, float x, float y, float z, HumanBodyBones humanBone)
            {
                var bone = new GameObject(boneName).transform;
                bone.SetParent(parent, false);
                bone.position = root.transform.TransformPoint(new Vector3(x * s, y * s, z * s));
                animator.SetBoneTransform(humanBone, bone);
                return bone;
            }

            avatar.artHips = Bone("Hips", root.transform, 0f, 0.95f, 0f, HumanBodyBones.Hips);
            avatar.artSpine = Bone("Spine", avatar.artHips, 0f, 1.08f, 0f, HumanBodyBones.Spine);
            avatar.artChest = Bone("Chest", avatar.artSpine, 0f, 1.28f, 0f, HumanBodyBones.Chest);
            avatar.artNeck = Bone("Neck", avatar.artChest, 0f, 1.45f, 0f, HumanBodyBones.Neck);
            avatar.artHead = Bone("Head", avatar.artNeck, 0f, 1.575f, 0f, HumanBodyBones.Head);
            foreach (bool left in new[] { true, false })
            {
                float side = left ? -1f : 1f;
                var upperArm = Bone(left ? "UpperArm.L" : "UpperArm.R", avatar.artChest, 0.18f * side, 1.40f, 0f, left ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm);
                var lowerArm = Bone(left ? "LowerArm.L" : "LowerArm.R", upperArm, 0.45f * side, 1.40f, 0f, left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm);
                var hand = Bone(left ? "Hand.L" : "Hand.R", lowerArm, 0.70f * side, 1.40f, 0f, left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
                // Fingers point along the hand's forward axis, the thumb to its inner side.
                Transform Finger(string fingerName, float x, float z, HumanBodyBones humanBone)
                {
                    var bone = new GameObject(fingerName + (left ? ".L" : ".R")).transform;
                    bone.SetParent(hand, false);
                    bone.localPosition = new Vector3(x * s, 0f, z * s);
                    animator.SetBoneTransform(humanBone, bone);
                    return bone;
                }
                Finger("IndexProximal", 0f, 0.09f, left ? HumanBodyBones.LeftIndexProximal : HumanBodyBones.RightIndexProximal);
                Finger("ThumbProximal", -0.03f * side, 0.03f, left ? HumanBodyBones.LeftThumbProximal : HumanBodyBones.RightThumbProximal);
                var fingers = new AvatarFingers
                {
                    IndexIntermediate = Finger("IndexIntermediate", 0f, 0.125f, left ? HumanBodyBones.LeftIndexIntermediate : HumanBodyBones.RightIndexIntermediate),
                    IndexDistal = Finger("IndexDistal", 0f, 0.15f, left ? HumanBodyBones.LeftIndexDistal : HumanBodyBones.RightIndexDistal),
                    ThumbIntermediate = Finger("ThumbIntermediate", -0.045f * side, 0.06f, left ? HumanBodyBones.LeftThumbIntermediate : HumanBodyBones.RightThumbIntermediate),
                    ThumbDistal = Finger("ThumbDistal", -0.055f * side, 0.085f, left ? HumanBodyBones.LeftThumbDistal : HumanBodyBones.RightThumbDistal)
                };
                fingers.ThumbIntermediateOpen = fingers.ThumbIntermediate.localPosition;
                fingers.ThumbDistalOpen = fingers.ThumbDistal.localPosition;
                var upperLeg = Bone(left ? "UpperLeg.L" : "UpperLeg.R", avatar.artHips, 0.09f * side, 0.92f, 0f, left ? HumanBodyBones.LeftUpperLeg : HumanBodyBones.RightUpperLeg);
                var lowerLeg = Bone(left ? "LowerLeg.L" : "LowerLeg.R", upperLeg, 0.09f * side, 0.50f, 0f, left ? HumanBodyBones.LeftLowerLeg : HumanBodyBones.RightLowerLeg);
                var foot = Bone(left ? "Foot.L" : "Foot.R", lowerLeg, 0.09f * side, 0.0875f, 0f, left ? HumanBodyBones.LeftFoot : HumanBodyBones.RightFoot);
                if (left) { avatar.artUpperArmLf = upperArm; avatar.artLowerArmLf = lowerArm; avatar.artHandLf = hand; avatar.artUpperLegLf = upperLeg; avatar.artLowerLegLf = lowerLeg; avatar.artFootLf = foot; avatar.LeftFingers = fingers; }
                else { avatar.artUpperArmRt = upperArm; avatar.artLowerArmRt = lowerArm; avatar.artHandRt = hand; avatar.artUpperLegRt = upperLeg; avatar.artLowerLegRt = lowerLeg; avatar.artFootRt = foot; avatar.RightFingers = fingers; }
            }

            var body = new GameObject("Body");
            body.transform.SetParent(root.transform, false);
            var skin = body.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = Box(name + " Body", new Vector3(0.45f * s, height, 0.25f * s), new Vector3(0f, height / 2f, 0f));
            skin.sharedMaterials = new[] { new Material(Shader.Find("Standard")) { name = name + " Skin" } };
            skin.rootBone = avatar.artHips;
            skin.bones = new[] { avatar.artHips, avatar.artSpine, avatar.artChest, avatar.artNeck, avatar.artHead };
            avatar.bodyMeshes = new[] { skin };
            avatar.RefreshBodyMeasurements();
            return root;
        }

        internal static GameObject BuildItem(string name)
        {
            var root = new GameObject(name);
            root.SetActive(false);
            root.AddComponent<MeshFilter>().sharedMesh = Box(name, new Vector3(0.2f, 0.2f, 0.2f), Vector3.zero);
            root.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
            root.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.2f, 0.2f);
            var grip = new GameObject("Grip");
            grip.transform.SetParent(root.transform, false);
            grip.AddComponent<Grip>();
            return root;
        }

        internal static Mesh Box(string name, Vector3 size, Vector3 center)
        {
            var vertices = new Vector3[8];
            for (int i = 0; i < 8; i++)
                vertices[i] = center + new Vector3((i & 1) == 0 ? -size.x / 2f : size.x / 2f, (i & 2) == 0 ? -size.y / 2f : size.y / 2f, (i & 4) == 0 ? -size.z / 2f : size.z / 2f);
            var mesh = new Mesh
            {
                name = name,
                vertices = vertices,
                triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }
            };
            mesh.RecalculateBounds();
            return mesh;
        }
    }

    // Gives each crate its loadable assets, made from the crate's manifest data.
    internal static class CrateAssets
    {
        internal static void Attach(Crate crate)
        {
            string name = crate.Title.Length > 0 ? crate.Title : crate.Barcode.ID;
            float height = crate.Data["height"] is System.Text.Json.Nodes.JsonValue value && value.TryGetValue(out double meters) && meters > 0.3 && meters < 5 ? (float)meters : 1.75f;
            bool definition = !(crate.Data["definition"] is System.Text.Json.Nodes.JsonValue flag && flag.TryGetValue(out bool has) && !has);
            switch (crate)
            {
                case AvatarCrate avatar:
                    avatar.MainAsset = new MarrowAssetT<GameObject>(() => AvatarBodyBuilder.Build(name, height, definition));
                    avatar.PreviewMesh = new MarrowAssetT<Mesh>(() => AvatarBodyBuilder.Box(name + " Preview", new Vector3(0.45f * height / 1.75f, height, 0.25f * height / 1.75f), new Vector3(0f, height / 2f, 0f)));
                    break;
                case SpawnableCrate spawnable:
                    spawnable.MainAsset = new MarrowAssetT<GameObject>(() => AvatarBodyBuilder.BuildItem(name));
                    spawnable.PreviewMesh = new MarrowAssetT<Mesh>(() => AvatarBodyBuilder.Box(name + " Preview", new Vector3(0.2f, 0.2f, 0.2f), Vector3.zero));
                    break;
            }
        }
    }
}
