/*
 * Builds a small circular watch from primitives and a world-space text canvas, attaches it to the
 * player's chosen hand, and drives it once per frame. Tick rebuilds the geometry whenever the
 * tracked hand changes, places it on a wrist surface anchor, adds up gaze time, checks fingertip
 * taps that call the open or close delegates, and refreshes the ring and clock. The gaze and touch
 * steps share deadlines based on unscaled time and a touch latch, and these feed
 * SmartWatchWakeMath.Resolve. Download and status calls only store text and a tone, which appear
 * on the next presentation pass. Detach destroys everything and resets it; Recenter also
 * invalidates the anchor and fingertip caches.
 */
using System;
using System.Collections.Generic;
using TeldeTec.Downloads;
using TeldeTec.Interaction;
using TeldeTec.Persistence;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace TeldeTec.Mod;

internal sealed class TeldeTecWristWatch : IDisposable
{
    /// <summary>
    /// Maximum head-to-watch distance for gaze, multiplied by the avatar height ratio in
    /// IsObserved.
    /// </summary>
    private const float MaximumViewDistance = .8f;
    /// <summary>
    /// Local height of the rim markers, also subtracted from touch probes so taps are measured at
    /// the face plane.
    /// </summary>
    private const float FaceHeight = .0064f;

    private readonly Action _openLauncher, _closeLauncher;
    private readonly Func<bool> _displayOpen, _displayClosing;
    private readonly TeldeTecFingertipProbeProvider _fingertips=TeldeTecFingertipProbeProvider.Shared;
    private readonly WatchSurfaceAnchorProvider _surfaceAnchors=new();
    private readonly TeldeTecPreferences _preferences;
    private readonly MelonLogger.Instance _log;
    /// <summary>
    /// Holds the 36 rim markers in angular order; the lit count fills from index 0, so progress
    /// sweeps around the ring.
    /// </summary>
    private readonly List<Renderer> _rim=new(36);
    /// <summary>
    /// One block is reused for every renderer; SetColor clears it before each use so tints never
    /// leak between parts.
    /// </summary>
    private readonly MaterialPropertyBlock _propertyBlock=new();
    private GameObject? _root;
    private Transform? _attachedHand;
    private Renderer? _face;
    private TMP_Text? _timeText,_secondsText,_dateText,_statusText;
    private SmartWatchState _state;
    private WatchStatusTone _tone;
    private string _status="READY";
    private float _downloadProgress;
    /// <summary>
    /// _observedFor is accumulated seconds; the other three are absolute Time.unscaledTime
    /// deadlines compared against the current time.
    /// </summary>
    private float _observedFor,_awakeUntil,_pressedUntil,_projectingUntil;
    /// <summary>
    /// _touchLatched blocks repeat triggers until no fingertip is over the face; _attachErrorLogged
    /// limits error logging to once per successful Attach.
    /// </summary>
    private bool _touchLatched,_attachErrorLogged;
    /// <summary>
    /// The -1 sentinels differ from any real second or lit count, so the first pass always
    /// repaints.
    /// </summary>
    private int _lastClockSecond=-1,_lastRimLit=-1;
    private WatchClearanceSource? _lastClearanceSource;
    private Quaternion _faceRotation=Quaternion.identity;
    private bool _hasFaceRotation;
    /// <summary>
    /// With _lastClockFormat starting null, which differs from any bool, the first
    /// UpdatePresentation always re-tints the text.
    /// </summary>
    private QuavaDorTheme _lastTheme=(QuavaDorTheme)(-1);
    private bool? _lastClockFormat;
    /// <summary>
    /// Re-read from the current theme on every access, so a theme change takes effect without
    /// rebuilding.
    /// </summary>
    private Color Cyan=>QuavaDorThemePalette.Accent(_preferences.HologramTheme);
    private Color DimCyan=>QuavaDorThemePalette.Dim(_preferences.HologramTheme);
    private static readonly Color Amber=new(1,.67f,.22f,1),Green=new(.32f,.9f,.62f,1),Red=new(1,.38f,.46f,1);

