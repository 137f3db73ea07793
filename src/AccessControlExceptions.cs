namespace BrinoRex.AccessControl;

/// <summary>
/// Base of the access-control failures named by <see cref="IAccessControlService"/>. It derives
/// from InvalidOperationException, so callers that catch that type still catch these.
/// </summary>
public class AccessControlException(string message) : InvalidOperationException(message);

/// <summary>The session, credentials or access context do not allow the call.</summary>
public sealed class AccessControlUnauthorizedException(string message) : AccessControlException(message);

/// <summary>A user, role, invitation or other named item does not exist.</summary>
public sealed class AccessControlNotFoundException(string message) : AccessControlException(message);

/// <summary>A value such as a password does not meet the rules.</summary>
public sealed class AccessControlValidationException(string message) : AccessControlException(message);

/// <summary>A username or mapped identity is already taken.</summary>
public sealed class AccessControlDuplicateException(string message) : AccessControlException(message);

/// <summary>The requested change cannot be applied in the current configuration or state.</summary>
public sealed class AccessControlConfigurationException(string message) : AccessControlException(message);

/// <summary>The item is in a state that conflicts with the call.</summary>
public sealed class AccessControlConflictException(string message) : AccessControlException(message);
