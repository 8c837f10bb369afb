/*
 * Runs the avatar browser's spawnable tools, routes the wrist keyboard, and reads other mods'
 * menus and settings by reflection. Spawned objects are kept in a shared list that pointer lookups
 * and deletion prune. A pending auto-grab is retried on a timer until a grip attaches or a
 * deadline passes. Placement and delete modes share one pointer ray and reticle, which hide only
 * when neither mode is active. Each keyboard opener records a purpose and the target being edited;
 * the matching Apply method consumes and clears that target. The reflection helpers read members
 * by name to snapshot BoneMenu pages, build controls for two manager mods, and list loaded
 * MelonLoader mods, with caches timed on unscaled time.
 */
using TeldeTec.Interaction;
using TeldeTec.Persistence;
using BoneLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using Il2CppTMPro;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;
using UnityEngine.UI;
using QuavaDor.SDK;
using Cursor = UnityEngine.Cursor;
using HideFlags = UnityEngine.HideFlags;
using Texture = UnityEngine.Texture;
using Vector3 = UnityEngine.Vector3;

namespace TeldeTec.Mod;

internal sealed partial class TeldeTecAvatarBrowser : IDisposable {
        /// <summary>
        /// Maps a hit collider to the tracked spawned root that is the collider's own transform or
        /// one of its ancestors, returning the first match in list order. Destroyed Unity objects
        /// compare equal to null, so they are pruned first; otherwise reading value.transform on a
        /// destroyed entry would throw.
        /// </summary>
        private UnityEngine.GameObject FindSpawnedRoot(Collider collider) {
            if (collider == null) {
                return null;
            }
            _spawnedObjects.RemoveAll(value => value == null);
            foreach (var value in _spawnedObjects) {
                if (collider.transform == value.transform || collider.transform.IsChildOf(value.transform)) {
                    return value;
                }
            }
            return null;
        }

        /// <summary>
        /// Looks for a Poolee first on the target's parents, then on its children including
        /// inactive ones. A pooled object is despawned back to its pool, and anything else is
        /// destroyed outright. In both cases the target is removed from the tracked list. If this
        /// throws, the list is left unchanged, the status shows a failure, and the error is logged
        /// under a throttle key.
        /// </summary>
        private void DeletePointedSpawn(UnityEngine.GameObject target) {
            try {
                var poolee = target.GetComponentInParent<Poolee>() ?? target.GetComponentInChildren<Poolee>(true);
                if (poolee != null) {
                    poolee.Despawn();
                } else {
                    UnityEngine.Object.Destroy(target);
                }
                _spawnedObjects.Remove(target);
                if (_spawnableStatus != null) {
                    _spawnableStatus.text = "Deleted";
                    _spawnableStatus.color = Green;
                }
            } catch (Exception ex) {
                if (_spawnableStatus != null) {
                    _spawnableStatus.text = "Delete failed • object is protected";
                    _spawnableStatus.color = Red;
                }
                ThrottledOsError("spawnables-delete", ex);
            }
        }

        /// <summary>
        /// Does nothing unless both an object and a hand are pending. Past the unscaled-time
        /// deadline it gives up and reports that no grip was usable. Attempts are rate-limited, and
        /// a hand that is already holding something cancels the grab without a status message. A
        /// missing or inactive Grip simply waits for the next attempt.
        /// </summary>
        private void TickPendingAutoGrab() {
            if (_pendingGrabObject == null || _pendingGrabHand == null) {
                return;
            }
            if (Time.unscaledTime > _pendingGrabDeadline) {
                _pendingGrabObject = null;
                _pendingGrabHand = null;
                if (_spawnableStatus != null) {
                    _spawnableStatus.text = "Spawned at hand • this item has no usable grip";
                    _spawnableStatus.color = Amber;
                }
                return;
            }
            if (Time.unscaledTime < _nextPendingGrabAttempt) {
                return;
            }
            // Attempts are spaced 0.12 s apart; for example, an attempt at 10.00 s blocks further
            // tries until 10.12 s.
            _nextPendingGrabAttempt = Time.unscaledTime + 0.12f;
            try {
                if (_pendingGrabHand.HasAttachedObject()) {
                    _pendingGrabObject = null;
                    _pendingGrabHand = null;
                    return;
                }
                var grip = _pendingGrabObject.GetComponentInChildren<Grip>(true);
                if (grip == null || !grip.gameObject.activeInHierarchy) {
                    return;
                }
                // Success is confirmed through HasAttachedObject rather than assumed. If the
                // attach did not take, the pending fields stay set and the next allowed attempt
                // tries again.
                _pendingGrabHand.AttachObject(grip.gameObject);
                if (_pendingGrabHand.HasAttachedObject()) {
                    if (_spawnableStatus != null) {
                        _spawnableStatus.text = "Spawned and grabbed";
                        _spawnableStatus.color = Green;
                    }
                    _pendingGrabObject = null;
                    _pendingGrabHand = null;
                }
            } catch (Exception ex) {
                // Any exception abandons the grab for good instead of retrying until the deadline.
                _pendingGrabObject = null;
                _pendingGrabHand = null;
                ThrottledOsError("spawnables-auto-grab", ex);
            }
        }

