using System.Globalization;

namespace Moniker.Core;

/// <summary>
/// Counts positions in text the way a person counts characters, so a letter together with
/// its combining marks counts as one.
/// </summary>
public static class Chars
{
    /// <summary>
    /// No code unit below U+0300 is a combining mark or a surrogate, so such text can be counted
    /// one char at a time.
    /// </summary>
    private static bool Simple(string s)
    {
        foreach (char c in s)
            if (c >= 0x0300) return false;
        return true;
    }

    /// <summary>
    /// Gives the char offset where the nth text element begins, clamped to the range 0 through
    /// s.Length.
    /// </summary>
    public static int Index(string s, int n)
    {
        if (n <= 0) return 0;
        if (Simple(s))
            return Math.Min(n, s.Length);

        var starts = StringInfo.ParseCombiningCharacters(s);
        return n < starts.Length ? starts[n] : s.Length;
    }

    /// <summary>
    /// Gives the offset that leaves n elements after it. For example, "abc" with n = 1 gives 2.
    /// </summary>
    public static int IndexFromEnd(string s, int n)
    {
        if (n <= 0) return s.Length;
        if (Simple(s))
            return Math.Max(0, s.Length - n);

        var starts = StringInfo.ParseCombiningCharacters(s);
        return n < starts.Length ? starts[starts.Length - n] : 0;
    }
}
