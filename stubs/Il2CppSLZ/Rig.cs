// Stand-in for the game's player rig (Il2CppSLZ.Marrow, .Utilities,
// Il2CppSLZ.Bonelab, Il2CppSLZ.VRMK): the rig with its head, controllers and hands that the host
// poses, the worn avatar whose bones follow that pose, grabbing, controller trigger, grip and
// haptics, swapping the avatar by crate barcode, and the pop-up menu that shows the preferences
// panel.
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.VRMK;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class RigManager : MonoBehaviour
    {
        public static RigManager Local { get; private set; }
        public ControllerRig controllerRig;
        public PhysicsRig physicsRig;
        public UIRig uiRig;
        public Health health;
        public Avatar avatar;
        public AvatarCrateReference AvatarCrate { get; private set; }

        // The host makes the local player: a rig standing at the origin wearing a plain body.
        public static RigManager Create()
        {
            var root = new GameObject("[RigManager (Blank)]");
            DontDestroyOnLoad(root);
            var rig = root.AddComponent<RigManager>();
            rig.health = root.AddComponent<Health>();
            rig.controllerRig = new GameObject("ControllerRig").AddComponent<ControllerRig>();
            rig.controllerRig.transform.SetParent(root.transform, false);
            rig.controllerRig.m_head = new GameObject("Head").transform;
            rig.controllerRig.m_head.SetParent(rig.controllerRig.transform, false);
            rig.controllerRig.m_head.gameObject.tag = "MainCamera";
            rig.controllerRig.m_head.gameObject.AddComponent<Camera>();
            rig.physicsRig = new GameObject("PhysicsRig").AddComponent<PhysicsRig>();
            rig.physicsRig.transform.SetParent(root.transform, false);
            rig.controllerRig.leftController = rig.MakeSide(true, out rig.physicsRig.leftHand);
            rig.controllerRig.rightController = rig.MakeSide(false, out rig.physicsRig.rightHand);
            rig.uiRig = UIRig.Create(root.transform);
            rig.Wear(AvatarBodyBuilder.Build("Blank Avatar", 1.75f), null);
            rig.PoseHead(new Vector3(0f, 1.65f, 0f), Quaternion.identity);
            rig.PoseHand(true, new Vector3(-0.2f, 1.1f, 0.3f), Quaternion.identity);
            rig.PoseHand(false, new Vector3(0.2f, 1.1f, 0.3f), Quaternion.identity);
            Local = rig;
            return rig;
        }

        private BaseController MakeSide(bool left, out Hand hand)
        {
            var controller = new GameObject(left ? "LeftController" : "RightController").AddComponent<BaseController>();
            controller.transform.SetParent(controllerRig.transform, false);
            controller.handedness = left ? Handedness.LEFT : Handedness.RIGHT;
            controller.haptor = new Haptor();
            hand = new GameObject(left ? "LeftHand" : "RightHand").AddComponent<Hand>();
            hand.transform.SetParent(physicsRig.transform, false);
            hand.handedness = controller.handedness;
            hand.Controller = controller;
            hand.palmPositionTransform = new GameObject("PalmPosition").transform;
            hand.palmPositionTransform.SetParent(hand.transform, false);
            hand.palmPositionTransform.localPosition = new Vector3(0f, -0.03f, 0.06f);
            return controller;
        }

        public void PoseHead(Vector3 position, Quaternion rotation)
        {
            controllerRig.m_head.SetPositionAndRotation(position, rotation);
            FollowPose();
        }

        // The controller and the hand holding it take the pose.
        public void PoseHand(bool left, Vector3 position, Quaternion rotation)
        {
            (left ? controllerRig.leftController : controllerRig.rightController).transform.SetPositionAndRotation(position, rotation);
            (left ? physicsRig.leftHand : physicsRig.rightHand).transform.SetPositionAndRotation(position, rotation);
            FollowPose();
        }

        // 0 is an open hand; at 1 the thumb tip meets the index tip.
        public void SetPinch(bool left, float amount)
        {
            (left ? physicsRig.leftHand : physicsRig.rightHand).pinch = Mathf.Clamp01(amount);
            FollowPose();
        }

        // Moves the play space so the head stands above the point, turned to face forward.
        public void Teleport(Vector3 feetPosition, Vector3 forward, bool zeroVelocity)
        {
            // zeroVelocity is not read in this stub, whose rig has no moving physics bodies; in
            // the game it stops the rig's velocity when it arrives.
            Transform head = controllerRig.m_head;
            transform.position += new Vector3(feetPosition.x - head.position.x, feetPosition.y - transform.position.y, feetPosition.z - head.position.z);
            Vector3 from = Vector3.ProjectOnPlane(head.forward, Vector3.up), to = Vector3.ProjectOnPlane(forward, Vector3.up);
            if (from.sqrMagnitude > 0.0001f && to.sqrMagnitude > 0.0001f)
            {
                Quaternion turn = Quaternion.LookRotation(to) * Quaternion.Inverse(Quaternion.LookRotation(from));
                Vector3 pivot = head.position;
                transform.SetPositionAndRotation(pivot + turn * (transform.position - pivot), turn * transform.rotation);
            }
            FollowPose();
        }

        // Loads the avatar crate and wears it; the callback reports whether the swap happened.
        public void SwapAvatarCrate(Barcode barcode, bool commit = false, Action<bool> callback = null)
        {
            var reference = new AvatarCrateReference(barcode);
            var crate = reference.Crate;
            if (crate == null)
            {
                EngineHost.StartCoroutine(Report(callback, false));
                return;
            }
            crate.LoadAsset((Il2CppSystem.Action<GameObject>)(Action<GameObject>)(prefab =>
            {
                bool worn = this != null && prefab != null;
                if (worn) Wear(crate.MainAsset.MakeCopy(), reference);
                callback?.Invoke(worn);
            }));
        }

        private static System.Collections.IEnumerator Report(Action<bool> callback, bool result)
        {
            yield return null;
            callback?.Invoke(result);
        }

        private void Wear(GameObject body, AvatarCrateReference crate)
        {
            if (avatar != null) Destroy(avatar.gameObject);
            body.transform.SetParent(transform, false);
            body.SetActive(true);
            avatar = body.GetComponent<Avatar>();
            AvatarCrate = crate;
            FollowPose();
        }

        // Places the worn body under the head and moves its head, forearm, hand and finger bones
        // onto the posed head and hands.
        private void FollowPose()
        {
            if (avatar == null || controllerRig?.m_head == null) return;
            Transform head = controllerRig.m_head;
            Vector3 flatForward = Vector3.ProjectOnPlane(head.forward, Vector3.up);
            avatar.transform.SetPositionAndRotation(new Vector3(head.position.x, transform.position.y, head.position.z),
                flatForward.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(flatForward, Vector3.up) : Quaternion.identity);
            avatar.artHead.SetPositionAndRotation(head.position, head.rotation);
            FollowHand(physicsRig.leftHand, avatar.artLowerArmLf, avatar.artHandLf, avatar.LeftFingers);
            FollowHand(physicsRig.rightHand, avatar.artLowerArmRt, avatar.artHandRt, avatar.RightFingers);
        }

        private void FollowHand(Hand hand, Transform forearm, Transform handBone, AvatarFingers fingers)
        {
            if (hand == null) return;
            float forearmLength = 0.25f * avatar.height / 1.75f;
            forearm.SetPositionAndRotation(hand.transform.position - hand.transform.forward * forearmLength, hand.transform.rotation);
            handBone.SetPositionAndRotation(hand.transform.position, hand.transform.rotation);
            fingers.Pose(hand.pinch);
        }
    }

    public class ControllerRig : MonoBehaviour
    {
        public Transform m_head;
        public BaseController leftController;
        public BaseController rightController;
    }

    public class PhysicsRig : MonoBehaviour
    {
        public Hand leftHand;
        public Hand rightHand;
    }

    public class Health : MonoBehaviour
    {
        public bool alive = true;
        public bool deathIsImminent;
    }

    public enum Handedness { UNDEFINED, LEFT, RIGHT }

    // Trigger and Grip are the host's reading of the physical controller, 0 to 1.
    public class BaseController : MonoBehaviour
    {
        public Handedness handedness;
        public Haptor haptor;
        public float Trigger { get; set; }
        public float Grip { get; set; }
        public float GetGripForce() => Grip;
    }

    public class Haptor
    {
        public int Taps { get; private set; }
        /// <summary>
        /// This stub only counts the taps; the game's Haptor plays a vibration on the controller.
        /// </summary>
        public void Haptic_Tap() => Taps++;
    }

    public class Grip : MonoBehaviour { }

    public class Hand : MonoBehaviour
    {
        public Handedness handedness;
        public BaseController Controller;
        public Transform palmPositionTransform;
        internal float pinch;
        public GameObject AttachedObject { get; private set; }

        public float GetIndexTriggerAxis() => Controller != null ? Controller.Trigger : 0f;
        public bool HasAttachedObject() => AttachedObject != null;

        // The held object's root follows the hand until it is let go.
        public void AttachObject(GameObject target)
        {
            if (target == null) return;
            DetachObject();
            var held = target.GetComponentInParent<Pool.Poolee>()?.gameObject ?? target;
            held.transform.SetParent(transform, true);
            AttachedObject = target;
        }

        public void DetachObject()
        {
            if (AttachedObject == null) return;
            var held = AttachedObject.GetComponentInParent<Pool.Poolee>()?.gameObject ?? AttachedObject;
            held.transform.SetParent(null, true);
            AttachedObject = null;
        }
    }
}