    public TeldeTecWristWatch(Action openLauncher,Action closeLauncher,Func<bool> displayOpen,Func<bool> displayClosing,TeldeTecPreferences preferences,MelonLogger.Instance log)
    {
        _openLauncher=openLauncher;_closeLauncher=closeLauncher;_displayOpen=displayOpen;_displayClosing=displayClosing;_preferences=preferences;_log=log;
        // The one-second gaze is the only watch-wake mechanism. Normalize migrated premium-gesture preferences so they cannot start a hidden second timer.
        _preferences.DwellSeconds=1;
    }
    public bool Enabled {get=>_preferences.WatchEnabled;set=>_preferences.WatchEnabled=value;}
    public bool RaiseToOpen {get=>_preferences.RaiseToOpen;set=>_preferences.RaiseToOpen=value;}
    /// <summary>
    /// Recenter destroys the current watch, so the next Tick rebuilds it on the other hand.
    /// </summary>
    public bool UseLeftWrist {get=>_preferences.UseLeftWrist;set{_preferences.UseLeftWrist=value;Recenter();}}
    /// <summary>
    /// Values outside the range are clamped when stored; for example, setting 2 stores 1.6.
    /// </summary>
    public float WatchScale {get=>_preferences.WatchScale;set=>_preferences.WatchScale=Mathf.Clamp(value,.65f,1.6f);}
    /// <summary>
    /// Dwell time is fixed at one second; the setter ignores its value.
    /// </summary>
    public float DwellSeconds {get=>1;set=>_preferences.DwellSeconds=1;}
    public float OutwardOffset {get=>_preferences.OutwardOffset;set=>_preferences.OutwardOffset=Mathf.Clamp(value,.015f,.06f);}
    public float FingerOffset {get=>_preferences.FingerOffset;set=>_preferences.FingerOffset=Mathf.Clamp(value,-.055f,.025f);}
    public float ForearmOffset {get=>_preferences.WatchForearmOffset;set=>_preferences.WatchForearmOffset=Mathf.Clamp(value,-.08f,.03f);}
    public bool ReducedMotion {get=>_preferences.ReducedMotion;set=>_preferences.ReducedMotion=value;}
    public SmartWatchState State=>_state;

    public void Tick()
    {
        // When disabled, the root stays allocated but hidden, and timers and the latch are reset
        // so re-enabling starts asleep.
        if(!Enabled){if(_root!=null)_root.SetActive(false);ResetInteraction();return;}
        if(Player.Head==null){Detach();return;}
        try
        {
            var hand=UseLeftWrist?Player.LeftHand:Player.RightHand;
            if(hand==null)
            {
                // A partially loaded rig should not be treated as a fatal runtime condition. Hide safely and let the next
                // Melon update reattach without any bright square plane or console-only recovery.
                if(_root!=null)_root.SetActive(false);
                _state=SmartWatchState.TrackingGrace;
                return;
            }
            // Rebuilds when nothing is attached or when the hand transform is a different object,
            // as after a wrist swap or rig reload.
            if(_root==null || _attachedHand!=hand.transform)Attach(hand.transform);
            if(_root==null)return;
            _root.SetActive(true);
            // The pose is solved before gaze so that IsObserved measures this frame's watch
            // position.
            SolvePose(hand.transform);
            UpdateGaze(Player.Head);
            UpdateTouch();
            UpdatePresentation();
        }
        catch(Exception error)
        {
            // This covers failures in any step, not only attaching. Detach forces a fresh Attach
            // next tick, and that Attach clears the flag so a later failure logs again.
            if(!_attachErrorLogged){_attachErrorLogged=true;_log.Error($"QuavaDor smart watch recovered while attaching: {error}");}
            Detach();
        }
    }

    /// <summary>
    /// Re-solves the pose when called later in the frame, but only while the same hand is still
    /// attached; any exception is swallowed.
    /// </summary>
    public void LateTick()
    {
        if(!Enabled || _root==null)return;
        try
        {
            var hand=UseLeftWrist?Player.LeftHand:Player.RightHand;
            if(hand!=null && _attachedHand==hand.transform)SolvePose(hand.transform,positionOnly:false);
        }
        catch{}
    }

