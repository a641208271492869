/*
 * The compiler needs this type for the init accessors of records; .NET Framework 4.8 lacks it.
 */
namespace System.Runtime.CompilerServices;

internal static class IsExternalInit
{
}
