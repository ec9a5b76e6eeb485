/*
 * A FormatException that also carries a UserProfileFormatError code and an optional field name,
 * both set only through its internal constructor.
 */
using System;

namespace TitanWorlds.Configuration
{
    public sealed class UserProfileFormatException : FormatException
    {
        internal UserProfileFormatException(UserProfileFormatError error, string message, string field = null,
            Exception inner = null)
            : base(message, inner)
        { Error = error; Field = field; }

        public UserProfileFormatError Error { get; private set; }
        public string Field { get; private set; }
    }
}
