/*
 * Tests Licensing with the licence file deleted before and after each test. They cover a missing
 * file, refreshes that are refused or answered with a non-token text (neither may touch the
 * existing file), and a refresh answered with a JWT. That JWT is signed with a freshly generated
 * RSA key. It must be written to disk yet still fail validation, with a reason starting "Ungültige
 * Lizenz:".
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens;
using SYRINEX.Common;
using Xunit;

public class LicensingTests : IDisposable
{
    public LicensingTests() => StandIns.RemoveLicense();

    public void Dispose() => StandIns.RemoveLicense();

    [Fact]
    public void WithoutLicenseFileTheLicenseIsInvalid()
    {
        Assert.False(Licensing.IsLicenseValid(out var reason));
        Assert.Equal("Keine Lizenzdatei gefunden.", reason);
    }

    [Fact]
    public async Task RefusedRefreshLeavesTheLicenseFileUntouched()
    {
        Directory.CreateDirectory(StandIns.DataFolder);
        File.WriteAllText(StandIns.LicensePath, "old");

        // First the licence server that answers 403, then a 200 answer whose body is no token;
        // both must give false.
        Assert.False(await Licensing.TryRefreshLicenseAsync(StandIns.LicenseServerUrl, "TEST-KEY"));
        Assert.False(await RefreshAgainst("no token"));
        Assert.Equal("old", File.ReadAllText(StandIns.LicensePath));
    }

    [Fact]
    public async Task RefreshedTokenIsStoredButOnlyTheProductKeyMakesItValid()
    {
        // The key is new on every run, while the claims carry this machine's id and the product
        // name.
        var credentials = new SigningCredentials(new RsaSecurityKey(new RSACryptoServiceProvider(2048)), SecurityAlgorithms.RsaSha256);
        var claims = new[] { new Claim("machineId", Licensing.GetMachineId()), new Claim("product", "SYRINEX-TO-Yeastar") };
        string token = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
            "SYRINEX-License-Server", "SYRINEX-TO-Yeastar", claims, expires: DateTime.UtcNow.AddDays(1), signingCredentials: credentials));

        Assert.True(await RefreshAgainst(token));
        Assert.Equal(token, File.ReadAllText(StandIns.LicensePath));
        Assert.False(Licensing.IsLicenseValid(out var reason));
        Assert.StartsWith("Ungültige Lizenz:", reason);
    }

    // A licence server of the test's own that answers the refresh with the given text.
    static async Task<bool> RefreshAgainst(string answer)
    {
        // The Recorder answers the refresh with the given text and stops listening once the call
        // returns.
        using (new Recorder("http://127.0.0.1:18092/", answer))
            return await Licensing.TryRefreshLicenseAsync("http://127.0.0.1:18092", "TEST-KEY");
    }
}
