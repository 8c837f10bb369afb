/*
 * Builds the wrist tablet's compass, delete-confirmation and pack-row widgets, and drives the
 * hologram projection that scales and fades whichever page is showing. Each Show method hides the
 * sibling page objects, activates its own page, sets _viewState and then calls
 * StartHologramProjection and UpdatePresentationMode. Those calls reset _lifecycle and
 * _lifecycleStartedAt, which UpdateLifecycleVisuals reads to animate the active page. TickCompass
 * turns the head's horizontal yaw into a smoothed heading, offset by a per-scene north stored in
 * _preferences.CompassCalibrations, and SetCompassNorth writes that record. The downloads panel
 * summarizes recent jobs, and cancelling a job stops its whole batch.
 */
using System;
using System.Linq;
using Il2CppTMPro;
using TeldeTec.Avatars;
using TeldeTec.Downloads;
using TeldeTec.Interaction;
using TeldeTec.Persistence;
using BoneLib;
using UnityEngine;
using UnityEngine.UI;

namespace TeldeTec.Mod;

/// <summary>Native 3D BONELAB avatar browser and Mod Sync Lite downloader.</summary>
internal sealed partial class TeldeTecAvatarBrowser : IDisposable
{
    /// <summary>
    /// Returns early without a browser or canvas root, which leaves _compassPage null, so
    /// ShowCompassPage and TickCompass then do nothing.
    /// </summary>
    private void BuildCompassPage()
    {
        if (_browser == null || _canvasRoot == null) return;
        _compassPage = new GameObject("Projected Compass App"); _compassPage.transform.SetParent(_canvasRoot.transform, false);
        CreateImage(_compassPage.transform, "Compact Compass Glass", new TabletRect(0f,0f,154f,178f),new Color(.004f,.022f,.032f,.9f));
        CreateText(_compassPage.transform,"COMPASS",new TabletRect(0f,78f,90f,18f),13f,Color.white,TextAlignmentOptions.Center,FontStyles.Bold);
        CreateImage(_compassPage.transform,"Eleven Centimeter Dial",new TabletRect(0f,7f,110f,110f),new Color(.008f,.075f,.095f,.72f));
        // Places 32 ticks 11.25° apart on a radius of 51 around the dial centre at y=7. Each tick
        // is rotated by -a so it points outward. Every fourth tick (i=0,4,…,28) is a major one:
        // solid cyan, wider and longer, giving eight marks at 45° steps. For example, i=8 gives
        // a=π/2, which places the tick at (51, 7) rotated -90°.
        for (var i=0;i<32;i++){float a=i/32f*Mathf.PI*2f;float r=51f;bool major=i%4==0;CreateImage(_compassPage.transform,major?"Major Bearing Tick":"Bearing Tick",new TabletRect(Mathf.Sin(a)*r,7f+Mathf.Cos(a)*r,major?2.2f:1.2f,major?8f:5f),major?Cyan:new Color(Cyan.r,Cyan.g,Cyan.b,.46f)).rectTransform.localRotation=Quaternion.Euler(0f,0f,-a*Mathf.Rad2Deg);}
        CreateText(_compassPage.transform,"N",new TabletRect(0f,48f,18f,16f),12f,Cyan,TextAlignmentOptions.Center,FontStyles.Bold);
        CreateText(_compassPage.transform,"E",new TabletRect(44f,7f,18f,16f),10f,Color.white,TextAlignmentOptions.Center,FontStyles.Bold);
        CreateText(_compassPage.transform,"S",new TabletRect(0f,-34f,18f,16f),10f,Color.white,TextAlignmentOptions.Center,FontStyles.Bold);
        CreateText(_compassPage.transform,"W",new TabletRect(-44f,7f,18f,16f),10f,Color.white,TextAlignmentOptions.Center,FontStyles.Bold);
        foreach (var q in new[]{("NE",31f,36f),("SE",31f,-22f),("SW",-31f,-22f),("NW",-31f,36f)})CreateText(_compassPage.transform,q.Item1,new TabletRect(q.Item2,q.Item3,17f,10f),6.5f,new Color(.6f,.82f,.88f,1f),TextAlignmentOptions.Center,FontStyles.Bold);
        // The needle container matches the dial's size and centre, and the hub sits at its origin,
        // so rotating _compassNeedle in TickCompass swings the arrow and tail around the dial
        // centre.
        var needle=new GameObject("Smooth North Needle");needle.transform.SetParent(_compassPage.transform,false);_compassNeedle=needle.AddComponent<RectTransform>();SetRect(_compassNeedle,new TabletRect(0f,7f,110f,110f));
        CreateImage(_compassNeedle,"North Arrow",new TabletRect(0f,22f,4f,40f),Cyan);CreateImage(_compassNeedle,"Needle Tail",new TabletRect(0f,-15f,2f,27f),new Color(.2f,.48f,.54f,.8f));CreateImage(_compassNeedle,"Needle Hub",new TabletRect(0f,0f,9f,9f),Color.white);
        // TickCompass spins this ring slowly, independent of the heading, unless reduced motion is
        // on.
        var ring=new GameObject("Slow Compass Detail Ring");ring.transform.SetParent(_compassPage.transform,false);_compassDecorRing=ring.AddComponent<RectTransform>();SetRect(_compassDecorRing,new TabletRect(0f,7f,116f,116f));
        CreateImage(_compassDecorRing,"Decor North Arc",new TabletRect(0f,55f,30f,2f),new Color(Cyan.r,Cyan.g,Cyan.b,.7f));
        // Placeholder text only; TickCompass overwrites it once a heading is available.
        _compassHeadingText=CreateText(_compassPage.transform,"N  •  000°",new TabletRect(0f,-52f,118f,18f),12f,Cyan,TextAlignmentOptions.Center,FontStyles.Bold);
        _compassCalibrationText=CreateText(_compassPage.transform,"WORLD NORTH",new TabletRect(0f,-65f,112f,10f),7f,new Color(.62f,.78f,.84f,1f),TextAlignmentOptions.Center,FontStyles.Bold);
        // Buttons take positions and sizes as Vector3 values relative to the browser transform,
        // not the TabletRect canvas layout used for images and text. The page is built hidden and
        // is only activated by ShowCompassPage.
        CreateButton(_browser.transform,_compassPage.transform,"BACK",new Vector3(-.058f,.077f,.007f),new Vector3(.048f,.022f,.014f),DimCyan,ShowHub,8f);CreateButton(_browser.transform,_compassPage.transform,"X",new Vector3(.061f,.077f,.007f),new Vector3(.026f,.022f,.014f),Red,Close,14f);
        CreateButton(_browser.transform,_compassPage.transform,"SET NORTH",new Vector3(0,-.08f,.007f),new Vector3(.084f,.024f,.014f),new Color(.025f,.28f,.34f,1),SetCompassNorth,8f);_compassPage.SetActive(false);
    }
    /// <summary>
    /// Opening starts with the canvas alpha at .02 so UpdateHologramProjection can fade it in. When
    /// hologram effects are off, the lifecycle is forced straight to Stable and the projection is
    /// hidden at once, so no opening animation ever runs.
    /// </summary>
    private void StartHologramProjection(){UpdatePresentationMode();_lifecycleStartedAt=Time.unscaledTime;_lifecycle=_preferences.ReducedMotion?HologramDashboardLifecycle.Stable:HologramDashboardLifecycle.Opening;_closeNotificationPending=false;if(!_preferences.HologramEffects){if(_canvasGroup!=null)_canvasGroup.alpha=1f;_hologramProjection?.Hide(immediate:true);_lifecycle=HologramDashboardLifecycle.Stable;UpdateLifecycleVisuals();return;}if(_canvasGroup!=null)_canvasGroup.alpha=_preferences.ReducedMotion?1f:.02f;_hologramProjection?.Show();UpdateLifecycleVisuals();}
    /// <summary>
    /// Picks the dashboard as the browser if it is active, otherwise the hub. With effects off it
    /// resets that dashboard's local transform, forces full alpha and hides the projection
    /// immediately. When finalPoseOnly is true, only the pose is updated and the canvas alpha is
    /// left alone.
    /// </summary>
    private void UpdateHologramProjection(bool finalPoseOnly=false){
 if(_hologramProjection==null)return;
 Transform dashboard=_browser?.activeSelf==true?_browser.transform:(_hub?.activeSelf==true?_hub.transform:null);
 if(!_preferences.HologramEffects){if(_canvasGroup!=null)_canvasGroup.alpha=1f;if(dashboard!=null){dashboard.localPosition=Vector3.zero;dashboard.localScale=Vector3.one;}_hologramProjection.Hide(immediate:true);_hologramCarousel?.SetVisible(false);return;}
 // No visible dashboard, so the projection is hidden without the immediate flag.
 if(dashboard==null){_hologramProjection.Hide(false);return;}
 _hologramProjection.SetAccent(Cyan);
 float menuScale=AvatarUiScaleMath.ResolveMenuScale(CurrentPlayerHeight());
 // If no wrist anchor is available for the chosen side and scale, the projection enters its
 // tracking-grace handling instead of posing against stale data.
 if(!_projectionAnchors.TryGet(_preferences.UseLeftWrist,menuScale,out var projectionAnchor)){_hologramProjection.BeginTrackingGrace();_hologramProjection.UpdateTrackingLost();return;}
 // Keep menu fixed to the original wrist. The forearm only controls how
 // high along the selected arm the projection emanates.
 projectionAnchor=projectionAnchor with{EmitterPosition=projectionAnchor.EmitterPosition+projectionAnchor.ArmDirection*(_preferences.WatchForearmOffset*menuScale)};
 _hologramProjection.UpdatePose(projectionAnchor,dashboard,_preferences.ReducedMotion,_preferences.HologramBrightness,finalPoseOnly);
 if(finalPoseOnly)return;
 // Alpha runs from .02 to 1 with reveal progress; for example, a progress of .5 gives .51. Reduced
 // motion skips the fade.
 float visibility=_preferences.ReducedMotion?1f:_hologramProjection.RevealProgress;
 if(_canvasGroup!=null)_canvasGroup.alpha=Mathf.Lerp(.02f,1f,visibility);
}
    private void UpdateLifecycleVisuals(){
 // While closing, every channel of the closing timeline is multiplied by the matching channel of
 // _closeVisualStart. The close therefore shrinks from wherever the visuals were, not from full
 // size. For example, Stage .5 against a start Stage of .8 gives .4. Outside Opening and Closing,
 // every channel is 1 and ControlsReady is true only in Stable.
 var p=_lifecycle==HologramDashboardLifecycle.Closing?HologramDashboardTimeline.Closing(Time.unscaledTime-_lifecycleStartedAt,_preferences.ReducedMotion) with{Rays=HologramDashboardTimeline.Closing(Time.unscaledTime-_lifecycleStartedAt,_preferences.ReducedMotion).Rays*_closeVisualStart.Rays,Stage=HologramDashboardTimeline.Closing(Time.unscaledTime-_lifecycleStartedAt,_preferences.ReducedMotion).Stage*_closeVisualStart.Stage,Wings=HologramDashboardTimeline.Closing(Time.unscaledTime-_lifecycleStartedAt,_preferences.ReducedMotion).Wings*_closeVisualStart.Wings,Avatars=HologramDashboardTimeline.Closing(Time.unscaledTime-_lifecycleStartedAt,_preferences.ReducedMotion).Avatars*_closeVisualStart.Avatars,Labels=HologramDashboardTimeline.Closing(Time.unscaledTime-_lifecycleStartedAt,_preferences.ReducedMotion).Labels*_closeVisualStart.Labels}:
                  _lifecycle==HologramDashboardLifecycle.Opening?HologramDashboardTimeline.Opening(Time.unscaledTime-_lifecycleStartedAt,_preferences.ReducedMotion):
                  new HologramDashboardProgress(HologramProjectionPhase.Stable,1f,1f,1f,1f,1f,_lifecycle==HologramDashboardLifecycle.Stable);
 // Opening becomes Stable only once the timeline reports ControlsReady. Until then the Stable
 // progress below reports ControlsReady as false for any lifecycle other than Stable.
 if(_lifecycle==HologramDashboardLifecycle.Opening&&p.ControlsReady)_lifecycle=HologramDashboardLifecycle.Stable;
 // Stage maps to a scale from .015 to 1, so a page never reaches zero scale; for example, Stage .5
 // gives .5075. The page also rises from y=-54 to 0 as Stage grows.
 var wipe=Mathf.Lerp(.015f,1f,p.Stage);
 var page=ActiveVisualPage();
 // Animate the dashboard from a line to its permanent size instead of pulsing its scale.
 if(page!=null){
    page.transform.localScale=new Vector3(wipe,wipe,1f);
    page.transform.localPosition=new Vector3(0,Mathf.Lerp(-54f,0f,p.Stage),0);
 }
 // The hub is scaled uniformly, including depth, unlike the page, which keeps z at 1.
 if(_hub!=null&&_hub.activeSelf)_hub.transform.localScale=Vector3.one*wipe;
 // Wings and the metadata arc are clamped to at least .02 in width so they stay a thin sliver
 // instead of collapsing to zero.
 if(_leftArcWing!=null)_leftArcWing.transform.localScale=new Vector3(Mathf.Max(.02f,p.Wings),1f,1f);
 if(_rightArcWing!=null)_rightArcWing.transform.localScale=new Vector3(Mathf.Max(.02f,p.Wings),1f,1f);
 if(_metadataArc!=null)_metadataArc.transform.localScale=new Vector3(Mathf.Max(.02f,p.Labels),1f,1f);
 // Alpha follows whichever is larger, Stage scaled to .82 or Labels. For example, Stage 1 with
 // Labels .4 gives .82, and only the labels channel lifts it to full opacity.
 if(_canvasGroup!=null)_canvasGroup.alpha=Mathf.Clamp01(Mathf.Max(p.Stage*.82f,p.Labels));
 // The carousel appears only on the detail page, once the avatars channel passes .02.
 _hologramCarousel?.SetVisible(_detailPage?.activeSelf==true&&p.Avatars>.02f);
 // The preview shell is left alone while it is held or returning; otherwise it shows only when the
 // avatars channel is up and the preview is ready.
 if(_previewShell!=null&&!_previewHeld&&!_previewReturning&&_detailPage?.activeSelf==true)_previewShell.SetActive(p.Avatars>.02f&&_previewReady);
}
    /// <summary>
    /// Same progress as UpdateLifecycleVisuals for Opening, but Closing has no branch here: it
    /// falls through to full Stable-phase values with ControlsReady false.
    /// </summary>
    private HologramDashboardProgress CurrentVisibleProgress()=>
    _lifecycle==HologramDashboardLifecycle.Opening
        ? HologramDashboardTimeline.Opening(Time.unscaledTime-_lifecycleStartedAt,_preferences.ReducedMotion)
        : new HologramDashboardProgress(HologramProjectionPhase.Stable,1f,1f,1f,1f,1f,_lifecycle==HologramDashboardLifecycle.Stable);
    /// <summary>
    /// Returns the first active page in a fixed priority order, with wrist OS pages first. The hub
    /// is not in the list, so this is null when only the hub shows, and UpdateLifecycleVisuals then
    /// scales just the hub.
    /// </summary>
    private GameObject ActiveVisualPage()
    {
        var os=ActiveWristOsPage();if(os!=null)return os;
        if(_compassPage?.activeSelf==true)return _compassPage;
        if(_detailPage?.activeSelf==true)return _detailPage;
        if(_packPage?.activeSelf==true)return _packPage;
        if(_optionsPage?.activeSelf==true)return _optionsPage;
        if(_watchPlacementPage?.activeSelf==true)return _watchPlacementPage;
        if(_downloadsPage?.activeSelf==true)return _downloadsPage;
        if(_packOptionsPage?.activeSelf==true)return _packOptionsPage;
        if(_keyboardPage?.activeSelf==true)return _keyboardPage;
        if(_deletePage?.activeSelf==true)return _deletePage;
        return null;
    }
    private void UpdatePresentationMode()
    {
        // Only the detail page, the compass page or a focused wrist OS page counts as focused, and
        // only while the browser itself is active.
        bool focusedPage=_browser?.activeSelf==true&&(_detailPage?.activeSelf==true||_compassPage?.activeSelf==true||IsWristOsFocusedPageActive());
        // Dense glass chrome is hidden only when a focused page is shown with hologram effects on.
        // The projection panel, by contrast, is hidden for any focused page whatever the effects
        // setting.
        bool projecting=focusedPage&&_preferences.HologramEffects;
        if(_denseGlassChrome!=null)_denseGlassChrome.SetActive(!projecting);
        if(_denseGlassBackground!=null)_denseGlassBackground.SetActive(!projecting);
        if(_denseGlassOverlay!=null)_denseGlassOverlay.SetActive(!projecting);
        _hologramCarousel?.SetVisible(projecting);
        _hologramProjection?.SetPanelVisible(!focusedPage);
    }