namespace Il2CppSLZ.Marrow.Utilities
{
    public struct SimpleTransform
    {
        public Vector3 position;
        public Quaternion rotation;

        public SimpleTransform(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public static SimpleTransform InverseTransform(Transform parent, SimpleTransform child) =>
            new(parent.InverseTransformPoint(child.position), Quaternion.Inverse(parent.rotation) * child.rotation);
    }
}

namespace Il2CppSLZ.Bonelab
{
    public class UIRig : MonoBehaviour
    {
        public static UIRig Instance { get; private set; }
        public static event Action<UIRig> Created;
        public PopUpMenuView popUpMenu;
        public UIControllerInput leftUIController;
        public UIControllerInput rightUIController;

        internal static UIRig Create(Transform parent)
        {
            var rig = new GameObject("[UIRig]").AddComponent<UIRig>();
            rig.transform.SetParent(parent, false);
            rig.leftUIController = new GameObject("LeftUIController").AddComponent<UIControllerInput>();
            rig.rightUIController = new GameObject("RightUIController").AddComponent<UIControllerInput>();
            rig.leftUIController.transform.SetParent(rig.transform, false);
            rig.rightUIController.transform.SetParent(rig.transform, false);
            rig.popUpMenu = PopUpMenuView.Create(rig.transform);
            Instance = rig;
            Created?.Invoke(rig);
            return rig;
        }
    }

