/*
 * Carries raw image bytes together with the content type that describes them.
 */
namespace SeltaRel.Core.Services;

public sealed record ImagePayload(byte[] Bytes, string ContentType);