    /// <summary>
    /// Clears gaze progress and latches touch; the latch releases only in UpdateTouch once no
    /// fingertip is over the face, so a held finger cannot trigger until it is lifted.
    /// </summary>
    public void RequireLookAway(){_touchLatched=true;_observedFor=0;}

    public void OnDownloadChanged(DownloadJob job)
    {
        // Progress is clamped to 0..1; for example, 0.456 gives the label "DOWNLOAD 46%".
        _downloadProgress=Mathf.Clamp01((float)job.Progress);
        // Any state not listed, including in-progress states, falls to the default downloading
        // label.
        var status=job.State switch
        {
            DownloadState.Completed=>(WatchStatusTone.Success,"DOWNLOAD READY"),
            DownloadState.Failed=>(WatchStatusTone.Failure,"DOWNLOAD FAILED"),
            DownloadState.Cancelled=>(WatchStatusTone.Normal,"CANCELLED"),
            DownloadState.Installing=>(WatchStatusTone.Downloading,$"INSTALL {Mathf.RoundToInt(_downloadProgress*100f)}%"),
            _=>(WatchStatusTone.Downloading,$"DOWNLOAD {Mathf.RoundToInt(_downloadProgress*100f)}%")
        };
        _tone=status.Item1;_status=status.Item2;
    }

    /// <summary>
    /// When both error and success are set, error wins.
    /// </summary>
    public void SetStatus(string status,bool error=false,bool success=false){_status=CompactStatus(status);_tone=error?WatchStatusTone.Failure:success?WatchStatusTone.Success:WatchStatusTone.Normal;}
    public void Recenter(){Detach();_surfaceAnchors.Invalidate();_fingertips.Invalidate();}
    public void Dispose()=>Detach();

    private void Attach(Transform hand)
    {
        // Destroys any previous root first, so only one watch exists.
        Detach();_attachedHand=hand;
        _root=new GameObject(UseLeftWrist?"[QuavaDor] Left Circular Watch":"[QuavaDor] Right Circular Watch");
        // Keeps the watch alive across scene loads; only Detach destroys it.
        UnityEngine.Object.DontDestroyOnLoad(_root);
        // The second argument is the disc's local height. A Unity cylinder is two units tall, so a
        // half-height of .0012 on the glass at .005 puts its top at .0062.
        CreateDisc("Solid Black Smart Watch Body",0,.035f,.0032f,new(.0015f,.003f,.004f,1));
        CreateDisc("Watch Bezel",.0034f,.0336f,.0016f,new(.01f,.018f,.022f,1));
        _face=CreateDisc("High Contrast Watch Glass",.005f,.0325f,.0012f,new(.002f,.008f,.011f,1));
        // Places 36 markers at radius .0328, each turned to follow the circle; for example, i=9
        // gives angle π/2, so x=.0328 and z=0.
        for(var i=0;i<36;i++)
        {
            var angle=i/36f*Mathf.PI*2f;
            var marker=CreatePart("Segmented Rim",new Vector3(Mathf.Sin(angle)*.0328f,FaceHeight,Mathf.Cos(angle)*.0328f),new Vector3(.0042f,.00075f,.00125f),DimCyan,PrimitiveType.Cube);
            marker.transform.localRotation=Quaternion.Euler(0,angle*Mathf.Rad2Deg,0);
            _rim.Add(marker);
        }
        BuildClockCanvas();
        SolvePose(hand);
        // Starts with the text hidden and the rim dim; because Detach set _lastRimLit to -1, the
        // rim is painted.
        SetAwakeVisuals(false,0);
        _attachErrorLogged=false;
        _log.Msg("QuavaDor circular smart watch attached. Look for one second to wake it or tap to open the hub.");
    }

