namespace DataLens.Platform.Disk;

/// <summary>Total and free bytes of one or more volumes.</summary>
public readonly record struct VolumeFree(long Total, long Free);
