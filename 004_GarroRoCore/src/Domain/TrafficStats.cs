/*
 * Immutable byte counts for each direction, plus latency in milliseconds when known.
 */
namespace GarroRo.Core.Domain;

public sealed record TrafficStats(
    long DownloadedBytes,
    long UploadedBytes,
    int? LatencyMs);
