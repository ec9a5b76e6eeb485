/*
 * Lists the distinct reasons a user profile can be refused, from empty or oversized input through
 * JSON and schema checks down to single fields.
 */
using TitanWorlds.Models;

namespace TitanWorlds.Configuration
{
    /// <summary>
    /// Why <see cref="UserProfileFormat.TryDecode"/> refused a profile. A recognized field failing
    /// validation is <see cref="InvalidField"/>; a key this build does not know is
    /// <see cref="UnknownField"/>, so an incompatible or renamed profile is reported rather than
    /// having the unfamiliar setting silently ignored.
    /// </summary>
    public enum UserProfileFormatError
    {
        /// <summary>
        /// Members have no explicit values, so inserting one shifts the numbers of every member
        /// after it.
        /// </summary>
        Empty,
        TooLarge,
        MalformedJson,
        WrongSchema,
        UnsupportedVersion,
        InvalidField,
        UnknownField,
        /// Names the retired wide star system profile, reported as a retirement diagnostic rather
        /// than a generic unknown-key failure.
        WideMasterRetired,
    }

}
