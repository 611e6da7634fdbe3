namespace Miroro.Update;

/// <summary>
/// A single chunk of a file together with where its bytes will come from.
/// </summary>
public sealed record ChunkPlan(ChunkInfo Chunk, ChunkSource Source);
