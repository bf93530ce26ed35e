// Stand-in for the maker's CysaRio.Helpers.Extensions library, which no registry serves: only the
// members that CysaRio.Helpers.PortalLogic calls, written from those callers.
using System.Reflection;
using System.Text.RegularExpressions;

namespace CysaRio.Helpers.Extensions;

public static class ObjectExtensions
{
    private static readonly MethodInfo CloneMethod =
        typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!;

    /// <summary>A new object of the same type with the same field values.</summary>
    public static T Copy<T>(this T source) where T : class
    {
        return (T)CloneMethod.Invoke(source, null)!;
    }

    /// <summary>True when the pattern matches anywhere in the text.</summary>
    public static bool Test(this string text, string pattern, bool ignoreCase = false)
    {
        return Regex.IsMatch(text, pattern, ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
    }

    public static bool IsNullOrEmpty<T>(this IEnumerable<T>? sequence)
    {
        return sequence == null || !sequence.Any();
    }
}
