/*
 * Drives LicenseService through the trial, tamper checks, activation, deactivation and weekly
 * revalidation, using an in-memory secret store, a fixed machine, a scripted server that records
 * every call, and a clock that tests move by assigning _now. Tests build fresh services over the
 * same store, so a new service reads what an earlier one saved, as it would after a restart.
 */
using System.Text.Json.Nodes;
using DataLens.Core.Licensing;

namespace DataLens.Tests;

sealed class Secrets : ISecretStore
{
    public readonly Dictionary<string, string> Items = [];
    public string? Get(string key) => Items.GetValueOrDefault(key);
    public void Set(string key, string value) => Items[key] = value;
    public void Remove(string key) => Items.Remove(key);
}

/// <summary>
/// A different id makes the same stored data look as if it sits on another PC.
/// </summary>
sealed class Machine(string id = "machine-a") : IMachineInfo
{
    public string MachineId => id;
    public string MachineName => "Desk PC";
}

/// <summary>The licence server as the tests script it; it never reaches a network.</summary>
sealed class LicenseServer : ILicenseApi
{
    /// <summary>
    /// By default every request throws, so a test that sets no reply sees the server as
    /// unreachable.
    /// </summary>
    public Func<string, (int, JsonObject?)> Reply = _ => throw new HttpRequestException("offline");
    public readonly List<(string Path, Dictionary<string, string> Form)> Calls = [];

    public Task<(int Status, JsonObject? Body)> PostAsync(string path, Dictionary<string, string> form, CancellationToken ct = default)
    {
        Calls.Add((path, form));
        return Task.FromResult(Reply(path));
    }
}

public class LicenseTests
{
    /// <summary>
    /// UTC start time, reached by the service only through the clock lambda in Service.
    /// </summary>
    static readonly DateTime T0 = new(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);
    DateTime _now = T0;
    readonly Secrets _store = new();
    readonly LicenseServer _server = new();

    LicenseService Service(IMachineInfo? machine = null) => new(_store, _server, machine ?? new Machine(), () => _now);

    async Task<LicenseService> Activated()
    {
        _server.Reply = _ => (200, new JsonObject { ["id"] = "inst-1" });
        var l = Service();
        Assert.True((await l.ActivateAsync("  ABCD-1234-WXYZ ")).Ok);
        return l;
    }

    [Fact]
    public void Trial_counts_whole_days_down_and_expires_after_seven()
    {
        var l = Service();
        Assert.Equal(new LicenseState(LicenseKind.Trial, 7), l.State);
        // 3.5 days in leaves 4 days, so a partly used day is not yet taken off; at 7 full days a
        // new service reports Expired.
        _now = T0.AddDays(3.5);
        l.Refresh();
        Assert.Equal(new LicenseState(LicenseKind.Trial, 4), l.State);
        Assert.True(l.IsEntitled());

        _now = T0.AddDays(7);
        var later = Service();
        Assert.Equal(LicenseState.Expired, later.State);
        Assert.False(later.IsEntitled());
    }

    [Fact]
    public void A_clock_set_back_more_than_a_day_locks_the_trial()
    {
        var l = Service();
        _now = T0.AddDays(3);
        l.Refresh();
        // Going half a day back is tolerated, and the count follows the earlier clock. Going 1.5
        // days back from the furthest time seen locks the trial.
        _now = T0.AddDays(2.5);
        l.Refresh();
        Assert.Equal(new LicenseState(LicenseKind.Trial, 5), l.State);
        _now = T0.AddDays(1.5);
        l.Refresh();
        Assert.True(l.IsLocked);
    }

    [Fact]
    public void A_tampered_missing_or_copied_seal_locks_the_trial()
    {
        // Constructing a service writes the trial records into the store, and the snapshot lets
        // each tamper start from them again.
        Service();
        var untouched = new Dictionary<string, string>(_store.Items);
        bool LockedAfter(Action<Dictionary<string, string>> tamper, IMachineInfo? machine = null)
        {
            _store.Items.Clear();
            foreach (var (k, v) in untouched) _store.Items[k] = v;
            tamper(_store.Items);
            return Service(machine).IsLocked;
        }

        Assert.False(LockedAfter(_ => { }));
        // Moving the start 5 days later, dropping the seal, corrupting lastSeen, or reading the
        // store as another machine each fails the seal check and locks the trial.
        Assert.True(LockedAfter(s => s["trialStart"] = (long.Parse(s["trialStart"]) + 5 * 86400).ToString()));
        Assert.True(LockedAfter(s => s.Remove("trialSeal")));
        Assert.True(LockedAfter(s => s["lastSeen"] = "garbage"));
        Assert.True(LockedAfter(_ => { }, new Machine("machine-b")));
    }

