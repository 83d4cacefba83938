namespace SolnoMex.Services;

/// <summary>
/// A map (or version) chip together with its server count inside the
/// refreshed list. <see cref="Label"/> is the chip's display string,
/// e.g. "Chernarus+ (412)".
/// </summary>
public sealed record MapFacet(string Code, string Name, int Servers, int Players = 0)
{
    /// <summary>
    /// Players defaults to zero and never appears in the chip text.
    /// </summary>
    public string Label => $"{Name} ({Servers})";
}

public sealed record VersionFacet(string Version, int Servers, int Players = 0)
{
    /// <summary>
    /// Players is left out, so two versions with equal server counts show the same suffix.
    /// </summary>
    public string Label => $"{Version} ({Servers})";
}

public sealed record ServerFacets(
    IReadOnlyList<MapFacet> Maps,
    IReadOnlyList<VersionFacet> Versions);
