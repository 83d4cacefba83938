namespace SolnoMex.Services;

/// <summary>Download progress of one mod out of the launch's mods.</summary>
public sealed record ModProgress(string ModName, int Index, int Total, double Percent, ulong BytesDone, ulong BytesTotal);
