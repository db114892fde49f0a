using MELRAVAN.Common;
using MELRAVAN.Common.Platform;

namespace MELRAVAN.Platform.Linux;

/// <summary>
/// Linux side of <see cref="ICertificateManager"/>. Tracks installed anchors by
/// probing for a file with a known name in the usual CA anchor directories rather
/// than parsing system bundles (<c>ca-certificates.crt</c>, <c>tls-ca-bundle.pem</c>,
/// <c>cert.pem</c>) to find one cert by fingerprint.
///
/// <para><b>Path shape:</b> <c>{dir}/BrariRia-Endpoint-{FINGERPRINT}.crt</c>. Named
/// with a <c>BrariRia-Endpoint-</c> prefix on top of the fingerprint rather than
/// using the raw fingerprint as the filename: avoids collision with other
/// tooling dropping certs into the same shared directory, and gives human
/// operators a directory listing they can attribute to MELRAVAN at a glance.</para>
/// </summary>
public sealed class LinuxCertificateManager : ICertificateManager
{
    /// <summary>
    /// Filename prefix applied to every MELRAVAN-installed trust anchor so unrelated
    /// tooling that also drops certs into the same shared directory can't
    /// accidentally collide with our probe, and an operator can attribute an
    /// anchor to MELRAVAN at a glance from a directory listing.
    /// </summary>
    internal const string FilenamePrefix = "BrariRia-Endpoint-";

    /// <summary>
    /// Filename suffix. Matches the conventional <c>ca-certificates</c> anchor
    /// extension (<c>*.crt</c>).
    /// </summary>
    internal const string FilenameSuffix = ".crt";

    /// <summary>
    /// Anchor directories probed in order; the first directory holding a
    /// matching file wins.
    /// </summary>
    internal static readonly string[] DefaultAnchorDirs =
    [
        "/usr/local/share/ca-certificates",
        "/etc/pki/ca-trust/source/anchors",
        "/etc/pki/trust/anchors",
    ];

    private readonly string[] _anchorDirs;

    public LinuxCertificateManager()
        : this(DefaultAnchorDirs)
    {
    }

    /// <summary>
    /// Test seam — lets tests redirect the probe to other directories instead
    /// of the host's actual cert store.
    /// </summary>
    internal LinuxCertificateManager(params string[] anchorDirs)
    {
        // The order of the directories is the probe order; an empty array means no certificate is
        // ever reported as installed.
        _anchorDirs = anchorDirs;
    }

    public bool IsCertInstalled(string normalizedFingerprint)
    {
        if (string.IsNullOrEmpty(normalizedFingerprint))
        {
            return false;
        }

        // The filename embeds the fingerprint directly, so reject anything
        // that isn't a 40-char hex SHA1 before building a path from it.
        if (!IsSha1HexFingerprint(normalizedFingerprint))
        {
            return false;
        }

        foreach (string dir in _anchorDirs)
        {
            // The fingerprint keeps its original case in the filename, so a lowercase fingerprint
            // does not match an uppercase file on a case-sensitive filesystem.
            string path = BuildCertPath(dir, normalizedFingerprint);
            if (File.Exists(path))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsSha1HexFingerprint(string value)
    {
        // Exactly 40 characters, for example the 20 bytes of a SHA-1 hash written as hex;
        // separators such as colons are rejected.
        if (value.Length != 40)
        {
            return false;
        }

        foreach (char c in value)
        {
            // ASCII hex digits only, checked so that no path separator or ".." can reach
            // Path.Combine.
            bool hex = (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f');
            if (!hex)
            {
                return false;
            }
        }

        return true;
    }

    internal static string BuildCertPath(string installDir, string normalizedFingerprint)
    {
        return Path.Combine(installDir, $"{FilenamePrefix}{normalizedFingerprint}{FilenameSuffix}");
    }
}
