/*
 * Checks a signed license token kept in a machine-wide file, fetches replacement tokens from a
 * license server, and derives the machine ID that ties a token to one computer.
 * TryRefreshLicenseAsync sends the license key, machine ID and product name to the server, checks
 * only that the reply parses as a JWT, and writes it to LicensePath. IsLicenseValid later reads
 * that same file and verifies the signature against the embedded public key, along with issuer,
 * audience, lifetime, the machineId claim and the product claim. Both methods call GetMachineId,
 * so the ID the server receives is the one that is checked afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

namespace SYRINEX.Common
{
    public static class Licensing
    {
        /// <summary>
        /// Public half of the RSA key pair; CreateRsaFromPem parses it again on every validation,
        /// and it can only verify signatures.
        /// </summary>
        private const string PublicRsaPem = "-----BEGIN PUBLIC KEY-----\r\n" +
            "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAmhmbYozARNEKC9PeMIg9\r\n" +
            "YobK85bjJwXt8nsn9CcDTj38ITjeHCMyKyv8grcjS/nZS3QjogRKdaK2lVuKLheB\r\n" +
            "3d45qlO7ejR8EPvNSTtzPIIdTDZzRu6e4wdUFjGTzab2es7EWj0DwnfA9J8ZRiiD\r\n" +
            "RHLhVkcJ/0JOe+ewdWtuMTnX/+T+mb+Yu2yYds9HwpyPWiclGkkeRMOCU6+RT89t\r\n" +
            "SNEh4gcO37/WVLw0kyItURjG6fNDdigS1Zn5Jh84O9FTlOcJu/Tfd3qZxSQSkAoJ\r\n" +
            "z+uZFHIPCsTa59C7jAEMQgGo8cu/4ES6xDCqrQC8xMVSNEbOo+lw38KMTr3LI/m5\r\n" +
            "gQIDAQAB\r\n" +
            "-----END PUBLIC KEY-----";

        /// <summary>
        /// One path under common application data, shared by HasLicenseFile, IsLicenseValid and
        /// TryRefreshLicenseAsync, so every user on the machine sees the same license.
        /// </summary>
        private static readonly string LicensePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SYRINEX-TO-YeaStar-Sync", "license.jwt");

        // ----------------- Öffentliche API -----------------

        /// <summary>
        /// Prüft die LOKALE Lizenzdatei: Signatur/Expiry laut Public Key,
        /// Machine-Bindung und Produkt.
        /// </summary>
        public static bool IsLicenseValid(out string reason)
        {
            reason = "";

            if (!File.Exists(LicensePath))
            {
                reason = "Keine Lizenzdatei gefunden.";
                return false;
            }

            // Trim drops surrounding whitespace such as a trailing newline, which would otherwise
            // break token parsing. This read sits outside the try block, so file errors reach the
            // caller instead of ending up in reason.
            var jwt = File.ReadAllText(LicensePath).Trim();

            try
            {
                var rsa = CreateRsaFromPem(PublicRsaPem);
                var key = new RsaSecurityKey(rsa);

                // ClockSkew widens the lifetime check in both directions, so a token whose expiry
                // is 12:00 is still accepted until 12:05.
                var tvp = new TokenValidationParameters
                {
                    RequireSignedTokens = true,
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = key,
                    ValidateIssuer = true,
                    ValidIssuer = "SYRINEX-License-Server",
                    ValidateAudience = true,
                    ValidAudience = "SYRINEX-TO-Yeastar",
                    ValidateLifetime = true,
                    RequireExpirationTime = true,
                    ClockSkew = TimeSpan.FromMinutes(5)
                };

                var handler = new JwtSecurityTokenHandler();
                // ValidateToken throws on any failed check instead of returning false; the catch
                // blocks below turn that into reason.
                ClaimsPrincipal principal = handler.ValidateToken(jwt, tvp, out _);

                // Maschine prüfen
                var machineId = principal.Claims.FirstOrDefault(c => c.Type == "machineId")?.Value;
                // A missing claim gives null, which never equals the ID from GetMachineId, so the
                // token is rejected. The case-insensitive match also accepts uppercase hex issued
                // by the server.
                if (!string.Equals(machineId, GetMachineId(), StringComparison.OrdinalIgnoreCase))
                {
                    reason = "Lizenz nicht für diese Maschine.";
                    return false;
                }

                // Produkt prüfen
                var product = principal.Claims.FirstOrDefault(c => c.Type == "product")?.Value;
                // Separate from the audience check: the token must also carry the exact product
                // name in its own claim, matched case-sensitively.
                if (!string.Equals(product, "SYRINEX-TO-Yeastar", StringComparison.Ordinal))
                {
                    reason = "Falsches Produkt.";
                    return false;
                }

                return true;
            }
            catch (SecurityTokenExpiredException)
            {
                // This handler comes before the general one, so expiry gets its own message rather
                // than the generic text.
                reason = "Lizenz abgelaufen.";
                return false;
            }
            catch (Exception ex)
            {
                reason = "Ungültige Lizenz: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Holt vom Lizenzserver ein frisches JWT (wenn Internet da ist) und
        /// schreibt es in die lokale Datei. Gibt true zurück, wenn erfolgreich.
        /// </summary>
        public static async Task<bool> TryRefreshLicenseAsync(string baseUrl, string licenseKey)
        {
            try
            {
                using (var http = new HttpClient())
                {
                    // A timeout throws, which the outer catch turns into false, leaving the file
                    // untouched.
                    http.Timeout = TimeSpan.FromSeconds(15);

                    var payload = new
                    {
                        license = licenseKey,
                        machineId = GetMachineId(),
                        product = "SYRINEX-TO-Yeastar"
                    };

                    var content = new StringContent(
                        Newtonsoft.Json.JsonConvert.SerializeObject(payload),
                        Encoding.UTF8,
                        "application/json");

                    // TrimEnd keeps a base URL that ends in "/" from producing a double slash
                    // before "api".
                    var resp = await http.PostAsync(
                        baseUrl.TrimEnd('/') + "/api/license/refresh.php",
                        content);

                    // Any non-success status throws here, so an error body is never written as a
                    // license.
                    resp.EnsureSuccessStatusCode();

                    string jwt = await resp.Content.ReadAsStringAsync();

                    // Only the structure is checked here; signature, claims and expiry are
                    // verified later by IsLicenseValid, so a stored token can still fail there.
                    if (!ValidateTokenSyntax(jwt)) return false;

                    var folder = Path.GetDirectoryName(SYRINEX.Common.Licensing.LicensePath);
                    if (string.IsNullOrEmpty(folder))
                        folder = Path.GetTempPath();      // Fallback, falls mal kein Ordner ermittelbar ist

                    Directory.CreateDirectory(folder);    // будет noop, если уже есть
                    // Overwrites any existing license file with the server's reply.
                    File.WriteAllText(SYRINEX.Common.Licensing.LicensePath, jwt, Encoding.UTF8);
                    return true;

                }
            }
            catch
            {
                // kein Internet o.ä. → lokale Datei bleibt unverändert
                return false;
            }
        }

        public static bool HasLicenseFile() => File.Exists(LicensePath);

        // ----------------- Hilfsfunktionen -----------------

        /// <summary>
        /// Stabile Geräte-ID: MachineGuid + SHA256 (lowercase hex).
        /// </summary>
        public static string GetMachineId()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    // If the registry key or value is missing, the text "unknown" is hashed. That
                    // differs from the literal "unknown" returned when an exception occurs.
                    var raw = key?.GetValue("MachineGuid")?.ToString() ?? "unknown";
                    using (var sha = SHA256.Create())
                    {
                        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                        // SHA-256 yields 32 bytes, which become 64 lowercase hex characters once
                        // the dashes are removed.
                        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                    }
                }
            }
            catch { return "unknown"; }
        }

        private static bool ValidateTokenSyntax(string token)
        {
            try
            {
                var h = new JwtSecurityTokenHandler();
                // ReadJwtToken decodes header and payload without any key, so it throws only on
                // malformed input.
                h.ReadJwtToken(token); // nur syntaktische Prüfung
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Accepts either a bare public key or a certificate in PEM form and returns a .NET RSA
        /// object; the caller owns the returned object.
        /// </summary>
        private static RSA CreateRsaFromPem(string pem)
        {
            using (var reader = new StringReader(pem))
            {
                var pr = new PemReader(reader);
                var obj = pr.ReadObject();

                RsaKeyParameters pub;
                // The cast throws if the PEM holds a non-RSA key; IsLicenseValid's general catch
                // reports that as an invalid license.
                if (obj is Org.BouncyCastle.Crypto.AsymmetricKeyParameter asym)
                    pub = (RsaKeyParameters)asym;
                else if (obj is X509Certificate cert)
                    pub = (RsaKeyParameters)cert.GetPublicKey();
                else
                    throw new CryptographicException("Unbekanntes PEM-Format für öffentlichen Schlüssel.");

                var rsaParams = DotNetUtilities.ToRSAParameters(pub);
                var rsa = new RSACryptoServiceProvider();
                rsa.ImportParameters(rsaParams);
                return rsa;
            }
        }
    }
}
