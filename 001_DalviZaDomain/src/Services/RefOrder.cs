namespace DalviZa.Domain.Services;

/// <summary>
/// Human-friendly reference ordering, numeric-aware: "1.3.4" before "1.3.10",
/// "1.19" before "1.20", and "1.3.4" before "1.3.4(2)".
///
/// Ordinal string comparison puts "1.3.10" before "1.3.4". Used for
/// user-facing lists, not for keys.
/// </summary>
public static class RefOrder
{
    public static readonly IComparer<string> Comparer = Comparer<string>.Create(Compare);

    public static int Compare(string? a, string? b)
    {
        // Null sorts before any string, and two nulls are equal.
        if (ReferenceEquals(a, b)) return 0;
        if (a is null) return -1;
        if (b is null) return 1;

        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            // Runs are compared by kind: a digit run against a digit run, and a text run against a
            // text run.
            bool da = char.IsDigit(a[i]), db = char.IsDigit(b[j]);
            if (da != db)
            {
                // digits sort before text at the same position: "5" < "A"
                return da ? -1 : 1;
            }
            if (da)
            {
                // Whole digit runs are read at once so "10" is compared as ten, not as "1" then
                // "0".
                var na = Digits(a, ref i);
                var nb = Digits(b, ref j);
                int c = CompareNumeric(na, nb);
                if (c != 0) return c;
            }
            else
            {
                var ta = Text(a, ref i);
                var tb = Text(b, ref j);
                // Text ignores case here; the final ordinal step still gives case-different
                // strings a fixed order.
                int c = string.Compare(ta, tb, StringComparison.OrdinalIgnoreCase);
                if (c != 0) return c;
            }
        }
        // One is a prefix of the other — the shorter sorts first.
        int lc = (a.Length - i).CompareTo(b.Length - j);
        if (lc != 0) return lc;
        // Equal under the above (case, leading zeros): settle on a stable ordinal tiebreak of the
        // whole strings so the order is total.
        return string.CompareOrdinal(a, b);
    }

    private static string Digits(string s, ref int i)
    {
        int start = i;
        while (i < s.Length && char.IsDigit(s[i])) i++;
        return s[start..i];
    }

    private static string Text(string s, ref int i)
    {
        int start = i;
        while (i < s.Length && !char.IsDigit(s[i])) i++;
        return s[start..i];
    }

    // Numeric comparison without parsing: strip leading zeros, compare length, then
    // digit-by-digit, so arbitrarily long runs cannot overflow.
    private static int CompareNumeric(string a, string b)
    {
        // Trimming leading zeros makes "007" equal "7"; an all-zero run becomes empty and compares
        // as zero.
        string na = a.TrimStart('0'), nb = b.TrimStart('0');
        if (na.Length != nb.Length) return na.Length.CompareTo(nb.Length);
        // With equal lengths, ordinal order of ASCII digits matches numeric order.
        return string.CompareOrdinal(na, nb);
    }
}