    // ---------------- Avatar delete confirmation ----------------

    private void BuildDeletePage()
    {
        // Same guard as BuildCompassPage; _deletePage stays null if the browser or canvas root is
        // missing.
        if (_browser == null || _canvasRoot == null) return;
        _deletePage = new GameObject("Delete Pack Confirmation Page");
        _deletePage.transform.SetParent(_canvasRoot.transform, false);
        CreateImage(_deletePage.transform, "Delete Header", new TabletRect(0f,76f,310f,38f), new Color(.30f,.035f,.055f,.98f));
        _deleteTitle = CreateText(_deletePage.transform, "DELETE AVATAR PACK?", new TabletRect(0f,76f,280f,28f), 20f, Color.white, TextAlignmentOptions.Center, FontStyles.Bold);
        _deleteDetails = CreateText(_deletePage.transform, string.Empty, new TabletRect(0f,15f,280f,72f), 15f, Color.white, TextAlignmentOptions.Center, FontStyles.Normal);
        CreateText(_deletePage.transform, "Locked packs finish safely on the next BONELAB launch. Undo stays available.", new TabletRect(0f,-37f,280f,34f), 11f, new Color(.75f,.82f,.86f,1f), TextAlignmentOptions.Center, FontStyles.Normal);
        // CANCEL routes to CancelDelete and DELETE PACK to TrashSelected. _deleteDetails starts
        // empty and holds the per-pack text.
        CreateButton(_browser.transform, _deletePage.transform, "CANCEL", new Vector3(-.082f,-.077f,.007f), new Vector3(.130f,.038f,.014f), DimCyan, CancelDelete, 16f);
        CreateButton(_browser.transform, _deletePage.transform, "DELETE PACK", new Vector3(.082f,-.077f,.007f), new Vector3(.130f,.038f,.014f), Red, TrashSelected, 16f);
        _deletePage.SetActive(false);
    }

