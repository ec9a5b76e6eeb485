/*
 * Reports a malformed user profile, carrying an error code and an optional offending field name
 * alongside the message and inner exception.
 */
using System;

namespace TitanWorlds.Configuration;

public sealed class UserProfileFormatException : FormatException
{
    internal UserProfileFormatException(UserProfileFormatError error, string message, string field = null, Exception inner = null)
        : base(message, inner)
    {
        Error = error;
        Field = field;
    }

    public UserProfileFormatError Error { get; }
    public string Field { get; }
}