    private void BuildClockCanvas()
    {
        if(_root==null)return;
        var canvasObject=new GameObject("Detailed Watch Face");
        canvasObject.transform.SetParent(_root.transform,false);
        // Sits at .0072, just above the glass top at .0062, so the text is not hidden inside the
        // disc.
        canvasObject.transform.localPosition=new Vector3(0,.0072f,0);
        // The 90° X rotation lays the canvas flat on the face, and the .001 scale makes 65 canvas
        // units .065 local units.
        canvasObject.transform.localRotation=Quaternion.Euler(90,0,0);
        canvasObject.transform.localScale=Vector3.one*.001f;
        var canvas=canvasObject.AddComponent<Canvas>();canvas.renderMode=RenderMode.WorldSpace;canvas.sortingOrder=150;
        canvasObject.GetComponent<RectTransform>().sizeDelta=new Vector2(65,65);
        _timeText=CreateWatchText(canvasObject.transform,"00:00",new Vector2(-2,8),new Vector2(45,22),23,TextAlignmentOptions.Center,FontStyles.Bold);
        _secondsText=CreateWatchText(canvasObject.transform,"00",new Vector2(23,10),new Vector2(11,12),9,TextAlignmentOptions.Center,FontStyles.Bold);
        _dateText=CreateWatchText(canvasObject.transform,"MON  JAN 01",new Vector2(0,-7),new Vector2(52,10),8.5f,TextAlignmentOptions.Center,FontStyles.Normal);
        _statusText=CreateWatchText(canvasObject.transform,"READY",new Vector2(0,-20),new Vector2(52,9),7.5f,TextAlignmentOptions.Center,FontStyles.Bold);
    }

    private void UpdateGaze(Transform head)
    {
        var now=Time.unscaledTime;
        // The launcher state is read once here and passed both to the gaze check and to Resolve.
        var displayOpen=_displayOpen();
        // Opening and closing are click-only. This avoids a look-away or eye-target deferral in which the panel
        // briefly returns from its embedded watch pose and then appears to enlarge in front of the wrist.
        var observed=!displayOpen && RaiseToOpen && IsObserved(head);
        if(observed)
        {
            // Seconds accumulate only on consecutive observed frames; any unobserved frame resets
            // them to zero.
            _observedFor+=Mathf.Max(0,Time.unscaledDeltaTime);
            // This is computed before the deadline is extended, so the wake log fires when the
            // dwell is crossed while not already awake, not on every frame.
            var shouldLog=_observedFor>=DwellSeconds && now>=_awakeUntil;
            _awakeUntil=(float)SmartWatchWakeMath.ExtendDeadline(true,_observedFor,now,_awakeUntil);
            if(shouldLog)_log.Msg("QuavaDor watch woke after a one-second wrist gaze.");
        }
        else _observedFor=0;
        // The press and projection windows set by UpdateTouch take part here as flags that stay
        // true until their deadlines pass.
        _state=SmartWatchWakeMath.Resolve(displayOpen,now<_projectingUntil,now<_pressedUntil,observed,_observedFor,now,_awakeUntil);
    }

    private bool IsObserved(Transform head)
    {
        if(_root==null)return false;
        var toWatch=_root.transform.position-head.position;var distance=toWatch.magnitude;
        // Continued gaze sensitivity scales with the avatar height applied to the watch.
        var heightRatio=CurrentHeightRatio();
        // With a height ratio of 1.2, the accepted range is .096 to .96. The .01 floor guards the
        // division, and a dot of at least .82 means within about 35° of the head's forward
        // direction.
        return distance>=.08f*heightRatio && distance<=MaximumViewDistance*heightRatio && distance>.01f && Vector3.Dot(head.forward,toWatch/distance)>=.82f;
    }