        /// <summary>
        /// Yaw is rotated on every call. The preview is moved only when the distance change exceeds
        /// 0.001, so near-zero input leaves its position alone. Nothing happens outside placement
        /// mode, without a preview, or without a player head.
        /// </summary>
        private void AdjustSpawnPlacement(float yawDelta, float distanceDelta) {
            if (!_spawnPlacementActive || _spawnPlacementPreview == null || Player.Head == null) {
                return;
            }
            _spawnPlacementYaw = SpawnPlacementMath.Rotate(_spawnPlacementYaw, yawDelta);
            if (Math.Abs(distanceDelta) > 0.001f) {
                _spawnPlacementDistance = SpawnPlacementMath.ClampDistance(_spawnPlacementDistance + distanceDelta);
                // Past the far end, the distance wraps back to 0.75. For example, once the clamped
                // value reaches 5.99 or more, the next step places the preview near the player
                // again.
                if (_spawnPlacementDistance >= 5.99f) {
                    _spawnPlacementDistance = 0.75f;
                }
                // The head's forward direction is flattened onto the horizontal plane, so looking
                // up or down does not lift or sink the preview. If the player looks straight up,
                // the flattened vector normalizes to zero and the preview sits at the head.
                _spawnPlacementPreview.transform.position = Player.Head.position
                    + Vector3.ProjectOnPlane(Player.Head.forward, Vector3.up).normalized * _spawnPlacementDistance;
            }
            // Only yaw is applied, so the preview stays upright whatever the head's pitch or roll.
            _spawnPlacementPreview.transform.rotation = Quaternion.Euler(0f, _spawnPlacementYaw, 0f);
        }

        /// <summary>
        /// The preview is destroyed, placement state is reset, and the button label goes back to
        /// POINT. Hiding the pointer comes after _spawnPlacementActive is cleared, so the ray stays
        /// visible only if delete mode is still active.
        /// </summary>
        private void CancelSpawnPlacement() {
            if (_spawnPlacementPreview != null) {
                UnityEngine.Object.Destroy(_spawnPlacementPreview);
            }
            _spawnPlacementPreview = null;
            _spawnPlacementActive = false;
            _spawnPlacementHand = null;
            if (_spawnActionButton is not null) {
                _spawnActionButton.Label.text = "POINT";
            }
            HideSpawnPointerIfIdle();
        }

        /// <summary>
        /// Also clears _spawnPlacementHand, which placement mode uses as well. The pointer is
        /// hidden only if placement is not active.
        /// </summary>
        private void CancelSpawnDelete() {
            _spawnDeleteActive = false;
            _spawnDeleteTarget = null;
            _spawnPlacementHand = null;
            if (_spawnDeleteButton is not null) {
                _spawnDeleteButton.Label.text = "DELETE";
            }
            HideSpawnPointerIfIdle();
        }

