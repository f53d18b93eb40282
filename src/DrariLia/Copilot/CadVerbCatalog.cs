/*
 * Builds, once and on first use, a name-sorted list of the curated CAD verbs by reflecting over
 * CadCommandExecutor methods that carry [CadVerb] and [VerbParam]. It then answers the agent's
 * catalogue, help and call requests from that list. Describe and Help turn entries into plain
 * dictionaries for JSON, and Find and Suggest look names up. Invoke checks a parameter dictionary
 * against the verb's declared parameters, then calls the method through reflection with a
 * BridgeArgs built from the values it accepted. A verb's domain is the text before its first dot,
 * and it decides both the grouping and the document types a verb reports.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Newtonsoft.Json.Linq;

namespace DrariLia.Copilot
{
    /// <summary>Describes one [CadVerb] method of CadCommandExecutor.</summary>
    public class CadVerbInfo
    {
        /// <summary>
        /// The declared domain.verb name from the attribute, such as sketch.arc; Find, Suggest and
        /// Domain all work from it.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Set by DocumentTypesOf from the domain; it is empty for a domain that method does not
        /// list.
        /// </summary>
        public string[] DocumentTypes { get; set; }

        internal CadVerbAttribute Verb { get; set; }

        /// <summary>
        /// Kept in the order reflection returns the attributes; drives the compact params string,
        /// the help schema and every check in Invoke.
        /// </summary>
        internal List<VerbParamAttribute> Params { get; set; } = new List<VerbParamAttribute>();

        /// <summary>
        /// Invoke passes exactly one BridgeArgs argument, so the method's signature has to accept
        /// that single argument.
        /// </summary>
        internal MethodInfo Method { get; set; }

        /// <summary>
        /// The short form is for listings: a summary plus a params string where required names
        /// carry a trailing star, e.g. two params with only the first required give "length*,
        /// direction". With help set, it also adds the geometry flag, the long doc when present,
        /// and a schema for each parameter.
        /// </summary>
        public Dictionary<string, object> Describe(bool help = false)
        {
            var d = new Dictionary<string, object>
            {
                ["name"] = Name,
                ["summary"] = Verb.Description ?? "",
                ["params"] = string.Join(", ", Params.Select(p => p.Name + (p.Required ? "*" : ""))),
                ["mutates"] = Verb.Mutates,
                ["document_types"] = DocumentTypes,
            };
            if (!help) return d;

            d["reports_geometry"] = Verb.ReportsGeometry;
            if (!string.IsNullOrEmpty(Verb.Doc)) d["doc"] = Verb.Doc;
            d["parameters"] = Params.Select(p =>
            {
                var e = new Dictionary<string, object>
                {
                    ["name"] = p.Name,
                    ["type"] = p.Type,
                    ["description"] = p.Description ?? "",
                    ["required"] = p.Required,
                };
                // Default appears only when one was set, and enum is sent as the trimmed list from
                // EnumValues rather than the raw comma text.
                if (p.Default != null) e["default"] = p.Default;
                if (!string.IsNullOrEmpty(p.Enum)) e["enum"] = CadVerbCatalog.EnumValues(p);
                return e;
            }).ToList();
            return d;
        }
    }

    /// <summary>The catalogue of CAD verbs, found by reflection over the
    /// [CadVerb]/[VerbParam] methods of CadCommandExecutor.</summary>
    public static class CadVerbCatalog
    {
        /// <summary>
        /// Lazy defers the reflection scan to first use and, in its default thread-safe mode, runs
        /// Discover once even when several bridge request threads ask at the same time.
        /// </summary>
        private static readonly Lazy<List<CadVerbInfo>> Verbs = new Lazy<List<CadVerbInfo>>(Discover);

        private static List<CadVerbInfo> Discover()
        {
            // Non-public methods are scanned too, so a private method marked [CadVerb] still
            // becomes a verb; the ordinal sort gives a stable listing order and a fixed first
            // match for Find.
            return typeof(CadCommandExecutor)
                .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Select(m => new { Method = m, Verb = m.GetCustomAttribute<CadVerbAttribute>() })
                .Where(x => x.Verb != null)
                .Select(x => new CadVerbInfo
                {
                    Name = x.Verb.Name,
                    Verb = x.Verb,
                    Method = x.Method,
                    Params = x.Method.GetCustomAttributes<VerbParamAttribute>().ToList(),
                    DocumentTypes = DocumentTypesOf(x.Verb.Name),
                })
                .OrderBy(v => v.Name, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>The documents a verb works on, from its domain: part and sketch verbs need a
        /// part, asm verbs an assembly, inspect verbs a part or an assembly.</summary>
        private static string[] DocumentTypesOf(string name)
        {
            // Example: sketch.arc has domain sketch and so gets ["part"]; a name without a dot has
            // domain "" and gets an empty array.
            switch (Domain(name))
            {
                case "part":
                case "sketch": return new[] { "part" };
                case "asm": return new[] { "assembly" };
                case "inspect": return new[] { "part", "assembly" };
                default: return new string[0];
            }
        }

        private static string Domain(string name)
        {
            // A null name counts as empty; dot > 0 means a leading dot (".arc") or no dot gives
            // "", otherwise the text before the first dot, e.g. "inspect.find_face" gives
            // "inspect".
            int dot = (name ?? "").IndexOf('.');
            return dot > 0 ? name.Substring(0, dot) : "";
        }

        /// <summary>
        /// Splits the comma list, trims each item and drops blanks: "blind, mid ," gives ["blind",
        /// "mid"]; a null Enum gives an empty list, which Invoke reads as no restriction.
        /// </summary>
        internal static List<string> EnumValues(VerbParamAttribute p) =>
            (p.Enum ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

        public static object Describe(string domain)
        {
            // Normalises the filter: " Part. " becomes "part", and null or blank means every
            // domain.
            string wanted = (domain ?? "").Trim().TrimEnd('.').ToLowerInvariant();
            // Verb counts per domain, taken before filtering so both the reply and the error
            // message list every domain.
            var domains = Verbs.Value.GroupBy(v => Domain(v.Name)).ToDictionary(g => g.Key, g => (object)g.Count());
            // Only a non-empty filter can be unknown; an empty one falls through to the full
            // listing.
            if (wanted.Length > 0 && !domains.ContainsKey(wanted))
                throw new BridgeCommandException("bad_request",
                    "Unknown verb domain '" + domain + "'. Domains: " + string.Join(", ", domains.Keys) + ".");

            var verbs = Verbs.Value.Where(v => wanted.Length == 0 || Domain(v.Name) == wanted)
                .Select(v => (object)v.Describe()).ToList();
            return new Dictionary<string, object>
            {
                ["domain"] = wanted.Length == 0 ? "all" : wanted,
                ["count"] = verbs.Count,
                ["domains"] = domains,
                ["verbs"] = verbs,
                ["note"] = "Parameters marked * are required. cad_verb_help {name} gives a verb's full documentation and parameter schema.",
            };
        }

        public static CadVerbInfo Find(string name)
        {
            // Null or blank names give null, which Help turns into an unknown-verb error with
            // suggestions.
            if (string.IsNullOrWhiteSpace(name)) return null;
            string n = name.Trim();
            // The match is trimmed and case-insensitive, so " Sketch.Arc" finds sketch.arc.
            return Verbs.Value.FirstOrDefault(v => string.Equals(v.Name, n, StringComparison.OrdinalIgnoreCase));
        }

        public static object Help(string name)
        {
            var verb = Find(name);
            if (verb == null)
                throw new BridgeCommandException("bad_request", "Unknown verb '" + name + "'. " + Suggest(name));
            return verb.Describe(help: true);
        }

        /// <summary>The nearest verb names to a name that is not in the catalogue.</summary>
        public static string Suggest(string name)
        {
            string n = (name ?? "").Trim().ToLowerInvariant();
            // tail is the text after the first dot, or the whole input when there is no dot, so a
            // bare verb name is still compared with each verb's own tail.
            string tail = n.Contains('.') ? n.Substring(n.IndexOf('.') + 1) : n;
            // Worked example: "prt.arc" against sketch.arc scores min(full distance, 0 + 1) = 1.
            // Only scores up to max(2, tail length / 3) survive, so a 9-character tail allows 3.
            // The four lowest are kept, with ties broken by name.
            var ranked = Verbs.Value
                .Select(v =>
                {
                    string vn = v.Name.ToLowerInvariant();
                    // A catalogue name without a dot gives IndexOf -1 here, so vt is the whole
                    // name.
                    string vt = vn.Substring(vn.IndexOf('.') + 1);
                    // The whole name, or just the verb part when the domain was wrong or left out.
                    int score = Math.Min(Distance(n, vn), Distance(tail, vt) + 1);
                    // A shared substring of three or more characters counts as close: a tail that
                    // contains the input, or is contained in it, scores at most 2.
                    if (tail.Length >= 3 && (vt.Contains(tail) || tail.Contains(vt))) score = Math.Min(score, 2);
                    return new { v.Name, Score = score };
                })
                .Where(x => x.Score <= Math.Max(2, tail.Length / 3))
                .OrderBy(x => x.Score).ThenBy(x => x.Name, StringComparer.Ordinal)
                .Take(4)
                .Select(x => x.Name)
                .ToList();
            // When nothing is close, the reply lists the distinct domains in catalogue order
            // instead.
            if (ranked.Count == 0)
                return "No verb is close; cad_verbs lists the catalogue (domains: "
                    + string.Join(", ", Verbs.Value.Select(v => Domain(v.Name)).Distinct()) + ").";
            return "Did you mean " + string.Join(", ", ranked) + "?";
        }

        /// <summary>
        /// Levenshtein distance with unit cost for insert, delete and substitute over a full (a+1)
        /// by (b+1) table; e.g. "arc" to "arcs" is 1, and "" to "line" is 4.
        /// </summary>
        private static int Distance(string a, string b)
        {
            var d = new int[a.Length + 1, b.Length + 1];
            for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
            for (int j = 0; j <= b.Length; j++) d[0, j] = j;
            for (int i = 1; i <= a.Length; i++)
                for (int j = 1; j <= b.Length; j++)
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                        d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            return d[a.Length, b.Length];
        }

        /// <summary>
        /// Checks the parameters against the verb's [VerbParam]s - unknown names, missing required
        /// ones, the JSON type and the allowed values - then runs the verb. A parameter that is
        /// left out is left out: each verb reads it with the same default it declares, and some
        /// verbs act on whether a parameter was given at all (sketch.arc's direction,
        /// inspect.find_face's axis for a cylinder).
        /// </summary>
        public static object Invoke(CadCommandExecutor executor, CadVerbInfo verb, Dictionary<string, object> parameters)
        {
            if (executor == null) throw new ArgumentNullException(nameof(executor));
            if (verb == null) throw new ArgumentNullException(nameof(verb));
            // C# nulls and JSON nulls are dropped first, so a parameter sent as null counts as
            // left out: it can fail the required check, and the verb sees it as absent.
            var given = (parameters ?? new Dictionary<string, object>())
                .Where(kv => !IsNull(kv.Value))
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);

            // Names are compared case-sensitively here (ordinal keys and ==), so "Radius" is
            // unknown to a verb that declares "radius"; every unknown name is reported at once,
            // together with the accepted names.
            var unknown = given.Keys.Where(k => !verb.Params.Any(p => p.Name == k)).ToList();
            if (unknown.Count > 0)
                throw new BridgeCommandException("bad_request", verb.Name + ": unknown parameter"
                    + (unknown.Count > 1 ? "s " : " ") + string.Join(", ", unknown.Select(u => "'" + u + "'"))
                    + ". It takes: " + (verb.Params.Count == 0 ? "no parameters" : string.Join(", ", verb.Params.Select(p => p.Name + (p.Required ? "*" : "")))) + ".");

            foreach (var p in verb.Params)
            {
                // An optional parameter that was left out skips every check and stays absent from
                // BridgeArgs.
                if (!given.TryGetValue(p.Name, out object value))
                {
                    if (p.Required)
                        throw new BridgeCommandException("bad_request", verb.Name + ": missing required parameter '"
                            + p.Name + "' (" + p.Type + (string.IsNullOrEmpty(p.Description) ? "" : ": " + p.Description) + ").");
                    continue;
                }
                CheckType(verb, p, value);
                var allowed = EnumValues(p);
                if (allowed.Count > 0)
                {
                    // JValue is unwrapped and the value is rendered with the invariant culture, so
                    // 2 or "Blind " are compared as "2" and "Blind"; the match against the allowed
                    // list ignores case.
                    string text = Convert.ToString(value is JValue jv ? jv.Value : value, CultureInfo.InvariantCulture).Trim();
                    if (!allowed.Any(a => string.Equals(a, text, StringComparison.OrdinalIgnoreCase)))
                        throw new BridgeCommandException("bad_request", verb.Name + ": '" + p.Name + "' must be one of "
                            + string.Join(", ", allowed) + "; got '" + text + "'.");
                }
            }

            try
            {
                // The verb receives the filtered raw values, not converted ones; CheckType only
                // confirms that they can be read as the declared type.
                return verb.Method.Invoke(executor, new object[] { new BridgeArgs(given) });
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                // Rethrows the verb's own exception with its original stack trace, so a
                // BridgeCommandException raised inside a verb reaches the caller unwrapped.
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        /// <summary>
        /// Covers both a C# null and a JSON null token inside a parsed body.
        /// </summary>
        private static bool IsNull(object value) =>
            value == null || (value is JToken t && t.Type == JTokenType.Null);

        private static void CheckType(CadVerbInfo verb, VerbParamAttribute p, object value)
        {
            object raw = value is JValue jv ? jv.Value : value;
            bool ok;
            switch ((p.Type ?? "").ToLowerInvariant())
            {
                case "number":
                case "integer":
                    // Numeric CLR types pass, and so do strings that parse with the invariant
                    // culture, so "2.5" passes as a number.
                    ok = raw is double || raw is float || raw is long || raw is int || raw is decimal
                        || (raw is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _));
                    // An integer must then lie within 1e-9 of a whole number: 3.0 passes and 2.5
                    // fails.
                    if (ok && p.Type == "integer")
                    {
                        double d = Convert.ToDouble(raw, CultureInfo.InvariantCulture);
                        ok = Math.Abs(d - Math.Round(d)) < 1e-9;
                    }
                    break;
                case "boolean":
                    // Strings are accepted as well: "true" or "false" in any case bool.TryParse
                    // allows, or "0" and "1".
                    ok = raw is bool || (raw is string b && (bool.TryParse(b, out _) || b == "0" || b == "1"));
                    break;
                case "array":
                    // A single value is taken as a one-element list.
                    ok = !(raw is JObject) && !(raw is IDictionary);
                    break;
                default:
                    // Any other type, string included, accepts any scalar but rejects JSON arrays
                    // and objects (both are JContainer) and dictionaries.
                    ok = !(raw is JContainer) && !(raw is IDictionary);
                    break;
            }
            if (!ok)
                throw new BridgeCommandException("bad_request", verb.Name + ": '" + p.Name + "' must be "
                    + (p.Type == "integer" ? "an integer" : p.Type == "array" ? "a list" : "a " + p.Type) + ".");
        }
    }
}