    private void UpdateTouch()
    {
        if(_root==null)return;var probes=_fingertips.GetProbes();TeldeTecFingertipProbe contact=default;var hasContact=false;
        for(var i=0;i<probes.Count;i++)
        {
            var probe=probes[i];if(probe.Hand==null)continue;
            // Converts to root space, so the watch's scale and rotation are already applied and
            // touch size follows WatchScale.
            var local=_root.transform.InverseTransformPoint(probe.Position);
            // Subtracting FaceHeight measures the probe against the face height, not the body
            // center.
            if(CircularWatchTouchMath.Contains(local.x,local.y-FaceHeight,local.z,1f)){contact=probe;hasContact=true;break;}
        }
        // Once no fingertip is over the face, the latch releases, allowing the next tap.
        if(!hasContact){_touchLatched=false;return;}
        if(_touchLatched)return;
        var displayOpen=_displayOpen();
        if(displayOpen && _displayClosing()) return; // Preserve exactly one close transition while the same finger remains over the face.
        // The 0.10 s press window drives the Pressed state, which sinks the glass and sets ring
        // progress in UpdatePresentation.
        _touchLatched=true;_pressedUntil=Time.unscaledTime+.10f;Pulse(contact.Hand!);
        if(displayOpen)
        {
            _closeLauncher();
            _log.Msg("QuavaDor watch touch started the reverse projection close.");
        }
        else
        {
            // A projection window of .55 s is given to Resolve while the launcher opens.
            _projectingUntil=Time.unscaledTime+.55f;
            _openLauncher();
            _log.Msg("QuavaDor watch touch started the compact module projection.");
        }
    }

    private void UpdatePresentation()
    {
        // The ring is the sole guide. It intensifies from empty to full over the configured one-second observation
        // window and then holds a full, steady state without elapsed/total seconds or a separate countdown glyph.
        var awake=_state!=SmartWatchState.Sleeping && _state!=SmartWatchState.GazeWaking;
        // For example, 0.5 s observed gives 0.5, which lights ceil(0.5×36)=18 markers.
        var observation=Mathf.Clamp01(_observedFor/DwellSeconds);
        // Awake states hold a full ring; only GazeWaking shows partial progress, and Sleeping shows
        // none.
        var progress=awake?1:_state==SmartWatchState.GazeWaking?observation:0;
        // A touch is an explicit active state. The wake latch necessarily retains observation progress,
        // but it must not overpower the essential pressed glow with a static full-ring intensity.
        if(_state==SmartWatchState.Pressed)progress=.58f;
        SetAwakeVisuals(awake||progress>0,progress);
        // The clock Text runs once per displayed second, not on every watch-follow frame.
        var now=DateTime.Now;
        // Uses local time in the current culture, and changes the text only when the second
        // changes while awake.
        if(awake && now.Second!=_lastClockSecond)
        {
            _lastClockSecond=now.Second;
            if(_timeText!=null)_timeText.text=now.ToString(_preferences.Use24HourClock?"HH:mm":"h:mm");
            // In 12-hour format the seconds box holds two lines, the seconds above an uppercased
            // AM/PM designator.
            if(_secondsText!=null)_secondsText.text=_preferences.Use24HourClock?now.ToString("ss"):now.ToString("ss\ntt").ToUpperInvariant();
            if(_dateText!=null)_dateText.text=now.ToString("ddd  MMM dd").ToUpperInvariant();
        }
        // Re-tint the static canvas text once per theme or format change (the
        // ring recolors itself in SetAwakeVisuals below) rather than per frame.
        if(_lastTheme!=_preferences.HologramTheme || _lastClockFormat!=_preferences.Use24HourClock)
        {
            _lastTheme=_preferences.HologramTheme;_lastClockFormat=_preferences.Use24HourClock;
            // Resetting the sentinels forces the clock text and rim to repaint on the next pass,
            // since this runs after this frame's clock update.
            _lastClockSecond=-1;_lastRimLit=-1;
            if(_timeText!=null)_timeText.color=Cyan;
            if(_dateText!=null)_dateText.color=Cyan;
        }
        if(_statusText!=null)
        {
            // Status text and tone color are reassigned every frame, so OnDownloadChanged and
            // SetStatus need no refresh call.
            _statusText.text=_status;
            _statusText.color=ToneColor();
        }
        // The glass drops .0014 while pressed and returns to its Attach height .005 afterward.
        if(_face!=null)_face.transform.localPosition=new Vector3(0,.005f+(_state==SmartWatchState.Pressed?-.0014f:0),0);
    }

