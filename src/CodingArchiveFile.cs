/*
 * Bundles a path, byte count and status string into an immutable record compared by value.
 */
namespace LandaLia;

public sealed record CodingArchiveFile(string Path, long Bytes, string Status);
