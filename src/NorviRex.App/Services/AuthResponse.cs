/*
 * Pairs a token with a user record of id, email, username and CreatedAt.
 */
namespace NorviRex.App.Services;

public sealed record UserDto(long Id, string Email, string Username, long CreatedAt)
{ }

public sealed record AuthResponse(string Token, UserDto User)
{ }
