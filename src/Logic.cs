/*
 * Ranks entries against a typed query and evaluates simple arithmetic typed as text. Fold turns
 * names and queries into lowercase letter-and-digit keys, with katakana turned into hiragana.
 * Score compares those keys in fixed tiers and adds a capped bonus from Entry.Uses, and Search
 * sorts entries by that score. Queries made only of ASCII letters and hyphens are also converted
 * to hiragana by ToKana, so romaji can match kana names. Calc parses with Expr, Term, Power and
 * Unary, which share one position index passed by ref, and Format prints the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ElsaRex
{
    public static class Logic
    {
        /// <summary>
        /// NFKC first turns full-width ASCII and half-width katakana into their ordinary forms,
        /// then lowercasing and the katakana shift make both spellings fold to one key; spaces and
        /// punctuation are dropped.
        /// </summary>
        public static string Fold(string s)
        {
            var sb = new StringBuilder();
            foreach (var chRaw in (s ?? "").Normalize(NormalizationForm.FormKC).ToLowerInvariant())
            {
                char ch = chRaw;
                // Katakana in this range sits 0x60 above the matching hiragana, so the shift turns
                // both scripts into the same letter.
                if (ch >= 'ァ' && ch <= 'ヶ') ch = (char)(ch - 0x60);
                if (char.IsLetterOrDigit(ch)) sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Takes the first letter or digit of each word, where words are split by whitespace, '-',
        /// '_' or '.'; "Visual Studio-Code" gives "vsc". A word whose first character is not a
        /// letter or digit, such as "(x", adds nothing.
        /// </summary>
        public static string Initials(string name)
        {
            var sb = new StringBuilder();
            bool head = true;
            foreach (var ch in name ?? "")
            {
                if (char.IsWhiteSpace(ch) || ch == '-' || ch == '_' || ch == '.') { head = true; continue; }
                if (head && char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
                head = false;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns 0 for no match; otherwise the first matching tier wins, e.g. name "notepad",
        /// query "note": prefix tier 800 - 3*10 = 770, plus 4 uses * 30 = 890.
        /// </summary>
        public static int Score(Entry e, string query)
        {
            var q = Fold(query);
            if (q.Length == 0) return 0;
            var name = Fold(e.Name);
            int s;
            // Longer leftover text lowers the prefix and word-start scores by 10 per character (at
            // most 300), and a later substring position lowers the contains score (at most 100).
            if (name == q) s = 1000;
            else if (name.StartsWith(q)) s = 800 - Math.Min(300, (name.Length - q.Length) * 10);
            else if (WordStart(e.Name, q)) s = 780 - Math.Min(300, (name.Length - q.Length) * 10);
            else if (Initials(e.Name).StartsWith(q) && q.Length >= 2) s = 600;
            else if (name.Contains(q)) s = 450 - Math.Min(100, name.IndexOf(q));
            else if (q.Length >= 3 && Subseq(name, q)) s = 200;
            else return 0;
            // The usage bonus is capped at 300, so it lets frequent entries overtake nearby tiers
            // without beating an exact match with no uses by much.
            return s + Math.Min(300, e.Uses * 30);
        }

        /// <summary>
        /// Splits the raw name, not the folded one, so word boundaries survive; each word is folded
        /// before the prefix test.
        /// </summary>
        static bool WordStart(string name, string q)
        {
            foreach (var w in (name ?? "").Split(new[] { ' ', '-', '_', '(', ')', '（', '）', '・' },
                StringSplitOptions.RemoveEmptyEntries))
                if (Fold(w).StartsWith(q)) return true;
            return false;
        }

        /// <summary>
        /// Greedy in-order match: true when every query character appears in the name in order,
        /// gaps allowed.
        /// </summary>
        static bool Subseq(string n, string q)
        {
            int j = 0;
            foreach (char c in n)
                if (j < q.Length && c == q[j]) j++;
            return j == q.Length;
        }

        /// <summary>
        /// ToKana takes the first entry here that matches at its position, so each position
        /// consumes one romaji spelling.
        /// </summary>
        static readonly string[][] RK = {
            new[]{"kya","きゃ"},new[]{"kyu","きゅ"},new[]{"kyo","きょ"},new[]{"sha","しゃ"},new[]{"shu","しゅ"},
            new[]{"sho","しょ"},new[]{"shi","し"},new[]{"chi","ち"},new[]{"tsu","つ"},new[]{"cha","ちゃ"},
            new[]{"chu","ちゅ"},new[]{"cho","ちょ"},new[]{"nya","にゃ"},new[]{"nyu","にゅ"},new[]{"nyo","にょ"},
            new[]{"hya","ひゃ"},new[]{"hyu","ひゅ"},new[]{"hyo","ひょ"},new[]{"mya","みゃ"},new[]{"myu","みゅ"},
            new[]{"myo","みょ"},new[]{"rya","りゃ"},new[]{"ryu","りゅ"},new[]{"ryo","りょ"},new[]{"gya","ぎゃ"},
            new[]{"gyu","ぎゅ"},new[]{"gyo","ぎょ"},new[]{"ja","じゃ"},new[]{"ju","じゅ"},new[]{"jo","じょ"},
            new[]{"ji","じ"},new[]{"fu","ふ"},
            new[]{"ka","か"},new[]{"ki","き"},new[]{"ku","く"},new[]{"ke","け"},new[]{"ko","こ"},
            new[]{"sa","さ"},new[]{"si","し"},new[]{"su","す"},new[]{"se","せ"},new[]{"so","そ"},
            new[]{"ta","た"},new[]{"ti","ち"},new[]{"tu","つ"},new[]{"te","て"},new[]{"to","と"},
            new[]{"na","な"},new[]{"ni","に"},new[]{"nu","ぬ"},new[]{"ne","ね"},new[]{"no","の"},
            new[]{"ha","は"},new[]{"hi","ひ"},new[]{"hu","ふ"},new[]{"he","へ"},new[]{"ho","ほ"},
            new[]{"ma","ま"},new[]{"mi","み"},new[]{"mu","む"},new[]{"me","め"},new[]{"mo","も"},
            new[]{"ya","や"},new[]{"yu","ゆ"},new[]{"yo","よ"},
            new[]{"ra","ら"},new[]{"ri","り"},new[]{"ru","る"},new[]{"re","れ"},new[]{"ro","ろ"},
            new[]{"wa","わ"},new[]{"wo","を"},
            new[]{"ga","が"},new[]{"gi","ぎ"},new[]{"gu","ぐ"},new[]{"ge","げ"},new[]{"go","ご"},
            new[]{"za","ざ"},new[]{"zi","じ"},new[]{"zu","ず"},new[]{"ze","ぜ"},new[]{"zo","ぞ"},
            new[]{"da","だ"},new[]{"di","ぢ"},new[]{"du","づ"},new[]{"de","で"},new[]{"do","ど"},
            new[]{"ba","ば"},new[]{"bi","び"},new[]{"bu","ぶ"},new[]{"be","べ"},new[]{"bo","ぼ"},
            new[]{"pa","ぱ"},new[]{"pi","ぴ"},new[]{"pu","ぷ"},new[]{"pe","ぺ"},new[]{"po","ぽ"},
            new[]{"la","ら"},new[]{"li","り"},new[]{"lu","る"},new[]{"le","れ"},new[]{"lo","ろ"},
            new[]{"va","ば"},new[]{"vi","び"},new[]{"vu","ぶ"},new[]{"ve","べ"},new[]{"vo","ぼ"},
            new[]{"a","あ"},new[]{"i","い"},new[]{"u","う"},new[]{"e","え"},new[]{"o","お"},new[]{"-","ー"}
        };

        public static string ToKana(string s)
        {
            s = (s ?? "").ToLowerInvariant();
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length;)
            {
                // A doubled consonant other than 'n' emits the small tsu and consumes only the
                // first letter, so "gakkou" gives がっこう.
                if (i + 1 < s.Length && s[i] == s[i + 1] && "bcdfghjklmpqrstvwxyz".IndexOf(s[i]) >= 0 && s[i] != 'n')
                { sb.Append('っ'); i++; continue; }
                // An 'n' at the end or before a non-vowel other than 'y' becomes ん; a doubled "nn"
                // is consumed whole.
                if (s[i] == 'n' && (i + 1 == s.Length || "aiueoy".IndexOf(s[i + 1]) < 0))
                { sb.Append('ん'); i += (i + 1 < s.Length && s[i + 1] == 'n' ? 2 : 1); continue; }
                bool hit = false;
                foreach (var r in RK)
                    if (string.Compare(s, i, r[0], 0, r[0].Length, StringComparison.Ordinal) == 0)
                    { sb.Append(r[1]); i += r[0].Length; hit = true; break; }
                // Any position with no table match, such as a digit or "q", makes the whole
                // conversion fail.
                if (!hit) return null;
            }
            return sb.ToString();
        }

        public static List<Entry> Search(IEnumerable<Entry> all, string query, int max)
        {
            // && binds tighter than ||, so the test accepts ASCII letters and '-'.
            if (query != null && query.Length >= 2 && query.All(c => c < 128 && char.IsLetter(c) || c == '-'))
            {
                string kana = ToKana(query);
                // The kana score is reduced by 50 so that a direct match on the typed text ranks
                // first on equal terms; ties go to the shorter name.
                return all.Select(e => new { e, k = Math.Max(Score(e, query), kana != null ? Score(e, kana) - 50 : 0) })
                          .Where(x => x.k > 0).OrderByDescending(x => x.k).ThenBy(x => x.e.Name.Length)
                          .Take(max).Select(x => x.e).ToList();
            }
            return all.Select(e => new { e, k = Score(e, query) }).Where(x => x.k > 0)
                      .OrderByDescending(x => x.k).ThenBy(x => x.e.Name.Length)
                      .Take(max).Select(x => x.e).ToList();
        }

        /// <summary>
        /// Returns null unless the text is a complete, finite arithmetic expression.
        /// </summary>
        public static double? Calc(string text)
        {
            var s = (text ?? "").Normalize(NormalizationForm.FormKC)
                .Replace("×", "*").Replace("÷", "/").Replace(" ", "").Replace(",", "").Trim();
            if (s.StartsWith("=")) s = s.Substring(1);
            if (s.Length == 0 || !s.Any(char.IsDigit) || s.Any(c => !"0123456789.+-*/^%()".Contains(c))) return null;
            // A bare number such as "42" has no operator and is refused, while "-5" passes because
            // '-' counts.
            if (!s.Any(c => "+-*/^%".Contains(c))) return null;
            // The parse must consume every character; division by zero gives Infinity and is
            // refused, and malformed numbers like "1.2.3" throw and are caught.
            try { int i = 0; double v = Expr(s, ref i); return i == s.Length && !double.IsNaN(v) && !double.IsInfinity(v) ? v : (double?)null; }
            catch { return null; }
        }
        static double Expr(string s, ref int i)
        {
            double v = Term(s, ref i);
            while (i < s.Length && (s[i] == '+' || s[i] == '-'))
            { char op = s[i++]; double r = Term(s, ref i); v = op == '+' ? v + r : v - r; }
            return v;
        }
        static double Term(string s, ref int i)
        {
            double v = Power(s, ref i);
            while (i < s.Length && (s[i] == '*' || s[i] == '/'))
            { char op = s[i++]; double r = Power(s, ref i); v = op == '*' ? v * r : v / r; }
            return v;
        }
        /// <summary>
        /// Recursing on the right makes '^' right-associative: 2^3^2 is 2^9.
        /// </summary>
        static double Power(string s, ref int i)
        {
            double v = Unary(s, ref i);
            if (i < s.Length && s[i] == '^') { i++; return Math.Pow(v, Power(s, ref i)); }
            return v;
        }
        /// <summary>
        /// Because Power calls Unary, a sign binds tighter than '^': "-2^2" becomes (-2)^2 = 4.
        /// </summary>
        static double Unary(string s, ref int i)
        {
            if (i < s.Length && s[i] == '-') { i++; return -Unary(s, ref i); }
            if (i < s.Length && s[i] == '+') { i++; return Unary(s, ref i); }
            double v;
            if (i < s.Length && s[i] == '(')
            {
                i++; v = Expr(s, ref i);
                if (i >= s.Length || s[i] != ')') throw new FormatException();
                i++;
            }
            else
            {
                int st = i;
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                if (st == i) throw new FormatException();
                v = double.Parse(s.Substring(st, i - st), System.Globalization.CultureInfo.InvariantCulture);
            }
            // A trailing '%' divides the value just parsed by 100, so "200*10%" is 20.
            if (i < s.Length && s[i] == '%') { i++; v /= 100.0; }
            return v;
        }

        public static string Format(double v)
        {
            // Values within 1e-9 of a whole number print as integers with thousands separators;
            // other values keep up to 10 decimals, so 0.1+0.2 prints "0.3".
            if (Math.Abs(v - Math.Round(v)) < 1e-9 && Math.Abs(v) < 1e15)
                return Math.Round(v).ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);
            return v.ToString("#,0.##########", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
