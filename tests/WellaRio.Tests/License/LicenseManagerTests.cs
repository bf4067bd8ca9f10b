/*
 * Exercises LicenseManager with keys signed by a P-256 key pair made for each test, a frozen clock
 * and a fixed machine id, so the expiry and machine checks give the same answer on every run. Keys
 * reach the store in two ways. Activate checks a key before saving it. Stored writes the key raw
 * and then evaluates it, which shows how the manager treats a key it finds already saved. The
 * state reached (Free, Active, Expiring, Expired or Invalid) decides whether Check allows saving
 * recovered data.
 */
using System.Security.Cryptography;
using WellaRio.License;
using Xunit;

namespace WellaRio.Tests.License;

/// <summary>
/// LicenseManager with the test's own key pair, a fixed clock and a fixed machine id; the store
/// lives in a temp folder.
/// </summary>
public sealed class LicenseManagerTests : IDisposable
{
    /// <summary>
    /// Every expiry in these tests is derived from this fixed instant through Today, so DaysLeft
    /// comes out exact.
    /// </summary>
    private static readonly DateTime Now = new(2030, 1, 15, 10, 0, 0);
    private static readonly DateOnly Today = DateOnly.FromDateTime(Now);
    private static readonly string Machine = MachineId.Format("test-machine");

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own signer and folder, and
    /// Dispose removes both.
    /// </summary>
    private readonly ECDsa _signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "wellario-license-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        _signer.Dispose();
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    /// <summary>
    /// The manager receives the public half of _signer in SubjectPublicKeyInfo form, so keys signed
    /// by _signer verify and keys from any other signer do not.
    /// </summary>
    private LicenseManager Manager() => new(new LicenseStore(_folder), _signer.ExportSubjectPublicKeyInfo(), () => Now, Machine);

    /// <summary>
    /// The expiry is written as yyyy-MM-dd with Today plus daysLeft, so daysLeft 0 expires on the
    /// frozen day itself. The key lists a single machine, which is this one unless another is
    /// passed.
    /// </summary>
    private string Key(int daysLeft = 365, string edition = "Pro", string? machine = null, ECDsa? signer = null) =>
        LicenseKey.Sign(new LicensePayload
        {
            LicenseId = "L-1",
            Edition = edition,
            Name = "Ada",
            Expires = Today.AddDays(daysLeft).ToString("yyyy-MM-dd"),
            Machines = [machine ?? Machine],
        }, signer ?? _signer);

    /// <summary>Puts a key in the store without Activate's checks, as an older install would have left it.</summary>
    private LicenseStatus Stored(string key)
    {
        new LicenseStore(_folder).SaveKey(key);
        return Manager().Evaluate();
    }

    [Fact]
    public void NoKeyIsFreeAndRefusesSavingRecoveredData()
    {
        var manager = Manager();
        var status = manager.Evaluate();

        Assert.Equal(LicenseState.Free, status.State);
        Assert.False(status.IsLicensed);
        Assert.True(manager.Check(Feature.ViewData).Ok);
        Assert.False(manager.Check(Feature.SaveRecoveredData).Ok);
    }

    [Fact]
    public void GoodKeyIsActivatedStoredAndReEvaluated()
    {
        // Spaces before the key and a newline after it are accepted, so Activate trims the text
        // before checking it.
        var error = Manager().Activate("  " + Key(edition: "Enterprise") + "\n");
        Assert.Null(error);

        // A new manager reads the stored key again.
        var manager = Manager();
        var status = manager.Evaluate();
        Assert.Equal(LicenseState.Active, status.State);
        Assert.Equal(Edition.Enterprise, status.Edition);
        Assert.Equal("Ada", status.LicensedTo);
        Assert.Equal(365, status.DaysLeft);
        Assert.True(manager.Check(Feature.SaveRecoveredData).Ok);
    }

