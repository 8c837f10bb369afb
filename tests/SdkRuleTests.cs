/*
 * Calls QuavaDorApi in-process to pin down the SDK's validation: app ids and names, control ids
 * within a page, how slider, choice and colour controls step, and how community profiles are
 * normalised. Each test registers its own fixed id and disposes the app with using, because a
 * registered id blocks a second registration until it is freed.
 */
using QuavaDor.SDK;

namespace TeldeTec.Tests;

// The SDK's own rules, called in-process as another mod calls them.
public class SdkRuleTests
{
    [Fact]
    public void App_ids_are_validated_unique_ignoring_case_and_freed_only_by_their_own_app()
    {
        // A space in the id is rejected, and a 49-character name is out of range.
        Assert.Throws<ArgumentException>(() => QuavaDorApi.RegisterApp("rule app", "Rule", "Me", "1"));
        Assert.Throws<ArgumentOutOfRangeException>(() => QuavaDorApi.RegisterApp("rule.app", new string('n', 49), "Me", "1"));

        var first = QuavaDorApi.RegisterApp("rule.app", "Rule", "Me", "1");
        Assert.Throws<InvalidOperationException>(() => QuavaDorApi.RegisterApp("RULE.APP", "Rule", "Me", "1"));
        first.Dispose();
        using var second = QuavaDorApi.RegisterApp("RULE.APP", "Rule", "Me", "1");
        // Disposing the old handle a second time must leave second registered, which the Single
        // lookup below checks.
        first.Dispose();

        Assert.Same(second, QuavaDorApi.GetRegisteredApps().Single(app => app.Id == "RULE.APP"));
        second.Root.AddButton("Go", "GO", () => { });
        // Control ids clash regardless of case, so go after Go throws.
        Assert.Throws<InvalidOperationException>(() => second.Root.AddButton("go", "GO", () => { }));
    }

    [Fact]
    public void Steps_clamp_sliders_and_wrap_choices_and_palettes()
    {
        using var app = QuavaDorApi.RegisterApp("rule.steps", "Steps", "Me", "1");
        double level = 9;
        int index = 0;
        var colour = new QuavaDorColorValue(1, 2, 3);
        var slider = app.Root.AddSlider("level", "LEVEL", 0, 10, 3, () => level, value => level = value);
        var choice = app.Root.AddChoice("mode", "MODE", new[] { "A", " ", "B", "C" }, () => index, value => index = value);
        var tint = app.Root.AddColor("tint", "TINT", () => colour, value => colour = value);

        slider.Adjust(5);
        choice.Adjust(-1);
        tint.Adjust(1);
        // Slider 9 plus 5 clamps to the maximum 10, choice 0 minus 1 wraps to 2, and the custom
        // colour (1, 2, 3) stepped forward lands on Graphite.
        Assert.Equal((10d, 2, QuavaDorColorValue.Graphite), (level, index, colour));

        colour = new QuavaDorColorValue(1, 2, 3);
        tint.Adjust(-1);
        // Stepped back, the same custom colour lands on Amber instead.
        Assert.Equal(QuavaDorColorValue.Amber, colour);
        // A slider whose minimum equals its maximum is refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => app.Root.AddSlider("flat", "FLAT", 1, 1, 1, () => 1, _ => { }));
    }

    [Fact]
    public void Community_profiles_are_trimmed_and_their_tags_deduplicated_and_limited()
    {
        using var app = QuavaDorApi.RegisterApp("rule.community", "Community", "Me", "1");

        // Summary and tags are trimmed, and CHAT is dropped as a duplicate of chat regardless of
        // case, keeping the first spelling.
        app.PublishToCommunity(new(QuavaDorCommunityCategory.Social, " Meet people ", Tags: new[] { "chat ", "CHAT", "voice" }));
        Assert.Equal("Meet people", app.Community!.Summary);
        Assert.Equal(new[] { "chat", "voice" }, app.Community.Tags);

        // Nine distinct tags are over the limit and make publishing throw.
        var tooMany = Enumerable.Range(0, 9).Select(i => "t" + i).ToArray();
        Assert.Throws<ArgumentOutOfRangeException>(() => app.PublishToCommunity(new(QuavaDorCommunityCategory.Social, "x", Tags: tooMany)));
    }
}
