/*
 * Checks the contact security readiness diagnostics written to the launcher's diag log. A refusal
 * and a thrown failure each log one tagged line with a mapped refusal fingerprint, while an
 * identical refusal repeated right after is throttled. The app data folder is redirected through
 * an environment variable and restored afterwards.
 */
using VellaTor.Core.Paths;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Services.ContactSecurity;
using Xunit;

namespace VellaTor.Tests.Launcher;

/// <summary>
/// Shares an xUnit collection with other tests that set the same environment variable, so they do
/// not run in parallel.
/// </summary>
[Collection("VELLATOR_APPDATA_DIR")]
public class ContactSecurityReadinessDiagnosticsTests
{
    [Fact]
    public void RefusalsAreLoggedAsTransferRefusalFingerprints_AndARepeatedSteadyRefusalIsThrottled()
    {
        var dir = Path.Combine(Path.GetTempPath(), "vt-diag-" + Guid.NewGuid().ToString("N"));
        var previous = Environment.GetEnvironmentVariable("VELLATOR_APPDATA_DIR");
        Environment.SetEnvironmentVariable("VELLATOR_APPDATA_DIR", dir);
        try
        {
            using (var first = ContactSecurityReadinessDiagnostics.Begin()) first.Complete(false, "rekey_required");
            using (var repeat = ContactSecurityReadinessDiagnostics.Begin()) repeat.Complete(false, "rekey_required");
            using (var threw = ContactSecurityReadinessDiagnostics.Begin())
                threw.Failed(new ManualTransferE2eException("manual_e2e_protected_storage_unavailable"));

            var lines = File.ReadAllLines(ProductAppDataPaths.ResolveProductDataPath(dir, "launcher-diag.log"))
                .Where(line => line.Contains("[CONTACT-SECURITY-DIAG]", StringComparison.Ordinal))
                .ToArray();
            // Three diagnostics produce two lines, so the repeated refusal was not written.
            Assert.Equal(2, lines.Length);
            Assert.EndsWith("readiness=Refused refusal=local-rekey-required", lines[0]);
            Assert.EndsWith("readiness=Threw refusal=protected-storage-unavailable", lines[1]);
        }
        finally
        {
            Environment.SetEnvironmentVariable("VELLATOR_APPDATA_DIR", previous);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }
}
