/*
 * Stores one link between a user id and an identity from an external provider as an immutable
 * record. The constructor copies each argument into an init-only property, and Deconstruct returns
 * them in the same order.
 */
using System;

namespace BrinoRex.AccessControl;

public sealed record ExternalIdentityLink
{
	/// <summary>
	/// Nothing is validated, so nulls and empty strings are kept as passed. Records compare by
	/// value, so two links equal in all nine fields are equal.
	/// </summary>
	public ExternalIdentityLink(string UserId, string ProviderId, string Issuer, string Subject, string Email, bool EmailVerified, string DisplayName, DateTimeOffset LinkedAt, DateTimeOffset? LastLoginAt)
	{
		this.UserId = UserId;
		this.ProviderId = ProviderId;
		this.Issuer = Issuer;
		this.Subject = Subject;
		this.Email = Email;
		this.EmailVerified = EmailVerified;
		this.DisplayName = DisplayName;
		this.LinkedAt = LinkedAt;
		this.LastLoginAt = LastLoginAt;
	}
	public string UserId { get; init; }
	public string ProviderId { get; init; }
	public string Issuer { get; init; }
	public string Subject { get; init; }
	public string Email { get; init; }
	public bool EmailVerified { get; init; }
	public string DisplayName { get; init; }
	public DateTimeOffset LinkedAt { get; init; }
	/// <summary>
	/// This is the only nullable member, so a link can exist without any recorded login time.
	/// </summary>
	public DateTimeOffset? LastLoginAt { get; init; }

	/// <summary>
	/// The output order mirrors the constructor, so positional patterns over a link depend on both
	/// staying aligned.
	/// </summary>
	public void Deconstruct(out string UserId, out string ProviderId, out string Issuer, out string Subject, out string Email, out bool EmailVerified, out string DisplayName, out DateTimeOffset LinkedAt, out DateTimeOffset? LastLoginAt)
	{
		UserId = this.UserId;
		ProviderId = this.ProviderId;
		Issuer = this.Issuer;
		Subject = this.Subject;
		Email = this.Email;
		EmailVerified = this.EmailVerified;
		DisplayName = this.DisplayName;
		LinkedAt = this.LinkedAt;
		LastLoginAt = this.LastLoginAt;
	}
}
