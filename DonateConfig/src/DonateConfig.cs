/*
 * Returns the donation link only when this assembly's file has an Authenticode signature whose
 * certificate passes a series of checks, and an empty string otherwise. GetDonateUrl finds the
 * file and hands it to IsEvCodeSigned. An exception on either path also gives the empty string, so
 * callers never get an exception from this lookup.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace DonateConfig;

public static class DonateConfig
{
    /// <summary>
    /// GetDonateUrl returns whatever value is set here once the signature check passes.
    /// </summary>
    public static string DonateUrl { get; set; } = "https://shop.example/shopping-cart/ingame/global";

    public static string GetDonateUrl()
    {
        try
        {
            var dllPath = typeof(DonateConfig).Assembly.Location;
            // Location can be empty, for example when the assembly is loaded from bytes, so the
            // code falls back to a file named DonateConfig.dll in the application base directory.
            if (string.IsNullOrEmpty(dllPath) || !File.Exists(dllPath))
            {
                dllPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DonateConfig.dll");
            }

            var isValid = IsEvCodeSigned(dllPath);

            if (!isValid)
            {
                // Failure returns an empty string rather than null, so callers should test the
                // result with string.IsNullOrEmpty.
                return string.Empty;
            }
        }
        catch
        {
            return string.Empty;
        }

        return DonateUrl;
    }

    /// <summary>
    /// Checks in three stages and returns true at the first match: substrings in the subject,
    /// policy OIDs in one extension, then an enhanced key usage value. Returns false if nothing
    /// matches, the file is missing or reading the signature throws.
    /// </summary>
    private static bool IsEvCodeSigned(string filePath)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            return false;
        }

        try
        {
            // CreateFromSignedFile throws when the file has no embedded signature, and the catch
            // below turns that into false.
            using (var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath)))
            {
                if (cert == null)
                {
                    return false;
                }

                var subject = cert.Subject ?? "";

                // These are case-insensitive substring tests on the whole subject text, so a match
                // anywhere in it counts, including inside an attribute value.
                if (subject.IndexOf("2.5.4.15", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    subject.IndexOf("businessCategory", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    subject.IndexOf("1.3.6.1.4.1.311.60", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    subject.IndexOf("jurisdiction", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    subject.IndexOf("Private Organization", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    subject.IndexOf("Business Entity", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    subject.IndexOf("Government Entity", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }

                foreach (var ext in cert.Extensions)
                {
                    if (ext.Oid?.Value == "2.5.29.32")
                    {
                        // Format(true) renders the extension as multi-line text, and each listed
                        // OID is then searched for as a substring of it.
                        var value = ext.Format(true) ?? "";
                        string[] evOids = {
                            "2.23.140.1.3",
                            "2.23.140.1.4.1",
                            "2.16.840.1.114412.3.1.1",
                            "2.16.840.1.114412.3.2",
                            "1.3.6.1.4.1.6449.1.2.1.5.1",
                            "1.3.6.1.4.1.4146.1.40",
                            "1.2.616.1.113527.2.5.1.7",
                            "1.3.6.1.4.1.38064.1.1.1",
                            "2.16.840.1.114028.10.1.5",
                            "2.16.840.1.114413.1.7.23.3"
                        };

                        foreach (var oid in evOids)
                        {
                            if (value.Contains(oid))
                            {
                                return true;
                            }
                        }
                    }
                }

                // This stage accepts any certificate whose enhanced key usage includes
                // 1.3.6.1.5.5.7.3.3, whatever the earlier stages found.
                foreach (var ext in cert.Extensions)
                {
                    if (ext is X509EnhancedKeyUsageExtension eku)
                    {
                        foreach (var usage in eku.EnhancedKeyUsages)
                        {
                            if (usage.Value == "1.3.6.1.5.5.7.3.3")
                            {
                                return true;
                            }
                        }
                    }
                }
            }
        }
        catch
        {
            return false;
        }

        return false;
    }
}
