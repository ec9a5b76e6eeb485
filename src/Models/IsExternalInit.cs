/*
 * Lets `init` accessors compile on net472, which lacks this marker type.
 */
namespace System.Runtime.CompilerServices
{
    internal static class IsExternalInit { }
}