        /// <summary>
        /// Lazily builds the shared material, the ray line and the reticle sphere, all parented to
        /// _root. Without a root, nothing is created or shown. Objects that already exist are
        /// reused, and every call re-shows them and recolors them.
        /// </summary>
        private void EnsureSpawnPointerVisuals(Color color) {
            if (_root == null) {
                return;
            }
            if (_spawnPointerMaterial == null) {
                // The first shader found wins. If none is found, the material stays null, the line
                // and reticle get no material, and lookup is retried on the next call.
                var shader = Shader.Find("Sprites/Default")
                             ?? Shader.Find("Unlit/Transparent")
                             ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended")
                             ?? Shader.Find("Standard");
                if (shader != null) {
                    _spawnPointerMaterial = new Material(shader) {
                        name = "QuavaDor Spawn Pointer",
                    };
                }
            }

            if (_spawnPointerLine == null) {
                var lineObject = new UnityEngine.GameObject("QuavaDor Finger Spawn Ray");
                lineObject.transform.SetParent(_root.transform, true);
                _spawnPointerLine = lineObject.AddComponent<LineRenderer>();
                _spawnPointerLine.positionCount = 2;
                _spawnPointerLine.useWorldSpace = true;
                // Width follows the menu scale for the player's height times the watch-scale
                // preference. It is computed only when the line is created, so later scale changes
                // do not resize an existing line.
                var scale = AvatarUiScaleMath.ResolveMenuScale(CurrentPlayerHeight()) * _preferences.WatchScale;
                _spawnPointerLine.widthMultiplier = 0.006f * scale;
                _spawnPointerLine.numCapVertices = 4;
                _spawnPointerLine.sharedMaterial = _spawnPointerMaterial;
            }

            if (_spawnPointerReticle == null) {
                _spawnPointerReticle = UnityEngine.GameObject.CreatePrimitive(PrimitiveType.Sphere);
                _spawnPointerReticle.name = "QuavaDor Spawn Pointer Target";
                _spawnPointerReticle.transform.SetParent(_root.transform, true);
                var scale = AvatarUiScaleMath.ResolveMenuScale(CurrentPlayerHeight()) * _preferences.WatchScale;
                _spawnPointerReticle.transform.localScale = Vector3.one * 0.025f * scale;
                // The sphere primitive comes with a collider. Removing it keeps the reticle from
                // taking part in physics or in the pointer's own hit tests.
                var collider = _spawnPointerReticle.GetComponent<Collider>();
                if (collider != null) {
                    UnityEngine.Object.Destroy(collider);
                }
                _spawnPointerRenderer = _spawnPointerReticle.GetComponent<Renderer>();
                if (_spawnPointerRenderer != null) {
                    _spawnPointerRenderer.sharedMaterial = _spawnPointerMaterial;
                }
            }

            _spawnPointerLine.gameObject.SetActive(true);
            _spawnPointerReticle.SetActive(true);
            SetSpawnPointerColor(color);
        }

        /// <summary>
        /// The line's colors are set directly. The reticle gets its color through a reused property
        /// block, so the shared material used by the line is not modified. Reading the current
        /// block first keeps any other per-renderer values already set on it.
        /// </summary>
        private void SetSpawnPointerColor(Color color) {
            if (_spawnPointerLine != null) {
                _spawnPointerLine.startColor = color;
                _spawnPointerLine.endColor = color;
            }
            if (_spawnPointerRenderer != null) {
                _spawnPointerBlock ??= new MaterialPropertyBlock();
                _spawnPointerRenderer.GetPropertyBlock(_spawnPointerBlock);
                _spawnPointerBlock.SetColor("_Color", color);
                _spawnPointerRenderer.SetPropertyBlock(_spawnPointerBlock);
            }
        }

        /// <summary>
        /// Hides the ray and reticle only when neither placement nor delete mode is active, so
        /// cancelling one mode does not hide the pointer the other mode is still using.
        /// </summary>
        private void HideSpawnPointerIfIdle() {
            if (_spawnPlacementActive || _spawnDeleteActive) {
                return;
            }
            if (_spawnPointerLine != null) {
                _spawnPointerLine.gameObject.SetActive(false);
            }
            _spawnPointerReticle?.SetActive(false);
        }