    private void ShowHub()
    {
        // Tears down the avatar preview and wrist OS app pages before switching, so nothing from
        // the previous view stays active under the hub.
        DeactivateAvatarPreview();
        HideWristOsAppPages(null);
        _osRouter.ShowHome();
        _compassPage?.SetActive(false);
        if (_launcher != null) _launcher.SetActive(false);
        if (_hub != null) _hub.SetActive(true);
        if (_browser != null) _browser.SetActive(false);
        _viewState = AvatarBrowserViewState.Hub;
        StartHologramProjection();
        // Hub controls become usable .55 seconds after opening, or at once with reduced motion,
        // giving the opening animation time to run first.
        _hubControlsReadyAt = Time.unscaledTime + (_preferences.ReducedMotion ? 0f : .55f);
        ResetTouchButtons();
        // Requires input to be re-armed so the press that opened the hub does not also trigger a
        // hub control.
        RequireInputRearm();
        _log.Msg("QuavaDor wrist module hub opened.");
    }
    private void ShowCompassPage()
    {
        // Needs the root, the browser and a built compass page; ShowCompassPage does nothing if
        // BuildCompassPage bailed out.
        if(_root==null||_browser==null||_compassPage==null)return;
        _root.SetActive(true);if(_hub!=null)_hub.SetActive(false);_browser.SetActive(true);
        _packPage?.SetActive(false);_detailPage?.SetActive(false);_optionsPage?.SetActive(false);_downloadsPage?.SetActive(false);_packOptionsPage?.SetActive(false);_keyboardPage?.SetActive(false);_deletePage?.SetActive(false);
        _compassPage.SetActive(true);HideWristOsAppPages(_compassPage);
        DeactivateAvatarPreview();_viewState=AvatarBrowserViewState.Compass;
        // Invalidating the heading makes the first tick snap to the true heading instead of
        // smoothing from a stale value. A last degree of -1 can never match a value from 0 to 359,
        // so the label refreshes on that tick.
        _compassHeadingValid=false;_lastCompassDegree=-1;
        var record=CompassCalibrationStore.Find(_preferences.CompassCalibrations,_compassSceneKey);
        // Opening only refreshes the LastUsedUtc of an existing calibration and saves it; no
        // record is created here.
        if(record!=null){record.LastUsedUtc=DateTimeOffset.UtcNow;SavePreferences();}
        RefreshCompassCalibrationLabel();StartHologramProjection();UpdatePresentationMode();RequireInputRearm();
        _log.Msg("QuavaDor Compass app opened.");
    }
    private void TickCompass()
    {
        if(_compassPage?.activeSelf!=true||Player.Head==null||_compassNeedle==null)return;
        if(!TryGetCompassWorldYaw(out float yaw))return;
        var calibration=CompassCalibrationStore.Find(_preferences.CompassCalibrations,_compassSceneKey);
        // Without a calibration for this scene key, north falls back to a yaw of 0.
        float heading=CompassHeadingMath.Heading(yaw,calibration?.NorthYawDegrees??0f);
        // Smoothing uses unscaled delta time with a rate of 12, so the needle keeps moving even if
        // game time is scaled or paused.
        _compassSmoothedHeading=_compassHeadingValid
            ? CompassHeadingMath.Smooth(_compassSmoothedHeading,heading,Time.unscaledDeltaTime,12f)
            : heading;
        _compassHeadingValid=true;
        _compassNeedle.localRotation=Quaternion.Euler(0f,0f,CompassHeadingMath.NeedleRotation(_compassSmoothedHeading));
        if(_compassDecorRing!=null)_compassDecorRing.localRotation=_preferences.ReducedMotion?Quaternion.identity:Quaternion.Euler(0f,0f,Time.unscaledTime*3.5f);
        // Rounds before wrapping, so 359.6 becomes 360 and then 0 instead of showing 360.
        int degree=Mathf.RoundToInt(_compassSmoothedHeading)%360;
        // The text is rebuilt only when the whole degree changes, not on every frame.
        if(degree==_lastCompassDegree||_compassHeadingText==null)return;
        _lastCompassDegree=degree;
        // The degree is zero-padded to three digits, so 7 prints as 007.
        _compassHeadingText.text=$"{CompassHeadingMath.Cardinal(_compassSmoothedHeading)}  •  {degree:000}°";
    }
    private void SetCompassNorth()
    {
        // If the head is missing or the view is nearly vertical, nothing is stored or saved.
        if(!TryGetCompassWorldYaw(out float yaw))return;
        CompassCalibrationStore.Upsert(_preferences.CompassCalibrations,_compassSceneKey,yaw,DateTimeOffset.UtcNow);
        // The current facing becomes north, so the heading is set straight to 0 instead of being
        // smoothed toward it. A last degree of -1 forces the label to redraw.
        _compassSmoothedHeading=0f;_compassHeadingValid=true;_lastCompassDegree=-1;
        RefreshCompassCalibrationLabel();SavePreferences();
        _log.Msg("QuavaDor Compass north was calibrated for the current level.");
    }
    private void RefreshCompassCalibrationLabel()
    {
        if(_compassCalibrationText==null)return;
        // The label depends only on whether a record exists for the current scene key.
        _compassCalibrationText.text=CompassCalibrationStore.Find(_preferences.CompassCalibrations,_compassSceneKey)==null
            ? "WORLD NORTH"
            : "CALIBRATED FOR THIS LEVEL";
    }
    private static bool TryGetCompassWorldYaw(out float yaw)
    {
        yaw=0f;
        if(Player.Head==null)return false;
        // Flattens the head's forward vector onto the horizontal plane so pitch does not change
        // the heading.
        var forward=Vector3.ProjectOnPlane(Player.Head.forward,Vector3.up);
        // A squared length under .0025 means a horizontal length under .05, which happens when
        // looking almost straight up or down, where yaw is unreliable.
        if(forward.sqrMagnitude<.0025f)return false;
        forward.Normalize();
        // Atan2(x, z) gives 0° along +Z and 90° along +X. For example, forward (1,0,0) gives 90
        // before it is passed through CompassHeadingMath.Normalize.
        yaw=CompassHeadingMath.Normalize(Mathf.Atan2(forward.x,forward.z)*Mathf.Rad2Deg);
        return true;
    }
    private static string NormalizeSceneKey(string value)
    {
        // Null, empty or whitespace-only names all share one key, so those scenes share one
        // calibration.
        if(string.IsNullOrWhiteSpace(value))return "unknown-scene";
        var key=value.Trim();
        // Keys are trimmed and capped at 128 characters; a 200-character name keeps only its first
        // 128.
        return key.Length<=128?key:key[..128];
    }
    private void ShowDownloadsPage()
    {
        if (_root == null || _browser == null || _downloadsPage == null) return;
        _root.SetActive(true); if(_hub!=null)_hub.SetActive(false); _browser.SetActive(true);
        // Every sibling page, including the compass, is switched off before the downloads page is
        // shown, so ActiveVisualPage resolves to it.
        _packPage?.SetActive(false); _detailPage?.SetActive(false); _optionsPage?.SetActive(false); _keyboardPage?.SetActive(false); _deletePage?.SetActive(false); _packOptionsPage?.SetActive(false);_compassPage?.SetActive(false); _downloadsPage.SetActive(true);
        HideWristOsAppPages(null);
        _viewState = AvatarBrowserViewState.Downloads;
        StartHologramProjection();
        UpdatePresentationMode();
        RefreshDownloadsPage();
        RequireInputRearm();
        _log.Msg("QuavaDor download panel opened.");
    }
    private void ShowPackOptionsPage()
    {
        // Requires a current selection; without one the options page is never shown.
        if (_browser == null || _packOptionsPage == null || Selected() == null) return;
        // Records whether the delete flow should return to the pack page. That happens only when
        // browsing in Groups scope with a pack selected.
        _deleteReturnToPackPage = _scope == AvatarBrowseScope.Groups && _selectedPackId.HasValue;
        _packPage?.SetActive(false); _detailPage?.SetActive(false);
        _optionsPage?.SetActive(false); _keyboardPage?.SetActive(false); _deletePage?.SetActive(false);
        _downloadsPage?.SetActive(false);_compassPage?.SetActive(false);
        _packOptionsPage.SetActive(true);HideWristOsAppPages(null);if(_previewShell!=null)_previewShell.SetActive(false);
        _viewState=AvatarBrowserViewState.PackOptions;UpdatePresentationMode();RequireInputRearm();
    }

