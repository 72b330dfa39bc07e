/*
 * Records holding one published update status with progress, and an installer package's address,
 * size and hash.
 */
namespace GarroRo.Core.Updates;

public sealed record UpdateSnapshot(UpdateState State, string? Version = null,
    long Received = 0, long Total = 0, double BytesPerSecond = 0, string? Error = null);

public sealed record UpdatePackage(string Url, long SizeBytes, string Sha256);
