/*
 * Works out the license state from the stored key and uses it to decide which features are
 * allowed. Evaluate loads the key through LicenseStore, verifies it against the public key, and
 * then checks the edition, the machine binding and the expiry in that order. The first check that
 * fails becomes the returned LicenseStatus. Check and CheckSize call Evaluate again on each use,
 * so they follow the stored key and the injected clock. Activate runs the same checks before
 * saving a key, and RemoveKey clears both stored values.
 */
using System;
using System.Linq;
using A;

namespace WellaRio.License;

public sealed class LicenseManager
{
    /// <summary>Days before expiry from which a license counts as expiring.</summary>
    public const int ExpiringSoonDays = 30;

    public const string RenewUrl = "https://licensing.example/";

    /// <summary>Pro edition is capped at 500 GB.</summary>
    public const long ProSizeLimitBytes = 536870912000L;

    private readonly LicenseStore _store;
    private readonly byte[] _publicKey;
    /// <summary>
    /// Only the date part of this clock is used, so by default expiry is judged by the local
    /// calendar day.
    /// </summary>
    private readonly Func<DateTime> _now;
    private readonly string _machineId;

    public LicenseManager(LicenseStore store, byte[]? publicKeySpki = null, Func<DateTime>? now = null, string? machineId = null)
    {
        _store = store;
        // If no key is passed in, the built-in default key bytes are used.
        _publicKey = publicKeySpki ?? Azm.aF.C;
        _now = now ?? (() => DateTime.Now);
        _machineId = machineId ?? WellaRio.License.MachineId.Current;
    }

    public string MachineId => _machineId;

    public LicenseStatus Evaluate()
    {
        var today = DateOnly.FromDateTime(_now());
        var key = _store.LoadKey();
        if (key is null)
            return Status(LicenseState.Free, Edition.Trial, null, null, Azm.aB.A);

        var payload = LicenseKey.Verify(key, _publicKey);
        if (payload is null || payload.EditionValue == Edition.Trial)
            return Status(LicenseState.Invalid, Edition.Trial, null, null, Azm.aC.A);
        // The key must list this machine's id. The comparison ignores case.
        if (!payload.Machines.Contains(MachineId, StringComparer.OrdinalIgnoreCase))
            return Status(LicenseState.Invalid, payload.EditionValue, payload, null, Azm.aD.A + MachineId + Azm.aE.B);

        if (payload.ExpiryDate is not { } expiry)
            return Status(LicenseState.Invalid, payload.EditionValue, payload, null, Azm.aZ.A);

        // Whole calendar days until expiry: an expiry 10 days ahead gives 10, which is within
        // ExpiringSoonDays, so the state is Expiring. An expiry of today gives 0, which is still
        // Expiring, not Expired.
        var days = expiry.DayNumber - today.DayNumber;
        if (days < 0)
            return Status(LicenseState.Expired, payload.EditionValue, payload, days, Azm.aF.A + expiry.ToString(Azm.aZ.B) + Azm.aE.C);

        var state = days <= ExpiringSoonDays ? LicenseState.Expiring : LicenseState.Active;
        var message = days > ExpiringSoonDays
            ? Azm.aH.A + expiry.ToString(Azm.aZ.B) + Azm.aE.D
            : Azm.aI.A + days + Azm.aJ.A + expiry.ToString(Azm.aZ.B) + Azm.aE.D;
        return Status(state, payload.EditionValue, payload, days, message);
    }

    /// <summary>
    /// The flag is true only for Enterprise, and the count is 5 for Enterprise, 1 for Pro and 0 for
    /// any other edition. A null payload leaves all key details null.
    /// </summary>
    private LicenseStatus Status(LicenseState state, Edition edition, LicensePayload? p, int? daysLeft, string message) => new(
        state, edition, p?.Name, p?.Company, p?.ExpiryDate, daysLeft, MachineId, p?.LicenseId,
        edition == Edition.Enterprise, edition switch
        {
            Edition.Enterprise => 5,
            Edition.Pro => 1,
            _ => 0,
        }, message);

    /// <summary>Whether a feature may be used under the current license.</summary>
    public (bool Ok, string Message) Check(Feature f)
    {
        var s = Evaluate();
        // ViewData and SaveLocalData are allowed under any state, and SaveRecoveredData needs
        // IsLicensed. Every other feature is refused, and an Invalid state passes its evaluation
        // message through.
        return f switch
        {
            Feature.ViewData or Feature.SaveLocalData => (true, Azm.aK.A),
            Feature.SaveRecoveredData when s.IsLicensed => (true, Azm.aK.A),
            _ => s.State switch
            {
                LicenseState.Expired => (false, Azm.aL.A),
                LicenseState.Invalid => (false, s.Message),
                _ => (false, Azm.aM.A),
            },
        };
    }

    /// <summary>Pro edition is capped at 500 GB.</summary>
    public (bool Ok, string Message) CheckSize(long bytes)
    {
        var s = Evaluate();
        // Only a licensed Pro edition is capped, at 500 × 1,073,741,824 bytes. For example, 600 GB
        // is refused on Pro but allowed on Enterprise or without a license.
        if (!s.IsLicensed || s.Edition != Edition.Pro || bytes <= ProSizeLimitBytes)
            return (true, Azm.aK.A);
        return (false, Azm.aN.A);
    }

    /// <summary>Verify and store. Returns a user-facing error, or null on success.</summary>
    public string? Activate(string key)
    {
        var payload = LicenseKey.Verify(key, _publicKey);
        if (payload is null) return Azm.aO.A;
        if (payload.EditionValue == Edition.Trial) return Azm.aP.A;
        if (!payload.Machines.Contains(MachineId, StringComparer.OrdinalIgnoreCase))
            return Azm.aQ.A + MachineId + Azm.aE.D;
        // An expiry equal to today is accepted; only earlier dates are rejected. This matches
        // Evaluate, where 0 days left counts as Expiring.
        if (payload.ExpiryDate is not { } expiry || expiry < DateOnly.FromDateTime(_now()))
            return Azm.aR.A;
        // The trimmed key is what Evaluate later loads and verifies.
        _store.SaveKey(key.Trim());
        return null;
    }

    public void RemoveKey()
    {
        // With no key file left, Evaluate reports Free.
        _store.DeleteKey();
        _store.DeletePurchaseCode();
    }

    public string? PurchaseCode => _store.LoadPurchaseCode();

    /// <summary>
    /// The code is stored trimmed and upper-cased, so codes that differ only in case or spacing are
    /// stored the same way.
    /// </summary>
    public void RememberPurchaseCode(string code) => _store.SavePurchaseCode(code.Trim().ToUpperInvariant());
}
