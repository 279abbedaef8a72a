// Stand-in for the AI assistant behind POST /api/ai, for tests and local runs: the real assistant
// is a service that no package provides, so this one computes a plain reply from the question it
// is sent (the result of an arithmetic expression, or a reply built from its words).
using System.Globalization;
using System.Text.RegularExpressions;

namespace GalriTro.Server;

static class Ai
{
    public static string Reply(string question)
    {
        var q = question.Trim();
        var expr = Regex.Matches(q, @"[\d.,\s()+\-*/]+").Select(m => m.Value.Trim()).FirstOrDefault(v => Regex.IsMatch(v, @"\d\s*[+\-*/]\s*[\d(]"));
        if (expr != null && TryEval(expr.Replace(',', '.'), out var value))
            return $"{expr} = {value.ToString("0.########", CultureInfo.InvariantCulture)}";
        var words = Regex.Matches(q.ToLowerInvariant(), @"\p{L}+").Select(m => m.Value).ToList();
        var topic = words.OrderByDescending(w => w.Length).FirstOrDefault() ?? q;
        return q.EndsWith("?")
            ? $"Bună întrebare despre „{topic}”. Ai întrebat: „{q}” ({words.Count} cuvinte). Spune-mi ce știi deja și te ajut mai departe."
            : $"Am notat: „{q}”. Vrei să-ți spun mai multe despre „{topic}”?";
    }

    /// <summary>+ - * / and parentheses, usual precedence.</summary>
    static bool TryEval(string s, out double value)
    {
        int i = 0;
        s = s.Replace(" ", "");
        try
        {
            value = Sum();
            return i == s.Length && double.IsFinite(value);
        }
        catch (FormatException) { value = 0; return false; }

        double Sum()
        {
            var v = Product();
            while (i < s.Length && s[i] is '+' or '-') v = s[i++] == '+' ? v + Product() : v - Product();
            return v;
        }
        double Product()
        {
            var v = Atom();
            while (i < s.Length && s[i] is '*' or '/') v = s[i++] == '*' ? v * Atom() : v / Atom();
            return v;
        }
        double Atom()
        {
            if (i < s.Length && s[i] == '-') { i++; return -Atom(); }
            if (i < s.Length && s[i] == '(')
            {
                i++;
                var v = Sum();
                if (i >= s.Length || s[i++] != ')') throw new FormatException();
                return v;
            }
            int start = i;
            while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
            return double.Parse(s.AsSpan(start, i - start), CultureInfo.InvariantCulture);
        }
    }
}
