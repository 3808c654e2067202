namespace SeltaRel.Core.Http;

/// <summary>A completed API call's raw body (failures are thrown by the transport, not returned).</summary>
public sealed record ApiResponse(string? Body);
