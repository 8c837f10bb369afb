// Another mod as it uses the SDK: when QUAVADOR_SDK_CLIENT is set it registers a wrist app with
// every control kind and prints what its callbacks receive; its BoneMenu page (legacy controls of
// each kind) asks the SDK to notify, open the app, report runtime info, publish and dispose.
using BoneLib.BoneMenu;
using MelonLoader;
using QuavaDor.SDK;
using UnityEngine;

[assembly: MelonInfo(typeof(SdkClientMod.ClientMod), "Lantern", "1.2.0", "Test Author")]

namespace SdkClientMod;

public enum Beam { Narrow, Wide, Flood }

public sealed class ClientMod : MelonMod
{
    private bool _glow;
    private double _level = 5;
    private int _mode;
    private string _name = string.Empty;
    private QuavaDorColorValue _tint = QuavaDorColorValue.Cyan;
    private QuavaDorApp _app = null!;

    private void Say(string text) => LoggerInstance.Msg(text);

    public override void OnInitializeMelon()
    {
        if (Environment.GetEnvironmentVariable("QUAVADOR_SDK_CLIENT") == null) return;
        QuavaDorApi.RuntimeChanged += info => Say("runtime changed: " + info);
        _app = QuavaDorApi.RegisterApp("lantern.tools", "Lantern", "Test Author", "1.2.0", "Lights", "LAN");
        var root = _app.Root;
        root.AddButton("ping", "PING", () => Say("button pressed"));
        root.AddToggle("glow", "GLOW", () => _glow, value => Say("toggle " + (_glow = value)));
        root.AddSlider("level", "LEVEL", 0, 10, 1, () => _level, value => Say("slider " + (_level = value)));
        root.AddChoice("mode", "MODE", new[] { "Warm", "Cold", "Party" }, () => _mode, value => Say("choice " + (_mode = value)));
        var more = root.AddPage("more", "MORE LIGHTS");
        more.AddText("name", "NAME", () => _name, value => Say("text " + (_name = value)));
        more.AddColor("tint", "TINT", () => _tint, value => Say("colour " + (_tint = value).Hex));
        more.AddLabel("state", "STATE", () => $"{_level:0} {(_glow ? "lit" : "dark")}");

        var page = Page.Root.CreatePage("Lantern Tools", Color.white);
        page.CreateBool("Legacy glow", Color.white, false, value => Say("legacy bool " + value));
        page.CreateInt("Legacy count", Color.white, 3, 1, 0, 5, value => Say("legacy int " + value));
        page.CreateFloat("Legacy range", Color.white, 1.5f, 0.5f, 0f, 3f, value => Say("legacy float " + value));
        page.CreateEnum("Legacy beam", Color.white, Beam.Narrow, value => Say("legacy enum " + value));
        page.CreateString("Legacy label", Color.white, "", value => Say("legacy string " + value));
        page.CreatePage("Legacy extras", Color.white).CreateFunction("Legacy flash", Color.white, () => Say("legacy function"));
        page.CreateFunction("Notify", Color.white, () => QuavaDorApi.Notify(" lantern.tools ", "Lantern lit", QuavaDorNotificationKind.Success));
        page.CreateFunction("Open app", Color.white, () => QuavaDorApi.OpenApp("LANTERN.TOOLS"));
        page.CreateFunction("Runtime", Color.white, () => Say("runtime: " + QuavaDorApi.Runtime));
        page.CreateFunction("Publish", Color.white, () => _app.PublishToCommunity(new(QuavaDorCommunityCategory.Utility, " Lights for every level ", Tags: new[] { "light", "LIGHT" })));
        page.CreateFunction("Dispose", Color.white, () => { _app.Dispose(); Say("apps " + QuavaDorApi.RegisteredAppCount); });
    }
}
