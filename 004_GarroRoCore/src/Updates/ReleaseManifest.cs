namespace GarroRo.Core.Updates;

/// <summary>
/// The signed payload of a release manifest. Version is canonical X.Y.Z; Expires bounds how long a
/// feed manifest is believed, and recovery manifests of older releases are read without it.
/// </summary>
public sealed record ReleaseManifest(string Version, string ReleaseNotesUrl,
    UpdatePackage Installer, DateTimeOffset? Expires = null);

/// <summary>
/// A manifest whose signature checked out, with the exact signed bytes so they can be cached and
/// verified again.
/// </summary>
public sealed record VerifiedRelease(ReleaseManifest Manifest, byte[] ManifestBytes);

/// <summary>
/// A release whose installer and manifest lie verified in Directory (packages/&lt;version&gt;).
/// </summary>
public sealed record PreparedRelease(string Directory, VerifiedRelease Release);