    private void SetAwakeVisuals(bool visible,float progress)
    {
        if(_timeText!=null)_timeText.gameObject.SetActive(visible);
        // Under ReducedMotion the seconds are hidden; their alpha follows progress, so they fade
        // in with the ring.
        if(_secondsText!=null){_secondsText.gameObject.SetActive(visible && !_preferences.ReducedMotion);_secondsText.color=new(Cyan.r,Cyan.g,Cyan.b,Mathf.Clamp01(progress));}
        if(_dateText!=null)_dateText.gameObject.SetActive(visible);
        if(_statusText!=null)_statusText.gameObject.SetActive(visible);
        var tone=ToneColor();var lit=visible?Mathf.CeilToInt(Mathf.Clamp01(progress)*_rim.Count):0;
        // A full steady ring (the common case while merely linked) ran a
        // 36-marker SetPropertyBlock pass every frame. Only repaint on change.
        if(lit==_lastRimLit && visible)return;
        _lastRimLit=lit;
        for(var i=0;i<_rim.Count;i++)SetColor(_rim[i],i<lit?tone:DimCyan);
    }

    private void SolvePose(Transform hand,bool positionOnly=false)
    {
        if(_root==null)return;
        var heightRatio=CurrentHeightRatio();if(!_surfaceAnchors.TryGet(UseLeftWrist,heightRatio,out var anchor) || !anchor.Valid)return;
        // The face normal points from the anchor toward the head; the checks below fall back to
        // the anchor normal, then forearm direction, then world up when a vector degenerates.
        var outward=Player.Head==null?anchor.OutwardNormal:(Player.Head.position-anchor.SurfacePosition).normalized;
        if(outward.sqrMagnitude<.01f)outward=anchor.OutwardNormal;
        var forward=Player.Head==null?anchor.ForearmDirection:Vector3.ProjectOnPlane(Player.Head.up,outward).normalized;
        if(forward.sqrMagnitude<.01f)forward=Vector3.ProjectOnPlane(anchor.ForearmDirection,outward).normalized;
        if(forward.sqrMagnitude<.01f)forward=Vector3.up;

        if(!positionOnly)
        {
            // forward lies in the plane perpendicular to outward, so LookRotation makes local +y
            // exactly outward, the axis the discs and canvas are stacked along.
            _faceRotation=Quaternion.LookRotation(forward,outward);
            _hasFaceRotation=true;
        }
        else if(!_hasFaceRotation)
        {
            _faceRotation=Quaternion.LookRotation(forward,outward);
            _hasFaceRotation=true;
        }
        // The forearm offset is scaled by the height ratio, as is the watch scale below;
        // WatchScale 1 with ratio 1.2 gives scale 1.2.
        var position=anchor.SurfacePosition+anchor.ForearmDirection*(ForearmOffset*heightRatio);
        _root.transform.SetPositionAndRotation(position,_faceRotation);
        _root.transform.localScale=Vector3.one*(WatchScale*heightRatio);
        // Logs only when the clearance source changes, not every frame.
        if(_lastClearanceSource!=anchor.ClearanceSource)
        {
            _lastClearanceSource=anchor.ClearanceSource;
            _log.Msg($"QuavaDor watch surface anchored using {anchor.ClearanceSource} clearance.");
        }
    }

    private static float CurrentHeightRatio()
    {
        try
        {
            // A missing rig or avatar gives a null height, which is passed on as 0; any exception
            // falls back to ratio 1.
            var height=Player.RigManager?.avatar?.height;
            return AvatarUiScaleMath.ResolveMenuScale(height.GetValueOrDefault());
        }
        catch{return 1f;}
    }