    private void RefreshDownloadsPage()
    {
        if (_downloadsSummary == null) return;
        // Takes the last six entries of _jobs.Values, listed from the end backward.
        var recent=_jobs.Values.Reverse().Take(6).ToArray();
        if (recent.Length == 0) { _downloadsSummary.text="No downloads yet.\n\nSearch for an avatar pack to start one."; _downloadsSummary.color=new Color(.66f,.78f,.84f,1f); return; }
        _downloadsSummary.text = string.Join("\n", recent.Select(job => {
            // Progress is treated as a 0–1 fraction, rounded and clamped to a percent; for
            // example, .456 gives 46, and 1.2 gives 100.
            int pct=Mathf.Clamp(Mathf.RoundToInt((float)job.Progress*100f),0,100);
            // The state is left-aligned in 11 characters and the percent right-aligned in 3, so
            // the rows line up in columns.
            return $"{job.State.ToString().ToUpperInvariant(),-11}  {pct,3}%   {Readable(job.Mod.Name)}";
        }));
        _downloadsSummary.color=Color.white;
    }
    private void CancelActiveDownload()
    {
        // Only the last job still queued, downloading or verifying is targeted.
        var job=_jobs.Values.LastOrDefault(item=>item.State==DownloadState.Downloading||item.State==DownloadState.Queued||item.State==DownloadState.Verifying);
        if(job==null)return;
        // If the job's mod has a batch, every id in that batch is cancelled; otherwise only this
        // job is cancelled.
        if(_downloadBatches.TryGetValue(job.Mod.Id,out var batch)){foreach(var id in batch)_service.CancelDownload(id);}else _service.CancelDownload(job.Id);
        RefreshDownloadsPage();
    }

