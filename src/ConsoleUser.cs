/*
 * Holds one console user's account data as an immutable record. The constructor copies each
 * argument into an init-only property, and Deconstruct hands them back in the same order.
 */
using System;

namespace BrinoRex.AccessControl;

public sealed record ConsoleUser
{
	/// <summary>
	/// No argument is checked, so null strings and any Status value are stored as given. Because
	/// this is a record, two instances with equal values in all nine properties compare equal.
	/// </summary>
	public ConsoleUser(string Id, string Email, string DisplayName, string Username, AccessControlUserStatus Status, string PreferredCulture, string TimeZoneId, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt)
	{
		this.Id = Id;
		this.Email = Email;
		this.DisplayName = DisplayName;
		this.Username = Username;
		this.Status = Status;
		this.PreferredCulture = PreferredCulture;
		this.TimeZoneId = TimeZoneId;
		this.CreatedAt = CreatedAt;
		this.UpdatedAt = UpdatedAt;
	}
	public string Id { get; init; }
	public string Email { get; init; }
	public string DisplayName { get; init; }
	public string Username { get; init; }
	public AccessControlUserStatus Status { get; init; }
	public string PreferredCulture { get; init; }
	public string TimeZoneId { get; init; }
	public DateTimeOffset CreatedAt { get; init; }
	public DateTimeOffset UpdatedAt { get; init; }

	/// <summary>
	/// The out parameters follow the constructor's order. Positional deconstruction such as var
	/// (id, email, ...) = user depends on that order, and reordering either side would silently
	/// swap the same-typed strings.
	/// </summary>
	public void Deconstruct(out string Id, out string Email, out string DisplayName, out string Username, out AccessControlUserStatus Status, out string PreferredCulture, out string TimeZoneId, out DateTimeOffset CreatedAt, out DateTimeOffset UpdatedAt)
	{
		Id = this.Id;
		Email = this.Email;
		DisplayName = this.DisplayName;
		Username = this.Username;
		Status = this.Status;
		PreferredCulture = this.PreferredCulture;
		TimeZoneId = this.TimeZoneId;
		CreatedAt = this.CreatedAt;
		UpdatedAt = this.UpdatedAt;
	}
}