    [Fact]
    public async Task Activation_binds_the_key_to_this_machine_and_outlasts_the_trial()
    {
        var l = await Activated();
        Assert.Equal(LicenseState.Licensed, l.State);
        Assert.Equal("••••WXYZ", l.MaskedKey);
        var (path, form) = Assert.Single(_server.Calls);
        Assert.Equal(("activate", "ABCD-1234-WXYZ", "Desk PC"), (path, form["license_key"], form["license_key_instance_name"]));

        // Thirty days on, long past the trial, the trimmed key still holds, but only on the
        // machine that activated it.
        _now = T0.AddDays(30);
        Assert.Equal(LicenseState.Licensed, Service().State);
        Assert.True(Service(new Machine("machine-b")).IsLocked);
    }

    [Fact]
    public async Task Activation_failures_say_why_and_leave_the_trial_running()
    {
        var l = Service();
        // A blank key is refused before any request is sent. A 404 gets a fixed message, a 422
        // passes the server's detail through, and a network failure asks the user to check the
        // connection.
        Assert.Equal("Paste your license key first.", (await l.ActivateAsync("   ")).Message);
        Assert.Empty(_server.Calls);
        _server.Reply = _ => (404, new JsonObject { ["detail"] = "not found" });
        Assert.Equal("That license key isn't valid for DataLens.", (await l.ActivateAsync("KEY")).Message);
        _server.Reply = _ => (422, new JsonObject { ["detail"] = "Activation limit reached" });
        Assert.Equal("Activation limit reached", (await l.ActivateAsync("KEY")).Message);
        _server.Reply = _ => throw new HttpRequestException();
        Assert.Equal("Couldn't reach the license server. Check your connection and try again.", (await l.ActivateAsync("KEY")).Message);
        Assert.Equal(LicenseKind.Trial, l.State.Kind);
        Assert.Null(l.MaskedKey);
    }

    [Fact]
    public async Task Deactivation_keeps_the_key_when_the_server_fails_and_drops_it_once_freed()
    {
        var l = await Activated();
        // A 500 keeps the key. A 404 counts as already freed and restores the trial with its
        // original 7 days, since the clock has not moved.
        _server.Reply = _ => (500, null);
        Assert.False((await l.DeactivateAsync()).Ok);
        Assert.Equal(LicenseState.Licensed, l.State);

        _server.Reply = _ => (404, null);
        Assert.True((await l.DeactivateAsync()).Ok);
        Assert.Equal(new LicenseState(LicenseKind.Trial, 7), l.State);
        Assert.Equal(("deactivate", "inst-1"), (_server.Calls[^1].Path, _server.Calls[^1].Form["license_key_instance_id"]));
    }

    [Fact]
    public async Task Weekly_revalidation_wipes_the_key_only_on_a_definite_no()
    {
        var l = await Activated();
        // Exactly seven days after activation no check is made; by eight days a check is due.
        _now = T0.AddDays(7);
        await l.RevalidateIfDueAsync();
        Assert.Single(_server.Calls);

        _now = T0.AddDays(8);
        // None of these replies is a definite answer, so each one leaves the licence in place.
        foreach (var reply in new Func<string, (int, JsonObject?)>[]
                 { _ => throw new HttpRequestException(), _ => (500, null), _ => (200, new JsonObject()), _ => (200, new JsonObject { ["valid"] = "yes" }) })
        {
            _server.Reply = reply;
            await l.RevalidateIfDueAsync();
            Assert.Equal(LicenseState.Licensed, l.State);
        }

        _server.Reply = _ => (200, new JsonObject { ["valid"] = true });
        // A successful check resets the due date, so an immediate second call sends no request.
        await l.RevalidateIfDueAsync();
        var calls = _server.Calls.Count;
        await l.RevalidateIfDueAsync();
        Assert.Equal(calls, _server.Calls.Count);

        // Eight days after that check, valid false wipes the key, and with the trial long over the
        // state is Expired.
        _now = T0.AddDays(16);
        _server.Reply = _ => (200, new JsonObject { ["valid"] = false });
        await l.RevalidateIfDueAsync();
        Assert.Equal(LicenseState.Expired, l.State);
        Assert.Null(l.MaskedKey);
    }
}
