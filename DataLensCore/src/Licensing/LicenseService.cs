/*
 * Decides whether the app runs licensed, in trial or locked, keeping every value in a secret store
 * and tagging values with an HMAC keyed from the machine id, so edited or copied values fail to
 * match. Refresh recomputes State from storage and raises Changed. The constructor calls it once,
 * and activation, deactivation and a rejecting revalidation call it again after changing the
 * stored key. The trial counts whole days from a sealed start time, and a sealed high-water mark
 * of seen time locks the app when the clock moves back.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace DataLens.Core.Licensing;

/// <summary>
/// DaysLeft is only meaningful for Trial; the static members build a fresh value on each read.
/// </summary>
public readonly record struct LicenseState(LicenseKind Kind, int DaysLeft = 0)
{
    public static LicenseState Licensed => new(LicenseKind.Licensed);
    public static LicenseState Expired => new(LicenseKind.Expired);
}

public sealed record ActivationResult(bool Ok, string? Message);

public sealed class LicenseService
{
    public const string Api = "https://live.dodopayments.com";
    public const string ProductId = "pdt_PRODUCT_ID_PLACEHOLDER";
    public const int TrialDays = 7;
    public static readonly Uri BuyUrl = new("https://elneria.com/datalens");
    public static readonly Uri PortalUrl = new("https://customer.dodopayments.com");

    /// <summary>
    /// Forget removes the key, instance, check-time and seal items together; the trial and
    /// last-seen items are never removed here, so a deactivated install resumes its old trial
    /// clock.
    /// </summary>
    private const string KeyItem = "dodoKey";
    private const string InstanceItem = "dodoInstance";
    private const string CheckedItem = "dodoChecked";
    private const string SealItem = "dodoSeal";
    private const string TrialItem = "trialStart";
    private const string SeenItem = "lastSeen";
    private const string TrialSealItem = "trialSeal";

    private readonly ISecretStore _s;
    private readonly ILicenseApi _api;
    private readonly IMachineInfo _m;
    private readonly Func<DateTime> _now;

    /// <summary>
    /// Placeholder until the constructor's Refresh replaces it from storage.
    /// </summary>
    public LicenseState State { get; private set; } = new(LicenseKind.Trial, TrialDays);
    public string? MaskedKey { get; private set; }
    public event Action? Changed;

    public LicenseService(ISecretStore store, ILicenseApi api, IMachineInfo machine, Func<DateTime>? now = null)
    {
        _s = store;
        _api = api;
        _m = machine;
        _now = now ?? (() => DateTime.UtcNow);
        // Runs before any handler can subscribe, so this first Changed reaches no one.
        Refresh();
    }

    // Machine-bound HMAC, so a copied key under another machine id never validates.
    private string Seal(params string[] parts)
    {
        // Parts are joined with the unit separator so ("ab","c") and ("a","bc") seal differently;
        // the output is hex text.
        byte[] key = SHA256.HashData(Encoding.UTF8.GetBytes("DataLens/seal/v1/" + _m.MachineId));
        return Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(string.Join('\u001F', parts))));
    }

    /// <summary>
    /// A missing value never matches, and different lengths compare false.
    /// </summary>
    private static bool Same(string? a, string b) => a is not null && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    /// <summary>Whether a key AND instance id are stored together with a valid seal.</summary>
    private bool HasValidLicense(out string key)
    {
        // The out key is filled even when the check fails, as an empty string if nothing is
        // stored.
        key = _s.Get(KeyItem) ?? "";
        string? instance = _s.Get(InstanceItem);
        return key.Length > 0 && !string.IsNullOrEmpty(instance)
               && Same(_s.Get(SealItem), Seal(key, instance!));
    }

    private DateTime TrialStart()
    {
        string? val = _s.Get(TrialItem);
        // The seal covers the stored text itself, so any edit to the number fails the check.
        if (val is not null && long.TryParse(val, out long n) && Same(_s.Get(TrialSealItem), Seal("trial", val)))
            return DateTimeOffset.FromUnixTimeSeconds(n).UtcDateTime;
        if (val is not null)
            return DateTime.MinValue; // present but unsealed/garbled: leave it so Refresh() locks
        // First run only: records now as the start and seals it.
        DateTime now = _now();
        string s = new DateTimeOffset(now).ToUnixTimeSeconds().ToString();
        _s.Set(TrialItem, s);
        _s.Set(TrialSealItem, Seal("trial", s));
        return now;
    }

    public void Refresh()
    {
        // The licensed path returns early and leaves the trial and last-seen items untouched.
        if (HasValidLicense(out string key))
        {
            MaskedKey = Mask(key);
            State = LicenseState.Licensed;
            Changed?.Invoke();
            return;
        }
        MaskedKey = null;

        DateTime now = _now();
        DateTime start = TrialStart();

        // Clock-rollback guard: only ever compare against the highest UTC time we've seen.
        bool rolledBack = false;
        string? seenRaw = _s.Get(SeenItem);
        if (seenRaw is not null)
        {
            // Stored as "seconds:seal". With the mark at noon on day 10, a now of 11:00 on day 9
            // is before noon on day 9 and counts as rollback; the mark only moves forward.
            var parts = seenRaw.Split(':');
            if (parts.Length == 2 && long.TryParse(parts[0], out long stamped) && Same(parts[1], Seal("seen", parts[0])))
            {
                DateTime max = DateTimeOffset.FromUnixTimeSeconds(stamped).UtcDateTime;
                rolledBack = now < max.AddDays(-1); // 1 day tolerance
                if (now > max)
                    SaveSeen(now);
            }
            else
            {
                rolledBack = true; // tampered / garbage => don't trust the clock
            }
        }
        else
        {
            SaveSeen(now);
        }

        // Whole days since trial start.
        int elapsed = (int)Math.Floor((now - start).TotalDays);
        int left = TrialDays - Math.Max(0, elapsed);

        State = rolledBack || left <= 0 ? LicenseState.Expired : new LicenseState(LicenseKind.Trial, left);
        Changed?.Invoke();
    }

    private void SaveSeen(DateTime now)
    {
        string s = new DateTimeOffset(now).ToUnixTimeSeconds().ToString();
        _s.Set(SeenItem, s + ":" + Seal("seen", s));
    }

    public bool IsLocked => State.Kind == LicenseKind.Expired;

    /// <summary>True when background collection may run (active license or live trial).</summary>
    public bool IsEntitled()
    {
        // Rereads storage, so removing the stored key revokes entitlement before the next Refresh.
        if (State.Kind == LicenseKind.Licensed) return HasValidLicense(out _);
        return State.Kind == LicenseKind.Trial;
    }

    /// <summary>v5 activate, bound to this machine. Trims, rejects an empty key.</summary>
    public async Task<ActivationResult> ActivateAsync(string raw, System.Threading.CancellationToken ct = default)
    {
        string key = raw.Trim();
        if (key.Length == 0) return new ActivationResult(false, "Paste your license key first.");
        var body = new Dictionary<string, string>
        {
            ["license_key"] = key,
            ["license_key_instance_name"] = _m.MachineName
        };
        JsonObject? json;
        int status;
        try
        {
            (status, json) = await _api.PostAsync("activate", body, ct);
        }
        catch
        {
            return new ActivationResult(false, "Couldn't reach the license server. Check your connection and try again.");
        }
        if (status != 200)
        {
            // v5 returns 404 for an unknown key and also when the key does not apply to
            // this business/product, so the message has to cover both.
            string? detail = json?["detail"]?.GetValue<string>();
            return new ActivationResult(false,
                status == 404 ? "That license key isn't valid for DataLens."
                : detail is not null ? detail
                : "That license key isn't valid for DataLens.");
        }
        string instance = json?["id"]?.GetValue<string>() ?? "";
        // Store also stamps the check time, so the first revalidation waits seven days from
        // activation.
        Store(key, instance);
        Refresh();
        return new ActivationResult(true, null);
    }

    private void Store(string key, string instance)
    {
        _s.Set(KeyItem, key);
        _s.Set(InstanceItem, instance);
        _s.Set(SealItem, Seal(key, instance));
        _s.Set(CheckedItem, new DateTimeOffset(_now()).ToUnixTimeSeconds().ToString());
    }

    private void Forget()
    {
        foreach (string item in new[] { KeyItem, InstanceItem, CheckedItem, SealItem })
            _s.Remove(item);
    }

    public async Task<ActivationResult> DeactivateAsync(System.Threading.CancellationToken ct = default)
    {
        string? key = _s.Get(KeyItem), instance = _s.Get(InstanceItem);
        // Nothing stored means nothing to free, so it reports success without a network call.
        if (key is null || instance is null) return new ActivationResult(true, null);
        try
        {
            var (status, _) = await _api.PostAsync("deactivate", new() { ["license_key"] = key, ["license_key_instance_id"] = instance }, ct);
            // 200/201 = freed an activation. 403/404 = already gone / does not apply -> treat as done.
            // Anything else keeps the stored key and reports failure.
            if (status is not (200 or 201 or 403 or 404))
                return new ActivationResult(false, "Could not deactivate. Check your connection and try again.");
        }
        catch
        {
            return new ActivationResult(false, "Could not deactivate. Check your connection and try again.");
        }
        // Reached only for an accepted status; Refresh then falls back to the trial evaluation.
        Forget();
        Refresh();
        return new ActivationResult(true, null);
    }

    /// <summary>Weekly revalidation. Only wipes the key on a definite rejection;
    /// transport / 5xx / timeout / malformed keeps it, resets nothing, throws nothing.</summary>
    public async Task RevalidateIfDueAsync(System.Threading.CancellationToken ct = default)
    {
        if (!HasValidLicense(out string key)) return;
        string instance = _s.Get(InstanceItem)!;
        string? lastRaw = _s.Get(CheckedItem);
        // An unreadable check time becomes MinValue, which makes the check due at once.
        DateTime last = long.TryParse(lastRaw, out long n)
            ? DateTimeOffset.FromUnixTimeSeconds(n).UtcDateTime
            : DateTime.MinValue;
        if ((_now() - last).TotalDays <= 7) return;

        try
        {
            var (status, json) = await _api.PostAsync("validate", new()
            {
                ["license_key"] = key,
                ["license_key_instance_id"] = instance
            }, ct);

            // A non-200 status or a body without "valid" gives no verdict and changes nothing.
            JsonNode? valid = status == 200 ? json?["valid"] : null;
            if (valid is null) return; // no verdict: keep, retry later

            // A non-boolean "valid" throws here and is swallowed by the catch below, keeping the
            // key.
            if (valid.GetValue<bool>())
            {
                _s.Set(CheckedItem, new DateTimeOffset(_now()).ToUnixTimeSeconds().ToString());
                return;
            }
            Forget();
            Refresh();
        }
        catch { } // transport error / malformed -> leave the key alone, check again later
    }

    /// <summary>
    /// Keys of eight characters or fewer show only dots; "ABCD-1234-WXYZ" shows "••••WXYZ".
    /// </summary>
    private static string Mask(string key) => key.Length <= 8 ? "••••" : "••••" + key[^4..];
}
