namespace BrinoRex.AccessControl;

/// <summary>Storage configuration for the access-control service collection extensions.</summary>
public sealed class AccessControlStorageOptions
{
    /// <summary>
    /// Directory that the file-backed store may use to persist access-control data.
    /// When set to a non-blank value, <see cref="JsonFileAccessControlStore"/> is used; otherwise an
    /// <see cref="InMemoryAccessControlStore"/> is registered.
    /// </summary>
    public string? DataDirectory { get; set; }
}
