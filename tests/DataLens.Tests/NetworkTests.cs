/*
 * Checks how attribution ids become readable names, how LiveMonitor turns adapter counters and
 * injected samples into speeds, and how per-app speeds are capped to adapter totals.
 */
using DataLens.Platform.Network;

namespace DataLens.Tests;

public class NetworkTests
{
    [Fact]
    public void AppNamer_turns_attribution_ids_into_names_people_read()
    {
        var n = new AppNamer();
        // The underscore suffix goes, dots become spaces and joined words are split, while some
        // leading segments are dropped. A supplied display name wins, and a blank id with no name
        // counts as system traffic.
        Assert.Equal("Shell Taskbar Hydration", n.Name("MicrosoftWindows.Shell.Taskbar.Hydration_cw5n1h2txyewy", null));
        Assert.Equal("Netflix", n.Name("4DF9E0F8.Netflix_mcm4njqhnhss8", null));
        Assert.Equal("Contoso Photo Editor", n.Name("Contoso.PhotoEditor_1.2.3.4_x64__abc", null));
        Assert.Equal("File Explorer", n.Name("Microsoft.Windows.Explorer", "File Explorer"));
        Assert.Equal("Spotify", n.Name(null, "Spotify"));
        Assert.Equal("System and Windows Update", n.Name(" ", null));
    }

    [Fact]
    public void LiveMonitor_steps_count_only_counters_that_grew_on_adapters_seen_before()
    {
        var m = new LiveMonitor();
        // The first step only records a baseline, and eth shrinking from 50 to 40 adds nothing.
        // When eth returns after missing a step, its 60 is a new baseline, so only the later rise
        // of 10 counts.
        Assert.Equal((0L, 0L), m.Step([("wifi", 100, 10), ("eth", 50, 5)]));
        Assert.Equal((200L, 20L), m.Step([("wifi", 300, 30), ("eth", 40, 5)]));
        Assert.Equal((100L, 10L), m.Step([("wifi", 400, 40)]));
        Assert.Equal((100L, 10L), m.Step([("wifi", 500, 50), ("eth", 60, 6)]));
        Assert.Equal((10L, 1L), m.Step([("wifi", 500, 50), ("eth", 70, 7)]));
    }

    [Fact]
    public void Injected_seconds_move_speed_peaks_session_and_the_three_minute_history()
    {
        var m = new LiveMonitor();
        var updates = 0;
        m.Updated += () => updates++;
        m.Inject(1000.7, 100);
        m.Inject(500, 300);
        // Down and Up hold the latest sample and the peaks hold the largest; session sums are
        // whole bytes, so 1500.7 becomes 1500.
        Assert.Equal((500d, 300d, 1000.7, 300d), (m.Down, m.Up, m.PeakDown, m.PeakUp));
        Assert.Equal((1500L, 400L), (m.SessionDown, m.SessionUp));
        Assert.Equal(2, updates);

        for (var i = 0; i < 200; i++) m.Inject(i, 0);
        Assert.Equal(180, m.History.Count);
        Assert.Equal(199, m.History[^1].Down);
    }

    [Fact]
    public void CapToTotals_scales_app_speeds_down_to_what_the_adapters_measured()
    {
        // Downloads total 300 against 150 measured, so both halve. Uploads total 20, under 40, and
        // stay as they are, and zero measured totals zero every app.
        var capped = AppSpeedMonitor.CapToTotals([new("Chrome", 200, 10), new("Zoom", 100, 10)], 150, 40);
        Assert.Equal([new AppSpeed("Chrome", 100, 10), new AppSpeed("Zoom", 50, 10)], capped);
        Assert.Equal([new AppSpeed("Chrome", 0, 0)], AppSpeedMonitor.CapToTotals([new("Chrome", 200, 10)], 0, 0));
    }
}