    private void CreatePackRow(int index)
    {
        if (_browser == null || _packPage == null || _placeholderTexture == null) return;
        // Rows are spaced 34 units apart from y=50; for example, index 2 gives -18, which becomes
        // -.018 in the button position.
        float y=50f-index*34f;
        // The click lambdas capture index, so each row always opens that slot's pack, whatever
        // content is later drawn into it.
        var button=CreateButton(_browser.transform,_packPage.transform,string.Empty,new Vector3(-.036f,y/1000f,.007f),new Vector3(.228f,.030f,.014f),Surface,() => OpenPackRow(index),1f);
        var image=CreateRawImage(button.Root.transform,$"Pack {index+1} Artwork",new TabletRect(-96,0,26,24),_placeholderTexture,Color.white);
        var name=CreateText(button.Root.transform,string.Empty,new TabletRect(-28,5,104,13),12f,Color.white,TextAlignmentOptions.MidlineLeft,FontStyles.Bold);
        var creator=CreateText(button.Root.transform,string.Empty,new TabletRect(-24,-7,112,10),9f,new Color(.65f,.8f,.86f,1f),TextAlignmentOptions.MidlineLeft,FontStyles.Normal);
        var state=CreateText(button.Root.transform,string.Empty,new TabletRect(78,0,54,18),9f,Cyan,TextAlignmentOptions.MidlineRight,FontStyles.Bold);
        var options=CreateButton(_browser.transform,_packPage.transform,"PACK",new Vector3(.125f,y/1000f,.007f),new Vector3(.052f,.030f,.014f),DimCyan,() => ShowPackOptionsForPack(index),8f);
        // Keeps references to the row's text and artwork so later refreshes can fill them in
        // without rebuilding the buttons.
        _packRows.Add(new PackRow{Button=button,OptionsButton=options,Artwork=image,Name=name,Creator=creator,State=state});
    }
}