    /// <summary>
    /// The boundaries are: 31 days left is Active, 30 down to 0 is Expiring but still licensed, and
    /// -1 is Expired and refused.
    /// </summary>
    [Theory]
    [InlineData(31, LicenseState.Active, true)]
    [InlineData(30, LicenseState.Expiring, true)]
    [InlineData(0, LicenseState.Expiring, true)]
    [InlineData(-1, LicenseState.Expired, false)]
    public void DaysLeftDecideTheState(int daysLeft, LicenseState state, bool licensed)
    {
        var status = Stored(Key(daysLeft));

        Assert.Equal(state, status.State);
        Assert.Equal(licensed, status.IsLicensed);
        Assert.Equal(licensed, Manager().Check(Feature.SaveRecoveredData).Ok);
    }

    [Fact]
    public void ExpiredKeyIsRefusedOnActivation()
    {
        Assert.NotNull(Manager().Activate(Key(-1)));
        Assert.Equal(LicenseState.Free, Manager().Evaluate().State);
    }

    [Fact]
    public void KeyForAnotherMachineIsRefusedAndNamesThisMachine()
    {
        var key = Key(machine: MachineId.Format("other-machine"));

        Assert.Contains(Machine, Manager().Activate(key));
        var status = Stored(key);
        Assert.Equal(LicenseState.Invalid, status.State);
        var (ok, message) = Manager().Check(Feature.SaveRecoveredData);
        Assert.False(ok);
        // Check returns the status's own message as its reason for refusing.
        Assert.Equal(status.Message, message);
    }

    [Fact]
    public void TrialEditionKeyIsRefused()
    {
        var key = Key(edition: "Trial");

        Assert.NotNull(Manager().Activate(key));
        Assert.Equal(LicenseState.Invalid, Stored(key).State);
    }

    [Fact]
    public void ForgedSignatureIsRefused()
    {
        using var forger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var forged = Key(signer: forger);

        Assert.NotNull(Manager().Activate(forged));
        Assert.Equal(LicenseState.Invalid, Stored(forged).State);
    }

    [Fact]
    public void BuiltInVerificationKeyAcceptsNothing()
    {
        // With null in place of the public key, a key from the test's signer is refused on
        // activation and reads as Invalid once it is stored.
        var manager = new LicenseManager(new LicenseStore(_folder), null, () => Now, Machine);

        Assert.NotNull(manager.Activate(Key()));
        new LicenseStore(_folder).SaveKey(Key());
        Assert.Equal(LicenseState.Invalid, manager.Evaluate().State);
    }

    /// <summary>
    /// Only a licensed Pro is capped, and the limit is inclusive: exactly ProSizeLimitBytes passes
    /// and one byte more fails. Enterprise and the keyless free state both pass the larger size.
    /// </summary>
    [Theory]
    [InlineData("Pro", LicenseManager.ProSizeLimitBytes, true)]
    [InlineData("Pro", LicenseManager.ProSizeLimitBytes + 1, false)]
    [InlineData("Enterprise", LicenseManager.ProSizeLimitBytes + 1, true)]
    [InlineData(null, LicenseManager.ProSizeLimitBytes + 1, true)]
    public void OnlyLicensedProIsCappedBySize(string? edition, long bytes, bool ok)
    {
        if (edition is not null) Stored(Key(edition: edition));

        Assert.Equal(ok, Manager().CheckSize(bytes).Ok);
    }

    [Fact]
    public void RemoveKeyDropsKeyAndPurchaseCode()
    {
        var manager = Manager();
        Assert.Null(manager.Activate(Key()));
        manager.RememberPurchaseCode(" abc-123 ");
        // The purchase code is trimmed and upper-cased before it is kept.
        Assert.Equal("ABC-123", manager.PurchaseCode);

        manager.RemoveKey();

        Assert.Equal(LicenseState.Free, manager.Evaluate().State);
        Assert.Null(manager.PurchaseCode);
    }
}
