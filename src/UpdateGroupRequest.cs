namespace BrinoRex.AccessControl;

/// <summary>
/// Represents an administrative request to replace mutable group fields.
/// </summary>
/// <param name="Name">New case-insensitive group name.</param>
/// <param name="Kind">Group kind.</param>
/// <param name="ExternalSourceId">Source containing an external group.</param>
/// <param name="ExternalGroupKey">Source-relative ordinal external group key.</param>
/// <param name="ActorUserId">Authenticated administrative actor.</param>
public sealed record UpdateGroupRequest(
    string Name,
    string Kind = "Local",
    string? ExternalSourceId = null,
    string? ExternalGroupKey = null,
    string? ActorUserId = null);
