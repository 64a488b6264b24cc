using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace LorriTix.Modules.SerialForge
{
    /// <summary>Şablonun parçası — ya düz metin ya da `{Token}`.</summary>
    sealed class SfSegment
    {
        public bool IsLiteral;
        public string Text;                 // literal olduğunda
        public string Name;                 // "Cap"
        public string Arg;                  // {Cap:KAPAKNO} → KAPAKNO
        public string Filters;              // " | upper | pad:4" (ayraçtan itibaren, olduğu gibi)

        public bool IsCounter { get { return !IsLiteral && string.Equals(Name, "Counter", StringComparison.OrdinalIgnoreCase); } }
        public string Raw { get { return IsLiteral ? Text : "{" + Name + (Arg != null ? ":" + Arg : "") + Filters + "}"; } }
    }

    sealed class SfMissingValueException : Exception
    {
        public SfMissingValueException(string token) : base(token) { Token = token; }
        public string Token { get; }
    }

    /// <summary>PDM+ şablon dili: `{Token:Arg | filtre}`; `{{` ve `}}` düz
    /// süslü parantezdir. `{Counter:0000}` yalnızca ayrılmış bir sayaçla açılır.</summary>
    sealed class SfTemplate
    {
        public string Source { get; }
        public IReadOnlyList<SfSegment> Segments { get; }

        /// <summary>Şablonda en az bir Counter atomu var mı?</summary>
        public bool HasCounter { get { return Segments.Any(s => s.IsCounter); } }

        SfTemplate(string source, List<SfSegment> segments)
        {
            Source = source;
            Segments = segments;
        }

        // ---------------- parse ----------------

        public static SfTemplate Parse(string template)
        {
            var segs = new List<SfSegment>();
            var sb = new StringBuilder();
            void Flush()
            {
                if (sb.Length > 0) { segs.Add(new SfSegment { IsLiteral = true, Text = sb.ToString() }); sb.Clear(); }
            }
            string t = template ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (c == '{')
                {
                    // "{{" gives a literal '{'. Otherwise the token runs to the first '}', so a
                    // token cannot contain '}'.
                    if (i + 1 < t.Length && t[i + 1] == '{') { sb.Append('{'); i++; continue; }
                    int close = t.IndexOf('}', i + 1);
                    if (close < 0) throw new FormatException("Unclosed '{' at " + i);
                    Flush();
                    string inner = t.Substring(i + 1, close - i - 1);
                    int bar = inner.IndexOf('|');
                    string head = bar >= 0 ? inner.Substring(0, bar) : inner;
                    int colon = head.IndexOf(':');
                    string name = (colon >= 0 ? head.Substring(0, colon) : head).Trim();
                    if (name.Length == 0) throw new FormatException("Empty token at " + i);
                    segs.Add(new SfSegment
                    {
                        Name = name,
                        Arg = colon >= 0 ? head.Substring(colon + 1) : null,
                        Filters = bar >= 0 ? inner.Substring(bar) : ""
                    });
                    i = close;
                    continue;
                }
                if (c == '}')
                {
                    if (i + 1 < t.Length && t[i + 1] == '}') { sb.Append('}'); i++; continue; }
                    throw new FormatException("Unexpected '}' at " + i);
                }
                sb.Append(c);
            }
            Flush();
            return new SfTemplate(template, segs);
        }

        public static string Validate(string template)
        {
            try { Parse(template); return null; }
            catch (FormatException ex) { return ex.Message; }
        }

        /// <summary>{Counter:0000} → n'yi 0000 genişliğine pad et
        /// ({Counter:4} ve {Counter:D4} de aynı genişliği verir).</summary>
        public static string FormatCounter(long n, string arg)
        {
            string s = (arg ?? "").Trim();
            int width = 0;
            if (s.Length > 0)
            {
                // "0000" and "4" both give width 4. An unrecognized argument gives no padding.
                if (s.All(ch => ch == '0')) width = s.Length;
                else if (int.TryParse(s, out int lit)) width = lit;          // {Counter:4}
                else if (s.Length > 1 && (s[0] == 'D' || s[0] == 'd') &&
                         int.TryParse(s.Substring(1), out int d)) width = d; // {Counter:D4}
            }
            // The sign is padded separately: -7 with width 3 gives "-007". long.MinValue makes
            // Math.Abs throw.
            string body = Math.Abs(n).ToString(CultureInfo.InvariantCulture);
            if (width > 0 && body.Length < width) body = body.PadLeft(width, '0');
            return n < 0 ? "-" + body : body;
        }

        // ---------------- render ----------------

        /// <summary>Şablonu doldur. strict: sayaç verilmemişse ya da bir token
        /// boş kalırsa SfMissingValueException; değilse sayaç yerine bağlamdaki
        /// "Number" değeri, boş token yerine boş metin yazılır.</summary>
        public string Render(SfContext ctx, SfAllocated counter = null, bool strict = true)
        {
            var sb = new StringBuilder();
            foreach (SfSegment s in Segments)
            {
                if (s.IsLiteral) { sb.Append(s.Text); continue; }
                string value;
                if (s.IsCounter)
                {
                    if (counter == null)
                    {
                        if (strict) throw new SfMissingValueException(s.Raw);
                        value = ctx?.Resolve("Number", null) ?? "";
                    }
                    else value = counter.Text ?? FormatCounter(counter.Number, s.Arg);
                }
                else
                {
                    value = ctx?.Resolve(s.Name, s.Arg);
                }
                // Filters run before the emptiness check, so a filter can supply or remove a
                // value.
                if (!string.IsNullOrEmpty(s.Filters)) value = ApplyFilters(value, s.Filters);
                if (string.IsNullOrEmpty(value) && strict) throw new SfMissingValueException(s.Raw);
                sb.Append(value ?? "");
            }
            return sb.ToString();
        }

        /// <summary>Filtreler Core'un TokenTemplate'i ile uygulanır.</summary>
        public static string ApplyFilters(string value, string filters)
        {
            // The value is wrapped as token V so that only the filter syntax is reused.
            return Sofa.Core.Text.TokenTemplate.Render("{V" + filters + "}",
                (n, a) => n == "V" ? value : null);
        }

        // ---------------- toleranslı eşleme (SayAl) ----------------

        /// <summary>Şablonu çapalanmış (^...$) düzenli ifadeye çevirir.
        /// Sayaç `__n` grubunda, Cap/Input ve serbest değerler `c_...` named
        /// group'larında yakalanır; tarih rakam dizisi, diğer yerleşik atomlar
        /// lazy joker olur. `capturePattern`: değer için özel desen üretici.
        /// Aynı isimli tekrarlar back-reference (\k<name>) olur.</summary>
        public Regex ToRegex(Func<string, string> capturePattern = null)
        {
            var sb = new StringBuilder("^");
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (SfSegment s in Segments)
            {
                if (s.IsLiteral) { sb.Append(Regex.Escape(s.Text)); continue; }
                if (s.IsCounter)
                {
                    // A repeated counter must match the same digits as the first one, for example
                    // "12-12" and not "12-13".
                    if (seen.Add("__n")) sb.Append(@"(?<__n>\d+)");
                    else sb.Append(@"\k<__n>");
                    continue;
                }
                string nm = s.Name.ToLowerInvariant();
                string key = null;
                if (nm == "cap" || nm == "input") key = s.Arg;
                else if (!IsBuiltIn(nm)) key = s.Name;            // serbest değer
                // Date is checked before the capture key. The non-built-in test has already put it
                // into the wildcard branch, which this skips.
                if (nm == "date") { sb.Append(@"\d+"); continue; } // tarih her zaman rakam
                if (key != null)
                {
                    string g = GroupName(key);
                    string p = capturePattern != null ? capturePattern(key) : null;
                    // ".+?" is lazy, so adjacent captures with no literal between them split at
                    // the shortest match.
                    if (seen.Add(g)) sb.Append("(?<" + g + ">" + (string.IsNullOrEmpty(p) ? ".+?" : "(?:" + p + ")") + ")");
                    // A key repeated in another case refers back to the group under its first spelling.
                    else { seen.TryGetValue(g, out g); sb.Append("\\k<" + g + ">"); }
                }
                else sb.Append(".+?");
            }
            sb.Append("$");
            return new Regex(sb.ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>Başka bir regexin İÇİNE gömülebilir hale getirir: çapaları
        /// (^ ve $) kırpar ve named group'ları geri başvurularıyla "e_" önekiyle yeniden adlandırır.
        /// Geçersiz regex → null.</summary>
        public static string Embeddable(string anchoredRegex)
        {
            if (string.IsNullOrWhiteSpace(anchoredRegex)) return null;
            string s = anchoredRegex.Trim();
            if (s.StartsWith("^", StringComparison.Ordinal)) s = s.Substring(1);
            // \$ ile biten ifade çapa DEĞİL literaldir — yalnız kaçışsız $ kırpılır.
            if (s.EndsWith("$", StringComparison.Ordinal) && !s.EndsWith("\\$", StringComparison.Ordinal)) s = s.Substring(0, s.Length - 1);
            // Named groups and their back-references take the prefix "e_" so that group names cannot
            // clash with the outer regex's "__n" and "c_" groups.
            s = Regex.Replace(s, @"(\(\?<|\\k<)([A-Za-z_][A-Za-z0-9_]*)>", "$1e_$2>");
            try { new Regex(s); return s; } catch (ArgumentException) { return null; }
        }

        static bool IsBuiltIn(string lower)
        {
            return lower == "var" || lower == "foldervar" || lower == "date" ||
                   lower == "ext" || lower == "type" || lower == "config" ||
                   lower == "filename" || lower == "foldername" || lower == "user" ||
                   lower == "counter";
        }

        public static string GroupName(string name)
        {
            var sb = new StringBuilder("c_");
            string s = name ?? "";
            // Characters that are not ASCII letters or digits become '_'. "Kapak-No" and "Kapak
            // No" therefore share group c_Kapak_No.
            for (int i = 0; i < s.Length; i++) sb.Append(char.IsLetterOrDigit(s[i]) && s[i] < 128 ? s[i] : '_');
            return sb.ToString();
        }

        /// <summary>Regex group adı → çıkarım/bağlam anahtarı eşlemesi
        /// (ToRegex'teki group adlarıyla birebir aynı).</summary>
        public System.Collections.Generic.Dictionary<string, string> CaptureNames()
        {
            var map = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var s in Segments.Where(x => !x.IsLiteral && !x.IsCounter))
            {
                string nm = s.Name.ToLowerInvariant();
                string key = nm == "cap" || nm == "input" ? s.Arg : !IsBuiltIn(nm) ? s.Name : null;
                // Keys that map to the same group name overwrite each other, and the last one
                // wins.
                if (key != null) map[GroupName(key)] = key;
            }
            return map;
        }

        public IEnumerable<string> ReferencedNames()
        {
            return Segments.Where(s => !s.IsLiteral && !s.IsCounter)
                           .Select(s => s.Name.ToLowerInvariant() == "cap" || s.Name.ToLowerInvariant() == "input" ? s.Arg : s.Name)
                           .Distinct(StringComparer.OrdinalIgnoreCase);
        }
    }
}
