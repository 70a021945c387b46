/*
 * Checks LicenseHelper against a fresh pair of temporary add-in and configuration folders for each
 * test, removed together in Dispose. With no licence file, LoadLicense gives a licence that is not
 * valid and the working state is Freeware. A licence file in the configuration folder whose
 * signature does not verify gives the Invalid state and still Freeware.
 */
using System.IO;
using PropertyTools.Utilities;

namespace PropertyTools.Tests;

public sealed class LicenseHelperTests : IDisposable
{
    private readonly string m_addInDirectory;
    private readonly string m_configDirectory;

    public LicenseHelperTests()
    {
        // A Guid-named root keeps each instance's folders apart; Dispose deletes that root as the
        // add-in folder's parent.
        string root = Path.Combine(Path.GetTempPath(), "pt-lic-" + Guid.NewGuid().ToString("N"));
        m_addInDirectory = Directory.CreateDirectory(Path.Combine(root, "addin")).FullName;
        m_configDirectory = Directory.CreateDirectory(Path.Combine(root, "config")).FullName;
    }

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(m_addInDirectory)!, recursive: true);

    [Fact]
    public void NoLicenceFile_GivesFreeware()
    {
        LicenseInfo license = LicenseHelper.LoadLicense(m_addInDirectory, m_configDirectory);

        Assert.False(license.IsValid);
        Assert.Equal(AddonWorkingState.Freeware, LicenseHelper.DetermineWorkingState(license));
        // The static CurrentWorkingState must also report Freeware after the load, not only the
        // state computed from the returned licence.
        Assert.Equal(AddonWorkingState.Freeware, LicenseHelper.CurrentWorkingState);
    }

    [Fact]
    public void LicenceWithWrongSignature_IsRefused()
    {
        // A well-formed, current, Core licence naming a compiled-in key and its owner, so only the
        // Ed25519 check stands between it and an Active state. The signature is 64 zero bytes,
        // which no key verifies.
        string lic =
            "{\"license\":{\"license_id\":\"TEST-1\",\"customer\":\"Test\",\"max_seats\":1," +
            "\"valid_from\":\"2020-01-01\",\"valid_until\":\"2099-12-31\",\"modules\":[\"Core\"]}," +
            "\"signer\":{\"key_id\":\"sales11-2026-01\",\"signer_id\":\"Sales11\"}," +
            "\"signature\":\"" + Convert.ToBase64String(new byte[64]) + "\"}";
        // The licence is written only in the configuration folder; the add-in folder stays empty.
        File.WriteAllText(Path.Combine(m_configDirectory, "test.lic"), lic);

        LicenseInfo license = LicenseHelper.LoadLicense(m_addInDirectory, m_configDirectory);

        Assert.False(license.IsValid);
        Assert.Equal(LicenseState.Invalid, license.State);
        Assert.Equal(AddonWorkingState.Freeware, LicenseHelper.DetermineWorkingState(license));
    }
}
