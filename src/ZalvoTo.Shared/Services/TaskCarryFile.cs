/*
 * Pairs a produced file with an excerpt and an optional image-pack origin.
 */
namespace ZalvoTo.Shared.Services;

public sealed record TaskCarryFile(TaskProducedFile Source, string Excerpt, TaskImagePackOrigin? ImagePack = null);
