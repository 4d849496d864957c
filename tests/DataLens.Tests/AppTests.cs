/*
 * Checks that demo data fills an in-memory usage store in the shape the pages query, and that
 * Prefs round-trip through the folder named by DATALENS_DATA.
 */
using DataLens.App.State;
using DataLens.Core.Data;

namespace DataLens.Tests;

public class AppTests
{
    [Fact]
    public void Demo_data_fills_the_usage_store_that_the_pages_read()
    {
        using var db = new UsageDb(":memory:");
        DemoData.Seed(db);

        Assert.Equal(["Coffee Shop", "Home Wi-Fi", "Office"], db.Networks().Select(n => n.Ssid).Order());
        var apps = db.Apps(null, Period.Month);
        Assert.Contains(apps, a => a.Name == "Google Chrome");
        var (down, up) = db.Totals(null, Period.Month.Start(DateTime.Now));
        // The month's totals must equal the sum of the per-app totals, so every seeded byte
        // belongs to some app.
        Assert.Equal(down + up, apps.Sum(a => a.Total));
        var week = db.Series(null, Period.Week);
        // Eight points: the seven days before today plus today.
        Assert.Equal(8, week.Count);
        Assert.All(week, p => Assert.True(p.Total > 0));
        Assert.Single(db.StorageHistory());
    }

    [Fact]
    public void Prefs_are_saved_to_and_loaded_from_the_data_folder()
    {
        var dir = Directory.CreateTempSubdirectory("datalens-").FullName;
        var old = Environment.GetEnvironmentVariable("DATALENS_DATA");
        Environment.SetEnvironmentVariable("DATALENS_DATA", dir);
        try
        {
            Assert.True(Prefs.Load().CloseToTray);
            new Prefs { MonthlyCapGB = 250, Onboarded = true, UseSsd = false }.Save();
            var p = Prefs.Load();
            Assert.Equal((250d, true, false, true), (p.MonthlyCapGB, p.Onboarded, p.UseSsd, p.UseNetwork));

            // An ephemeral Prefs is not written, so the earlier 250 survives. A corrupt file then
            // loads as defaults, with a cap of 0.
            new Prefs { Ephemeral = true, MonthlyCapGB = 1 }.Save();
            Assert.Equal(250, Prefs.Load().MonthlyCapGB);
            File.WriteAllText(Path.Combine(dir, "prefs.json"), "{ not json");
            Assert.Equal(0, Prefs.Load().MonthlyCapGB);
        }
        finally
        {
            // The variable is process-wide, so it is restored even when an assert fails.
            Environment.SetEnvironmentVariable("DATALENS_DATA", old);
            Directory.Delete(dir, true);
        }
    }
}