        /// <summary>
        /// Keeps a most-recent-first list of barcodes. An earlier copy is removed
        /// case-insensitively before the barcode is inserted at the front, so each barcode appears
        /// once. The list is capped at 64 and preferences are saved on every call. For example, 64
        /// stored plus one new barcode gives 65, and the single oldest entry is dropped.
        /// </summary>
        private void RememberSpawnable(string barcode) {
            _preferences.RecentSpawnableBarcodes.RemoveAll(value => value.Equals(barcode, StringComparison.OrdinalIgnoreCase));
            _preferences.RecentSpawnableBarcodes.Insert(0, barcode);
            if (_preferences.RecentSpawnableBarcodes.Count > 64) {
                _preferences.RecentSpawnableBarcodes.RemoveRange(64, _preferences.RecentSpawnableBarcodes.Count - 64);
            }
            SavePreferences();
        }
        /// <summary>
        /// Each opener sets _wristKeyboardPurpose before opening, so the shared keyboard can route
        /// its result to the right Apply path.
        /// </summary>
        private void OpenCodeModKeyboard() {
            _wristKeyboardPurpose = WristKeyboardPurpose.CodeMods;
            OpenWristOsKeyboard(_codeModQuery, "SEARCH CODE MODS");
        }

        private void OpenSpawnableKeyboard() {
            _wristKeyboardPurpose = WristKeyboardPurpose.Spawnables;
            OpenWristOsKeyboard(_spawnableQuery, "SEARCH SPAWNABLES");
        }

        /// <summary>
        /// Remembers which reflected element is being edited and seeds the keyboard with its Value
        /// text. A missing or empty Value starts the keyboard empty.
        /// </summary>
        private void OpenCodeModStringKeyboard(object element) {
            _activeCodeModStringElement = element;
            _wristKeyboardPurpose = WristKeyboardPurpose.CodeModString;
            OpenWristOsKeyboard(GetStringMember(element, "Value", string.Empty), "EDIT MOD SETTING");
        }

        private void OpenSdkTextKeyboard(QuavaDorTextInput control) {
            _activeSdkText = control;
            _wristKeyboardPurpose = WristKeyboardPurpose.SdkText;
            OpenWristOsKeyboard(control.Value, "EDIT APP SETTING");
        }

        /// <summary>
        /// The stored element is taken and cleared before anything is applied, so a second
        /// submission with no new opener does nothing. The value is written only through a public,
        /// writable instance Value property. Then OnElementSelected is called if the element has a
        /// public instance method of that name.
        /// </summary>
        private void ApplyCodeModString(string value) {
            var element = _activeCodeModStringElement;
            _activeCodeModStringElement = null;
            if (element is null) {
                return;
            }

            try {
                var property = element.GetType().GetProperty("Value", BindingFlags.Instance | BindingFlags.Public);
                if (property is not null && property.CanWrite) {
                    property.SetValue(element, value);
                }
                if (HasMethod(element, "OnElementSelected")) {
                    Invoke(element, "OnElementSelected");
                }
            } catch (Exception ex) {
                ThrottledOsError("codemods-string", ex);
            }
        }

        /// <summary>
        /// Follows the same consume-then-clear pattern for SDK text controls. The error key
        /// includes the active app's id, passed through SafeSdkId.
        /// </summary>
        private void ApplySdkText(string value) {
            var control = _activeSdkText;
            _activeSdkText = null;
            if (control is null) {
                return;
            }

            try {
                control.Set(value);
            } catch (Exception ex) {
                ThrottledOsError("sdk-text-" + SafeSdkId(_activeSdkApp?.Id), ex);
            }
        }

        /// <summary>
        /// Requires both the browser and the keyboard page. The current view state is saved before
        /// switching, so leaving the keyboard can restore it. The text is loaded into the keyboard
        /// before the page is shown, and RequireInputRearm runs last, after the page and state have
        /// changed.
        /// </summary>
        private void OpenWristOsKeyboard(string value, string title) {
            if (_browser == null || _keyboardPage == null) {
                return;
            }
            _viewStateBeforeKeyboard = _viewState;
            _keyboard.Set(value);
            HideStandardPages();
            HideWristOsAppPages(null);
            _keyboardPage.SetActive(true);
            if (_keyboardTitle != null) {
                _keyboardTitle.text = title;
            }
            _viewState = AvatarBrowserViewState.Keyboard;
            UpdatePresentationMode();
            RefreshKeyboardText();
            RequireInputRearm();
        }
        /// <summary>
        /// If the named member is missing, null or not enumerable, the result is an empty sequence
        /// rather than null, so callers can always iterate it.
        /// </summary>
        private static IEnumerable<object> GetEnumerableMember(object source, string name) =>
            GetMember(source, name) is System.Collections.IEnumerable values
                ? values.Cast<object>()
                : Array.Empty<object>();