    public class UIControllerInput : MonoBehaviour
    {
        public bool m_IsMenuActive;
    }

    // The preferences panel's pages; BoneMenu is one of them.
    public class PanelView : MonoBehaviour
    {
        public int CurrentPage { get; private set; }
        public void PAGESELECT(int index) => CurrentPage = index;
    }

    // The menu that pops up in front of the player. The host reads m_IsActivated and the
    // preferences page to know whether the panel shows, and calls Deactivate to close it.
    public class PopUpMenuView : MonoBehaviour
    {
        public bool m_IsActivated;
        public Transform m_RootTransform;
        public SimpleTransform m_UITransform;
        public Vector3 m_StartUIDirection;
        public Plane m_StartUIPlane;
        public float uiDistanceFromPlayer = 0.6f;
        public UIControllerInput _lastCursor;
        public Transform cursorStart, cursorMid, cursorEnd;
        public PanelView preferencesPanelView;
        public GameObject background;
        private Transform _head;

        internal static PopUpMenuView Create(Transform parent)
        {
            var view = new GameObject("PopUpMenu").AddComponent<PopUpMenuView>();
            view.transform.SetParent(parent, false);
            view.preferencesPanelView = new GameObject("PreferencesPanel").AddComponent<PanelView>();
            view.background = new GameObject("Background");
            view.cursorStart = new GameObject("CursorStart").transform;
            view.cursorMid = new GameObject("CursorMid").transform;
            view.cursorEnd = new GameObject("CursorEnd").transform;
            foreach (var part in new[] { view.preferencesPanelView.transform, view.background.transform, view.cursorStart, view.cursorMid, view.cursorEnd })
            {
                part.SetParent(view.transform, false);
                part.gameObject.SetActive(false);
            }
            return view;
        }

        public void Activate(Transform head, Transform root, UIControllerInput controller, Marrow.BaseController hand)
        {
            _head = head;
            m_RootTransform = root;
            _lastCursor = controller;
            m_IsActivated = true;
            background.SetActive(true);
        }

        public void UpdateStartPosition()
        {
            if (_head == null) return;
            m_StartUIDirection = Vector3.ProjectOnPlane(_head.forward, Vector3.up).normalized;
            Vector3 position = _head.position + m_StartUIDirection * uiDistanceFromPlayer;
            m_StartUIPlane = new Plane(-m_StartUIDirection, position);
            transform.SetPositionAndRotation(position, Quaternion.LookRotation(m_StartUIDirection, Vector3.up));
        }

        public void BypassToPreferences()
        {
            if (!m_IsActivated) return;
            preferencesPanelView.gameObject.SetActive(true);
            preferencesPanelView.PAGESELECT(0);
        }

        public void ShowCursor()
        {
            cursorStart.gameObject.SetActive(true);
            cursorMid.gameObject.SetActive(true);
            cursorEnd.gameObject.SetActive(true);
        }

        public void Deactivate()
        {
            m_IsActivated = false;
            foreach (var part in new[] { preferencesPanelView.gameObject, background, cursorStart.gameObject, cursorMid.gameObject, cursorEnd.gameObject })
                part.SetActive(false);
        }
    }
}

// Namespaces the mod names in usings without taking a type from them.
namespace Il2CppSLZ.Marrow.Audio { internal static class Namespace { } }
namespace Il2CppSLZ.Marrow.Authentication { internal static class Namespace { } }
namespace Il2CppSLZ.Marrow.Interaction { internal static class Namespace { } }
namespace Il2CppSLZ.Marrow.Input { internal static class Namespace { } }
namespace Il2CppSLZ.Marrow.PuppetMasta { internal static class Namespace { } }