    private Renderer CreateDisc(string name,float normal,float radius,float halfHeight,Color color)=>CreatePart(name,new Vector3(0,normal,0),new Vector3(radius,halfHeight,radius),color,PrimitiveType.Cylinder);
    private Renderer CreatePart(string name,Vector3 position,Vector3 scale,Color color,PrimitiveType primitive=PrimitiveType.Cube)
    {
        // Attach creates the root before any part, so this guards only calls made out of order.
        if(_root==null)throw new InvalidOperationException("Watch root is unavailable.");
        var part=GameObject.CreatePrimitive(primitive);part.name=name;part.transform.SetParent(_root!.transform,false);
        part.transform.localPosition=position;part.transform.localScale=scale;
        // The collider is removed so the watch never collides physically; taps are detected by
        // probe math instead.
        var collider=part.GetComponent<Collider>();if(collider!=null)UnityEngine.Object.Destroy(collider);
        var renderer=part.GetComponent<Renderer>();SetColor(renderer,color);return renderer;
    }
    private TMP_Text CreateWatchText(Transform parent,string value,Vector2 center,Vector2 size,float fontSize,TextAlignmentOptions alignment,FontStyles style=FontStyles.Normal)
    {
        var textObject=new GameObject("Watch Text - "+value);textObject.transform.SetParent(parent,false);
        var text=textObject.AddComponent<TextMeshProUGUI>();
        // The panel font affords the same physical-layout and fallback behavior as the module buttons. Auto sizing bounds the
        // short watch labels inside their boxes while choosing the largest size that fits the constrained wrist face.
        if(TMP_Settings.defaultFontAsset!=null)text.font=TMP_Settings.defaultFontAsset;
        // Auto-size runs from 70% of the requested size, never below 4, up to the requested size;
        // for example, 7.5 allows 5.25 to 7.5.
        text.text=value;text.fontSize=fontSize;text.enableAutoSizing=true;text.fontSizeMin=Mathf.Max(4,fontSize*.7f);text.fontSizeMax=fontSize;text.fontStyle=style;text.alignment=alignment;text.color=Cyan;
        text.enableWordWrapping=false;text.overflowMode=TextOverflowModes.Ellipsis;text.raycastTarget=false;
        // Centered anchors and pivot make anchoredPosition an offset from the canvas center.
        var rect=text.rectTransform;rect.pivot=rect.anchorMax=rect.anchorMin=new Vector2(.5f,.5f);rect.anchoredPosition=center;rect.sizeDelta=size;
        return text;
    }
    /// <summary>
    /// Normal and any other tone use the theme accent.
    /// </summary>
    private Color ToneColor()=>_tone switch{WatchStatusTone.Downloading=>Amber,WatchStatusTone.Success=>Green,WatchStatusTone.Failure=>Red,_=>Cyan};
    private void SetColor(Renderer renderer,Color color)
    {
        // Renderer.material can allocate an unreturned per-renderer material the game
        // never destroys; the shared property block tints without that leak.
        _propertyBlock.Clear();
        // Reloads the renderer's existing block into the cleared shared block, so other properties
        // it already set are kept.
        renderer.GetPropertyBlock(_propertyBlock);
        _propertyBlock.SetColor("_Color",color);
        // Both common color property names are set, so the tint applies to shaders using either
        // one.
        _propertyBlock.SetColor("_BaseColor",color);
        renderer.SetPropertyBlock(_propertyBlock);
    }
    /// <summary>
    /// The controller is chosen by comparing the hand to the left hand; disabled haptics or any
    /// failure simply skip the pulse.
    /// </summary>
    private void Pulse(Hand hand){if(!_preferences.HapticsEnabled)return;try{var controller=hand==Player.LeftHand?Player.LeftController:Player.RightController;controller?.haptor?.Haptic_Tap();}catch{}}
    /// <summary>
    /// Blank or null input becomes "READY"; otherwise the text is trimmed, uppercased and cut to 24
    /// characters.
    /// </summary>
    private static string CompactStatus(string? value){if(string.IsNullOrWhiteSpace(value))return"READY";value=value!.Trim().ToUpperInvariant();return value.Length<=24?value:value[..24];}
    private void ResetInteraction()
    {
        // Clears only timing and touch state; the geometry is left untouched.
        _state=SmartWatchState.Sleeping;_observedFor=0;_awakeUntil=0;_pressedUntil=0;_projectingUntil=0;_touchLatched=false;
    }
    private void Detach()
    {
        // Destroying the root also removes its children. References are cleared, and the sentinels
        // are reset to -1 so the next Attach repaints the rim and clock.
        if(_root!=null)UnityEngine.Object.Destroy(_root);_root=null;_attachedHand=null;_face=null;_timeText=_secondsText=_dateText=_statusText=null;_rim.Clear();_lastClearanceSource=null;_faceRotation=Quaternion.identity;_hasFaceRotation=false;_lastRimLit=-1;_lastClockSecond=-1;ResetInteraction();
    }
}