        /// <summary>
        /// Checks a property of any visibility, instance or static, first. If that property is
        /// missing or returns null, it falls back to a field with the same name. A null source
        /// throws.
        /// </summary>
        private static object GetMember(object source, string name) {
            var type = source.GetType();
            var property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (property?.GetValue(source) is { } value) {
                return value;
            }
            var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            return field?.GetValue(source);
        }

        /// <summary>
        /// Falls back when the member is missing, null, or converts to an empty string.
        /// </summary>
        private static string GetStringMember(object source, string name, string fallback) =>
            GetMember(source, name)?.ToString() is { Length: > 0 } value ? value : fallback;
        /// <summary>
        /// Walks a BoneMenu page and its nested IndexPages breadth-first, collecting elements in
        /// the order found. Both visited sets compare by reference, so objects with custom Equals
        /// are never merged, while the same element reached twice is kept once. The walk is bounded
        /// to 128 pages and 1024 elements.
        /// </summary>
        private static IReadOnlyList<object> SnapshotBoneMenuElements(object page) {
            var result = new List<object>();
            var pending = new Queue<object>();
            var visitedPages = new HashSet<object>(ReferenceEqualityComparer.Instance);
            var visitedElements = new HashSet<object>(ReferenceEqualityComparer.Instance);
            pending.Enqueue(page);

            while (pending.Count > 0 && visitedPages.Count < 128 && result.Count < 1024) {
                var current = pending.Dequeue();
                // The queue can still hold a page twice when two parents link to it before it is
                // visited. This check drops the second copy.
                if (!visitedPages.Add(current)) {
                    continue;
                }

                foreach (var element in GetEnumerableMember(current, "Elements")) {
                    if (element is null || !visitedElements.Add(element)) {
                        continue;
                    }
                    result.Add(element);
                    if (result.Count >= 1024) {
                        break;
                    }
                }

                foreach (var nested in GetEnumerableMember(current, "IndexPages")) {
                    if (nested is not null && !visitedPages.Contains(nested)) {
                        pending.Enqueue(nested);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Results are cached per page reference for 8 s of unscaled time. The cache is stored even
        /// when the list is empty or an exception cut building short. Which manager's controls are
        /// built depends only on the page's Name text.
        /// </summary>
        private IReadOnlyList<ReflectedManagerControl> SnapshotCustomManagerControls(object page) {
            if (ReferenceEquals(page, _managerControlCachePage)
                && Time.unscaledTime < _managerControlCacheUntil) {
                return _managerControlCache;
            }

            var pageName = GetStringMember(page, "Name", string.Empty);
            var result = new List<ReflectedManagerControl>();
            if (pageName.Contains("ModIo Mod Networker", StringComparison.OrdinalIgnoreCase)) {
                try {
                    var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(candidate => candidate.GetName().Name?.Equals("ModioModNetworker", StringComparison.OrdinalIgnoreCase) ?? false);
                    var controllerType = assembly?.GetType("ModIoModNetworker.Ui.NetworkerMenuController");
                    var mainType = assembly?.GetType("ModioModNetworker.MainClass");
                    var packageType = assembly?.GetType("ModioModNetworker.ModFileManager");
                    var populateSubscriptions = mainType?.GetMethod("PopulateSubscriptions", BindingFlags.Public | BindingFlags.Static);
                    var receiveMod = mainType?.GetMethod("ReceiveSubModInfo", BindingFlags.Public | BindingFlags.Static);
                    // Asks for the exact overload that takes an int and a string. If it is
                    // missing, queueTrending stays null and the refresh action skips that call.
                    var queueTrending = packageType?.GetMethod(
                        "QueueTrending",
                        BindingFlags.Public | BindingFlags.Static,
                        binder: null,
                        types: [typeof(int), typeof(string)],
                        modifiers: null);
                    // A refresh row that repopulates subscriptions, then queues trending with 100
                    // and "en". Either call is skipped if its method was not found.
                    result.Add(new ReflectedManagerControl(
                        "REFRESH MOD.IO",
                        () => "Refresh subscriptions and discover mods",
                        () => {
                            populateSubscriptions?.Invoke(null, null);
                            queueTrending?.Invoke(null, [100, "en"]);
                        },
                        null));

                    // Settings come from a non-public static field. Only settings whose public
                    // value field is a bool or an int become controls; any other type is skipped.
                    var settings = controllerType?.GetField("settings", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null) as System.Collections.IEnumerable;
                    if (settings is not null) {
                        foreach (var setting in settings) {
                            if (setting is null) {
                                continue;
                            }
                            var title = GetStringMember(setting, "title", "Networker setting");
                            var valueField = setting.GetType().GetField("value", BindingFlags.Public | BindingFlags.Instance);
                            if (valueField?.FieldType == typeof(bool)) {
                                // Pressing reads the current bool, writes its negation, then
                                // passes the new value to the onChecked delegate. The status text
                                // re-reads the field each time it is shown.
                                var callback = GetMember(setting, "onChecked") as Delegate;
                                result.Add(new ReflectedManagerControl(
                                    title,
                                    () => (bool)(valueField.GetValue(setting) ?? false) ? "ON" : "OFF",
                                    () => {
                                        var next = !(bool)(valueField.GetValue(setting) ?? false);
                                        valueField.SetValue(setting, next);
                                        callback?.DynamicInvoke(next);
                                    },
                                    null));
                            } else if (valueField?.FieldType == typeof(int)) {
                                // Missing bounds default to 0 and 100, and the increment is never
                                // below 1. Only the sign of direction is used. For example, with a
                                // value of 95, an increment of 10 and a maximum of 100, any
                                // positive direction gives 105, which is clamped to 100.
                                var minimum = Convert.ToInt32(GetMember(setting, "minValue") ?? 0);
                                var maximum = Convert.ToInt32(GetMember(setting, "maxValue") ?? 100);
                                var increment = Math.Max(1, Convert.ToInt32(GetMember(setting, "increment") ?? 1));
                                var callback = GetMember(setting, "onModified") as Delegate;
                                result.Add(new ReflectedManagerControl(
                                    title,
                                    () => Convert.ToInt32(valueField.GetValue(setting) ?? 0).ToString(),
                                    () => { },
                                    direction => {
                                        var current = Convert.ToInt32(valueField.GetValue(setting) ?? 0);
                                        var next = Math.Clamp(current + Math.Sign(direction) * increment, minimum, maximum);
                                        valueField.SetValue(setting, next);
                                        callback?.DynamicInvoke(next);
                                    }));
                            }
                        }
                    }

                    // seenMods is shared by both lists and compares labels case-insensitively. The
                    // installed library is added first, so a mod also retrieved from mod.io keeps
                    // its installed row.
                    var seenMods = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    void AddModList(System.Collections.IEnumerable? mods, string section) {
                        if (mods is null) {
                            return;
                        }
                        var added = 0;
                        foreach (var entry in mods) {
                            if (entry is null) {
                                continue;
                            }
                            var label = GetStringMember(entry, "Name", "Networker mod");
                            if (!seenMods.Add(label)) {
                                continue;
                            }
                            // The subscription counts are worked out once here. The status shows
                            // them until the cache is rebuilt, while installed rows re-read DLL
                            // each time they are shown.
                            var subscribed = GetEnumerableMember(entry, "subModList")
                                .Count(sub => sub is not null && GetMember(sub, "IsSubscribed") is true);
                            var total = GetEnumerableMember(entry, "subModList").Count();
                            result.Add(new ReflectedManagerControl(
                                label,
                                () => section == "MOD.IO"
                                    ? $"Mod.io • {subscribed}/{total} files"
                                    : (GetMember(entry, "DLL") is true ? "Installed • C# mod" : "Installed • asset/resource mod"),
                                () => { },
                                null));
                            added++;
                            // Each list adds at most 300 new rows; skipped duplicates do not count
                            // toward the limit.
                            if (added >= 300) {
                                break;
                            }
                        }
                    }
                    AddModList(controllerType?.GetField("totalInstalled", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as System.Collections.IEnumerable, "INSTALLED LIBRARY");
                    AddModList(controllerType?.GetField("modIoRetrieved", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as System.Collections.IEnumerable, "MOD.IO");
                } catch (Exception ex) {
                    ThrottledOsError("networker-controls", ex);
                }
            } else if (pageName.Contains("Thunderstore Mod Assistant", StringComparison.OrdinalIgnoreCase)) {
                try {
                    var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(candidate => candidate.GetName().Name?.Equals("ThunderstoreModAssistant", StringComparison.OrdinalIgnoreCase) ?? false);
                    var parserType = assembly?.GetType("ThunderstoreModAssistant.ThunderstoreParser");
                    var codeModsField = parserType?.GetField("codeMods", BindingFlags.Public | BindingFlags.Static);
                    var codeMods = codeModsField?.GetValue(null) as System.Collections.IDictionary;
                    var installManagerType = assembly?.GetType("ThunderstoreModAssistant.Install.InstallManager");
                    var installMethod = installManagerType?.GetMethods(BindingFlags.Public | BindingFlags.Static)
                        .FirstOrDefault(method => method.Name == "InstallMod" && method.GetParameters().Length == 2);
                    // Rows are built only when both the codeMods dictionary and a two-parameter
                    // InstallMod are found, and only from the first 512 entries. A mod's name
                    // falls back to its dictionary key. The status re-checks IsInstalled and
                    // HasUpdate every time it is shown, and pressing passes the info object and
                    // true to InstallMod.
                    if (codeMods is not null && installMethod is not null) {
                        foreach (var item in codeMods.Cast<System.Collections.DictionaryEntry>().Take(512)) {
                            var info = item.Value;
                            if (info is null) {
                                continue;
                            }
                            var name = GetStringMember(info, "name", item.Key?.ToString() ?? "Thunderstore mod");
                            var author = GetStringMember(info, "author", "Unknown author");
                            var version = GetStringMember(info, "version", string.Empty);
                            var installedMethod = info.GetType().GetMethod("IsInstalled", BindingFlags.Public | BindingFlags.Instance);
                            var updateMethod = info.GetType().GetMethod("HasUpdate", BindingFlags.Public | BindingFlags.Instance);
                            result.Add(new ReflectedManagerControl(
                                name,
                                () => {
                                    var update = updateMethod?.Invoke(info, null) is true ? " • UPDATE" : string.Empty;
                                    return installedMethod?.Invoke(info, null) is true ? $"Installed {version}{update}" : $"By {author}{update}";
                                },
                                () => installMethod.Invoke(null, [info, true]),
                                null));
                        }
                    }
                } catch (Exception ex) {
                    ThrottledOsError("thunderstore-controls", ex);
                }
            }

            // Even an unrecognized page caches its empty list, so the name checks are not repeated
            // for 8 s.
            _managerControlCachePage = page;
            _managerControlCache = result;
            _managerControlCacheUntil = Time.unscaledTime + 8f;
            return result;
        }

        /// <summary>
        /// Rescans at most once every 10 s of unscaled time. The list is cleared before the scan,
        /// so an early return or a failure leaves it empty until the next scan. Only MelonMod
        /// instances with a non-blank trimmed name are kept, deduplicated case-insensitively. An
        /// error on one entry skips only that entry, and the result is sorted by name, ignoring
        /// case.
        /// </summary>
        private void RefreshLoadedCodeModCache() {
            if (Time.unscaledTime < _nextLoadedCodeModScan) {
                return;
            }
            _nextLoadedCodeModScan = Time.unscaledTime + 10f;
            _loadedCodeMods.Clear();
            try {
                if (typeof(MelonLoader.MelonBase).GetProperty("RegisteredMelons", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) is not System.Collections.IEnumerable melons) {
                    return;
                }

                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var melon in melons) {
                    try {
                        if (melon is null || !typeof(MelonLoader.MelonMod).IsAssignableFrom(melon.GetType())) {
                            continue;
                        }
                        var info = GetMember(melon, "Info");
                        if (info is null) {
                            continue;
                        }
                        var name = GetStringMember(info, "Name", string.Empty).Trim();
                        if (name.Length == 0 || !seen.Add(name)) {
                            continue;
                        }
                        _loadedCodeMods.Add(new LoadedCodeModSnapshot(
                            name,
                            GetStringMember(info, "Author", "Unknown author"),
                            GetStringMember(info, "Version", string.Empty)));
                    } catch (Exception ex) {
                        ThrottledOsError("codemod-entry", ex);
                    }
                }
                _loadedCodeMods.Sort((left, right) => string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase));
            } catch (Exception ex) {
                ThrottledOsError("codemod-catalog", ex);
            }
        }

        /// <summary>
        /// Keeps letters and digits, lowercases them invariantly, and caps the result at 96
        /// characters. For example, "Mod.IO Networker v2" becomes "modionetworkerv2".
        /// </summary>
        private static string NormalizeCodeModName(string value) =>
            new(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).Take(96).ToArray());

        /// <summary>
        /// Case-insensitive substring checks, so a name only has to contain a keyword; for example,
        /// "SpawnManagerPlus" matches through "manager". Null, empty or whitespace-only text never
        /// matches.
        /// </summary>
        private static bool IsManagerMod(string value) =>
            !string.IsNullOrWhiteSpace(value)
            && (value.Contains("mod.io", StringComparison.OrdinalIgnoreCase)
                || value.Contains("modio", StringComparison.OrdinalIgnoreCase)
                || value.Contains("thunderstore", StringComparison.OrdinalIgnoreCase)
                || value.Contains("manager", StringComparison.OrdinalIgnoreCase)
                || value.Contains("networker", StringComparison.OrdinalIgnoreCase)
                || value.Contains("updater", StringComparison.OrdinalIgnoreCase)
                || value.Contains("downloader", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Matches on exact equality ignoring case, or when one name contains the other and both
        /// are at least 3 characters long. For example, "abc" matches "xabcx", but "ab" never
        /// matches "abc" by containment.
        /// </summary>
        private static bool CodeModNamesMatch(string left, string right) =>
            left.Equals(right, StringComparison.OrdinalIgnoreCase)
            || (left.Length >= 3 && right.Length >= 3 && (left.Contains(right, StringComparison.OrdinalIgnoreCase)
                || right.Contains(left, StringComparison.OrdinalIgnoreCase)));

        /// <summary>
        /// Walks the type and all of its base types, comparing the simple type name with an ordinal
        /// check. Subclasses count as a match, the namespace is ignored, and a null source returns
        /// false.
        /// </summary>
        private static bool IsBoneMenuElement(object source, string typeName) {
            for (var type = source?.GetType(); type is not null; type = type.BaseType) {
                if (type.Name.Equals(typeName, StringComparison.Ordinal)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Both helpers look only at public instance methods. Invoke passes no arguments and
        /// returns null when the method is absent.
        /// </summary>
        private static bool HasMethod(object source, string name) =>
            source.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.Instance) is not null;

        private static object Invoke(object source, string method) =>
            source.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.Instance)?.Invoke(source, null);

        /// <summary>
        /// The Value text is read before the type checks. Checks run in a fixed order and the first
        /// matching type, or base type, decides the text. Links and functions get fixed labels.
        /// Value-carrying kinds show their current value text, or a generic label when it is null,
        /// and any other type defaults to "Open in BoneMenu".
        /// </summary>
        private static string DescribeBoneMenuElement(object element) {
            var value = GetMember(element, "Value")?.ToString();
            if (IsBoneMenuElement(element, "PageLinkElement")) {
                return "Open controls";
            }
            if (IsBoneMenuElement(element, "FunctionElement")) {
                return "Run action";
            }
            if (IsBoneMenuElement(element, "BoolElement")) {
                return value ?? "Toggle";
            }
            if (IsBoneMenuElement(element, "IntElement")) {
                return value ?? "Number";
            }
            if (IsBoneMenuElement(element, "FloatElement")) {
                return value ?? "Decimal";
            }
            if (IsBoneMenuElement(element, "EnumElement")) {
                return value ?? "Choice";
            }
            if (IsBoneMenuElement(element, "StringElement")) {
                return value ?? "Text";
            }
            return "Open in BoneMenu";
        }
}
