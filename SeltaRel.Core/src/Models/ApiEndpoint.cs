/*
 * Immutable record holding a label, a path and a method as strings.
 */
namespace SeltaRel.Core.Models;

public sealed record ApiEndpoint(string Label, string Path, string Method);
