/*
 * Parses a small expression language once in the constructor and evaluates it per call against a
 * caller-supplied name resolver. The constructor turns the source into a token list, and a
 * tokenizing error is either thrown at once or kept for render time. Evaluate walks that list with
 * recursive descent, where each precedence level calls the next tighter one. EvaluateOrTemplate
 * falls back to plain placeholder substitution when a braced source fails to evaluate. The cursor
 * and resolver are instance fields reset by each Evaluate call, so all calls on one instance share
 * them.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Tortabex.Pet;

/// <summary>
/// Template formulas in pet behavior files: placeholders the file author
/// substitutes (<c>{width}</c>, <c>{room.Name}</c>, <c>{count * 1.1:0}</c>).
/// A small, safe expression language: no method calls, no assignment, no
/// unbounded loops. The grammar is deliberately tiny and total.
/// </summary>
internal sealed class PetFormula
{
    private readonly string _source;
    private readonly List<string> _tokens = new();
    /// <summary>
    /// Null when tokenizing succeeded. When set, the source always contains '{', because the
    /// constructor throws otherwise.
    /// </summary>
    private readonly string _syntaxError;

    public PetFormula(string source)
    {
        _source = source ?? string.Empty;
        if (_source.Trim().Length == 0)
            throw new FormatException("empty formula");
        try
        {
            // A failure partway leaves the tokens read so far in the list, so Parameters then
            // lists only the placeholders before the failing character.
            Tokenize();
        }
        catch (FormatException ex)
        {
            // Surface at render time, not load time: the file must still
            // load even when one phrase has a syntax slip.
            _syntaxError = ex.Message;
        }
        // A source without braces cannot be a template, so its syntax error is thrown now. For
        // example, "a @ b" throws here, while "Name {x} @" keeps the error for render time.
        if (_syntaxError is not null && !_source.Contains('{'))
            throw new FormatException(_syntaxError);
    }

    /// <summary>
    /// Render time: evaluate, or — for an inline remark full of braces,
    /// where <c>Name {variable} translation</c> is real prose — substitute
    /// each placeholder separately and leave the literal text alone.
    /// </summary>
    public object EvaluateOrTemplate(Func<string, object> lookup)
    {
        if (_syntaxError is null)
        {
            // Only FormatException on a braced source falls back. Errors from lookup, unknown
            // names and division by zero all count. For "Name {variable} translation", Primary
            // throws on "Name", and the result is "Name " + Text(lookup("variable")) + "
            // translation".
            try { return Evaluate(lookup); }
            catch (FormatException) when (_source.Contains('{')) { /* template */ }
        }
        // Only bare identifiers match, so a dotted placeholder such as {room.Name} stays literal
        // in template mode.
        return Regex.Replace(_source, @"\{([A-Za-z_][A-Za-z0-9_]*)\}",
            m => Text(lookup(m.Groups[1].Value)));
    }

    /// <summary>Identifiers used, for validation and documentation.</summary>
    public IEnumerable<string> Parameters
    {
        // Yields the text between the braces exactly as written, spaces included, once per
        // occurrence.
        get { foreach (string t in _tokens) if (t.StartsWith('{')) yield return t[1..^1]; }
    }

    /// <summary>Evaluate against a name resolver. Returns double, bool or string.</summary>
    public object Evaluate(Func<string, object> lookup)
    {
        _lookup = lookup;
        _at = 0;
        object result = Or();
        // Input left after a complete expression is an error. For example, "1 2" parses 1 and then
        // throws on «2».
        if (_at < _tokens.Count)
            throw new FormatException("unexpected «" + _tokens[_at] + "»");
        return result;
    }

    /// <summary>
    /// Doubles within 1e-9 of an integer print with no decimals, and other doubles print with up to
    /// five. For example, 2.0000000001 gives "2" and 1/3 gives "0.33333".
    /// </summary>
    public static string Text(object v) => v switch
    {
        null => string.Empty,
        double d => d.ToString(Math.Abs(d - Math.Round(d)) < 1e-9 ? "0" : "0.#####",
                               CultureInfo.InvariantCulture),
        bool b => b ? "true" : "false",
        _ => v.ToString()
    };

    private static double Number(object v)
    {
        switch (v)
        {
            case double d: return d;
            case bool b: return b ? 1 : 0;
            // Strings are read by their leading number, so "605.44 m²" gives 605.44. Text with no
            // leading digits leaves an empty prefix, which fails TryParse and throws below.
            case string s when double.TryParse(LeadingNumber(s), NumberStyles.Float,
                                               CultureInfo.InvariantCulture, out double n):
                return n;
            default:
                throw new FormatException($"«{Text(v)}» is not a number");
        }
    }

    private static string LeadingNumber(string s)
    {
        s = (s ?? string.Empty).Trim().Replace(',', '.');   // "605.44 m²" → "605.44"
        int i = 0;
        // Accepts digits and dots anywhere and a sign only at position 0. "1.2.3" passes this scan
        // but fails the later TryParse.
        while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.' || (i == 0 && (s[i] == '-' || s[i] == '+'))))
            i++;
        return s[..i];
    }

    /// <summary>
    /// Null and any other type are false. Empty strings and the literals "false" and "нет" are
    /// false in any case.
    /// </summary>
    private static bool Truth(object v) => v switch
    {
        bool b => b,
        double d => Math.Abs(d) > 1e-12,
        string s => s.Length > 0 && !s.Equals("false", StringComparison.OrdinalIgnoreCase)
                              && !s.Equals("нет", StringComparison.OrdinalIgnoreCase),
        _ => false
    };

    // --- recursive descent: or > and > not > comparison > add > term > unary > primary

    private int _at;
    private Func<string, object> _lookup;

    private string Peek => _at < _tokens.Count ? _tokens[_at] : null;

    private bool Take(string token)
    {
        // The match ignores case, so "AND" and "Or" work as keywords.
        if (Peek is not null && string.Equals(Peek, token, StringComparison.OrdinalIgnoreCase))
        { _at++; return true; }
        return false;
    }

    private void Expect(string token)
    {
        if (!Take(token))
            throw new FormatException($"expected «{token}»" +
                (Peek is null ? "" : $", got «{Peek}»"));
    }

    private object Or()
    {
        object left = And();
        while (Take("or"))
        {
            object right = And();
            // Both operands are always evaluated, so an error on the right side throws even when
            // the left side already decides the result.
            left = Truth(left) || Truth(right);
        }
        return left;
    }

    private object And()
    {
        object left = Not();
        while (Take("and"))
        {
            object right = Not();
            left = Truth(left) && Truth(right);
        }
        return left;
    }

    private object Not()
    {
        if (Take("not"))
            return !Truth(Not());
        return Comparison();
    }

    private object Comparison()
    {
        object left = Additive();
        string[] ops = { "==", "!=", "<=", ">=", "<", ">" };
        foreach (string op in ops)
        {
            // At most one comparison is consumed. In "a < b < c", the second "<" is left over and
            // Evaluate throws on it.
            if (!Take(op)) continue;
            object right = Additive();
            int cmp;
            // Ordering two numeric STRINGS must be numeric: "429 s.f." vs
            // "24 s.f." compared lexically puts 24 first and silently picks
            // the wrong type. Compare numerically when both sides parse.
            double na = 0, nb = 0;
            // The numeric path applies only to ordering operators with at least one string side
            // and a leading number on both sides. For example, "429 s.f." > "24 s.f." compares 429
            // with 24.
            bool numeric = (left is string || right is string)
                && double.TryParse(LeadingNumber(Text(left)), NumberStyles.Float,
                       CultureInfo.InvariantCulture, out na)
                && double.TryParse(LeadingNumber(Text(right)), NumberStyles.Float,
                       CultureInfo.InvariantCulture, out nb)
                && LeadingNumber(Text(left)).Length > 0
                && LeadingNumber(Text(right)).Length > 0
                && op != "==" && op != "!=";
            // Two non-strings compare as numbers, with bools as 1 or 0 and null throwing.
            // Otherwise the trimmed text is compared ignoring case, so "5" == 5 is true but "5.0"
            // == 5 is false.
            cmp = numeric
                ? na.CompareTo(nb)
                : (left is not string && right is not string)
                    ? Number(left).CompareTo(Number(right))
                    : string.Compare(Text(left).Trim(), Text(right).Trim(),
                                     StringComparison.OrdinalIgnoreCase);
            return op switch
            {
                "==" => cmp == 0,
                "!=" => cmp != 0,
                ">" => cmp > 0,
                "<" => cmp < 0,
                ">=" => cmp >= 0,
                _ => cmp <= 0
            };
        }
        return left;
    }

    private object Additive()
    {
        object left = Term();
        while (true)
        {
            if (Take("+"))
            {
                object right = Term();
                // A string on either side turns + into concatenation. If lookup returns "3",
                // {count} + 1 gives "31", yet {count} - 1 gives 2.
                left = left is string || right is string
                    ? Text(left) + Text(right)
                    : Number(left) + Number(right);
            }
            else if (Take("-"))
                left = Number(left) - Number(Term());
            else break;
        }
        return left;
    }

    private object Term()
    {
        object left = Unary();
        while (true)
        {
            if (Take("*")) left = Number(left) * Number(Unary());
            else if (Take("/"))
            {
                double d = Number(Unary());
                // Throws FormatException, so on a braced source EvaluateOrTemplate falls back to
                // the template.
                if (Math.Abs(d) < 1e-12) throw new FormatException("division by zero");
                left = Number(left) / d;
            }
            else break;
        }
        return left;
    }

    private object Unary()
    {
        // Recursion allows "--2". Minus binds tighter than *, and it throws on non-numeric
        // operands.
        if (Take("-")) return -Number(Unary());
        return Primary();
    }

    private object Primary()
    {
        string t = Peek ?? throw new FormatException("formula ended unexpectedly");
        // The token is consumed before its kind is known, so an error message names the next
        // token.
        _at++;
        if (t == "(")
        {
            object v = Or();
            Expect(")");
            return v;
        }
        if (t.StartsWith('{'))
            return _lookup(t[1..^1]);
        if (t.StartsWith('"') || t.StartsWith('\''))
            return t[1..^1];
        // A malformed number such as "1.2.3" fails here and ends at "unknown name".
        if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double n))
            return n;
        if (t.Equals("true", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("да", StringComparison.OrdinalIgnoreCase)) return true;
        if (t.Equals("false", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("нет", StringComparison.OrdinalIgnoreCase)) return false;

        // Library call: name( arg, arg )
        if (Peek == "(")
        {
            _at++;
            var args = new List<object>();
            if (!Take(")"))
            {
                // All three arguments of if are evaluated before choosing, so an error in the
                // unused branch still throws.
                if (t.Equals("if", StringComparison.OrdinalIgnoreCase))
                {
                    bool cond = Truth(Or());
                    Expect(",");
                    object then = Or();
                    Expect(",");
                    object other = Or();
                    Expect(")");
                    return cond ? then : other;
                }
                // Arguments are evaluated left to right before the call.
                do { args.Add(Or()); } while (Take(","));
                Expect(")");
            }
            // Function names ignore case, so UPPER(x) works. An empty if() reaches Call and is
            // reported as an unknown function.
            return Call(t.ToLowerInvariant(), args);
        }
        throw new FormatException($"unknown name «{t}»");
    }

    private static object Call(string name, List<object> a)
    {
        void Need(int count)
        {
            if (a.Count != count)
                throw new FormatException($"{name}() takes {count}");
        }
        switch (name)
        {
            case "upper": Need(1); return Text(a[0]).ToUpperInvariant();
            case "lower": Need(1); return Text(a[0]).ToLowerInvariant();
            // Lowercasing first makes "HELLO world" become "Hello World".
            case "title": Need(1); return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(Text(a[0]).ToLowerInvariant());
            case "trim": Need(1); return Text(a[0]).Trim();
            case "len": Need(1); return (double)Text(a[0]).Length;
            case "left":
            {
                Need(2);
                string s = Text(a[0]);
                // The count is clamped to the string length and truncated by the cast. For
                // example, left("abc", 5) gives "abc" and left("abc", 1.9) gives "a".
                int n = (int)Math.Clamp(Number(a[1]), 0, s.Length);
                return s[..n];
            }
            case "right":
            {
                Need(2);
                string s = Text(a[0]);
                int n = (int)Math.Clamp(Number(a[1]), 0, s.Length);
                // A count of 0 gives ^0, the end of the string, so the result is empty.
                return s[^n..];
            }
            case "replace":
                Need(3);
                // An empty search string returns the input unchanged, because string.Replace
                // rejects an empty old value.
                return Text(a[1]).Length == 0 ? Text(a[0])
                    : Text(a[0]).Replace(Text(a[1]), Text(a[2]), StringComparison.OrdinalIgnoreCase);
            case "contains":
                Need(2);
                return Text(a[0]).IndexOf(Text(a[1]), StringComparison.OrdinalIgnoreCase) >= 0;
            case "number": Need(1); return Number(a[0]);
            case "text": Need(1); return Text(a[0]);
            case "round":
                if (a.Count < 1 || a.Count > 2)
                    throw new FormatException("round() takes 1 or 2");
                // Digits are clamped to 0 through 6, and midpoints round away from zero. For
                // example, round(2.5) gives 3 and round(1.25, 1) gives 1.3.
                return Math.Round(Number(a[0]), a.Count == 2 ? (int)Math.Clamp(Number(a[1]), 0, 6) : 0,
                                  MidpointRounding.AwayFromZero);
            default:
                throw new FormatException($"unknown function «{name}»");
        }
    }

    // --- tokenizer (fully defensive: a bad formula raises FormatException) --

    private void Tokenize()
    {
        string s = _source;
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '"' || c == '\'')
            {
                // A literal ends at the next matching quote, so "it's" inside double quotes stays
                // whole.
                int end = s.IndexOf(c, i + 1);
                if (end < 0) throw new FormatException("unterminated string");
                _tokens.Add(s[i..(end + 1)]);
                i = end + 1;
                continue;
            }
            if (c == '{')
            {
                // A placeholder runs to the first '}', so its contents are neither nested nor
                // checked.
                int end = s.IndexOf('}', i + 1);
                if (end < 0) throw new FormatException("unterminated placeholder");
                _tokens.Add(s[i..(end + 1)]);
                i = end + 1;
                continue;
            }
            // Two-character operators are tested first so that "<=" is not split into "<" and "=".
            if (i + 1 < s.Length && (s.Substring(i, 2) == "==" || s.Substring(i, 2) == "!=" ||
                s.Substring(i, 2) == "<=" || s.Substring(i, 2) == ">=" ||
                s.Substring(i, 2) == "&&" || s.Substring(i, 2) == "||"))
            {
                string two = s.Substring(i, 2);
                _tokens.Add(two == "&&" ? "and" : two == "||" ? "or" : two);
                i += 2;
                continue;
            }
            // A lone "=" becomes a token that no grammar rule accepts, so "a = b" fails with «=».
            if ("+-*/&()<>!,=".IndexOf(c) >= 0)
            {
                _tokens.Add(c == '&' ? "+" : c.ToString());   // '&' reads as '+'
                i++;
                continue;
            }
            // The scan has no exponent, so "1e5" becomes "1" followed by the identifier "e5". A
            // leading sign is handled by Unary.
            if (char.IsDigit(c) || c == '.')
            {
                int start = i;
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                _tokens.Add(s[start..i]);
                continue;
            }
            // IsLetter accepts any script, which lets identifiers such as "да" tokenize.
            if (char.IsLetter(c) || c == '_')
            {
                int start = i;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_')) i++;
                _tokens.Add(s[start..i]);
                continue;
            }
            throw new FormatException($"unexpected character «{c}»");
        }
        // The limit is checked after the full scan, so 401 tokens fail.
        if (_tokens.Count > 400)
            throw new FormatException("formula too long");
    }
}
