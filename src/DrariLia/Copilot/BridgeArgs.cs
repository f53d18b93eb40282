using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DrariLia.Copilot
{
    /// <summary>
    /// Typed accessor over the JSON "args" object on a <see cref="BridgeRequest"/>.
    ///
    /// Newtonsoft deserializes an untyped <c>object</c> into Newtonsoft's own
    /// JToken model, never into plain .NET values - so <c>args["faces"]</c> is a
    /// <see cref="JArray"/>, <c>args["count"]</c> is a <see cref="JValue"/> wrapping
    /// a <c>long</c>. This type does the unwrapping and coercion once, so a
    /// handler's body is about geometry and nothing else.
    ///
    /// Every getter throws <see cref="BridgeCommandException"/> (with code
    /// "bad_request") when a required value is missing or the wrong shape, so
    /// handlers never emit their own partial responses.
    /// </summary>
    public class BridgeArgs
    {
        private readonly Dictionary<string, object> _args;

        public BridgeArgs(Dictionary<string, object> args)
        {
            // A null map becomes empty so every getter reports a missing argument or uses its
            // fallback instead of throwing NullReferenceException.
            _args = args ?? new Dictionary<string, object>();
        }

        /// <summary>Convenience for handlers: <c>BridgeArgs.From(request)</c>.</summary>
        public static BridgeArgs From(BridgeRequest request)
        {
            return new BridgeArgs(request == null ? null : request.Args);
        }

        /// <summary>True when the argument is present and not null.</summary>
        public bool Has(string name)
        {
            // A key sent with a null value counts as absent, so the caller's fallback applies to
            // it too.
            return _args.ContainsKey(name) && _args[name] != null;
        }

        /// <summary>Every argument name the client actually sent (for diagnostics).</summary>
        public IEnumerable<string> Keys
        {
            get { return _args.Keys; }
        }

        /// <summary>
        /// Raw string value of the argument, or the fallback when it is missing.
        /// </summary>
        public string GetString(string name, string fallback = null)
        {
            if (!Has(name))
            {
                // A null fallback marks the argument as required, so this throws "bad_request".
                return Require(name, fallback);
            }
            // Non-string JSON values come back as their text form, so a number or bool is accepted
            // here.
            return Unwrap(_args[name])?.ToString() ?? Require(name, fallback);
        }

        /// <summary>A finite double; text is parsed in the invariant culture.</summary>
        public double GetDouble(string name, double? fallback = null)
        {
            if (!Has(name))
            {
                if (fallback.HasValue)
                {
                    return fallback.Value;
                }
                throw Missing(name, "a number");
            }
            // Unwrapping turns a JValue into its CLR value. JSON integers then arrive as long and
            // decimals as double, which the type checks below expect.
            object raw = Unwrap(_args[name]);
            double value;
            if (raw is double)
            {
                value = (double)raw;
            }
            else if (raw is float)
            {
                value = (float)raw;
            }
            else if (raw is int)
            {
                value = (int)raw;
            }
            else if (raw is long)
            {
                value = (long)raw;
            }
            else if (raw is decimal)
            {
                value = (double)(decimal)raw;
            }
            else if (!double.TryParse(
                Convert.ToString(raw, CultureInfo.InvariantCulture),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out value))
            {
                throw new BridgeCommandException("bad_request",
                    "Argument '" + name + "' must be a number, got '" + raw + "'.");
            }
            // This also catches text like "NaN" or "Infinity", which TryParse would otherwise
            // accept.
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                throw new BridgeCommandException("bad_request",
                    "Argument '" + name + "' must be a finite number.");
            }
            return value;
        }

        /// <summary>
        /// Same as <see cref="GetDouble"/> but rejects zero and negatives - for radii,
        /// pitches, depths, anything where <c>0</c> is nonsense.
        /// </summary>
        public double GetPositiveDouble(string name, double? fallback = null)
        {
            double value = GetDouble(name, fallback);
            // A fallback also passes through this check, so a non-positive default throws just
            // like bad input.
            if (value <= 0)
            {
                throw new BridgeCommandException("bad_request",
                    "Argument '" + name + "' must be greater than zero, got "
                    + value.ToString(CultureInfo.InvariantCulture) + ".");
            }
            return value;
        }

        /// <summary>An integer count; rejects fractional values rather than rounding silently.</summary>
        public int GetInt(string name, int? fallback = null)
        {
            if (!Has(name))
            {
                if (fallback.HasValue)
                {
                    return fallback.Value;
                }
                throw Missing(name, "an integer");
            }
            // Has is already true here, so GetDouble never takes its missing-argument path.
            double value = GetDouble(name);
            // The tolerance absorbs floating-point noise. 4.0 and 4.0000000001 give 4, while 4.5
            // is rejected.
            if (Math.Abs(value - Math.Round(value)) > 1e-9)
            {
                throw new BridgeCommandException("bad_request",
                    "Argument '" + name + "' must be a whole number, got "
                    + value.ToString(CultureInfo.InvariantCulture) + ".");
            }
            return (int)Math.Round(value);
        }

        /// <summary>
        /// This never throws. Unrecognised text such as "maybe" returns the fallback.
        /// </summary>
        public bool GetBool(string name, bool fallback = false)
        {
            if (!Has(name))
            {
                return fallback;
            }
            object raw = Unwrap(_args[name]);
            if (raw is bool)
            {
                return (bool)raw;
            }
            string text = Convert.ToString(raw, CultureInfo.InvariantCulture);
            bool parsed;
            // bool.TryParse handles "true"/"false" in any case. A JSON number 1 or 0 reaches the
            // checks below as the text "1" or "0".
            if (bool.TryParse(text, out parsed))
            {
                return parsed;
            }
            if (text == "1" || string.Equals(text, "yes", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (text == "0" || string.Equals(text, "no", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return fallback;
        }

        /// <summary>
        /// A list of strings. Accepts either a JSON array or - for resilience - a
        /// single string, which becomes a one-element list. Empty/missing yields an
        /// empty list.
        /// </summary>
        public List<string> GetStringList(string name)
        {
            var values = new List<string>();
            if (!Has(name))
            {
                return values;
            }
            object raw = Unwrap(_args[name]);
            var single = raw as string;
            // A string must be tested before IEnumerable. Otherwise it would be enumerated
            // character by character.
            if (single != null)
            {
                if (!string.IsNullOrWhiteSpace(single))
                {
                    values.Add(single);
                }
                return values;
            }
            var array = raw as JArray;
            if (array != null)
            {
                // Blank and whitespace-only items are dropped, so ["a", "", " "] yields ["a"].
                foreach (JToken token in array)
                {
                    string item = token?.ToString();
                    if (!string.IsNullOrWhiteSpace(item))
                    {
                        values.Add(item);
                    }
                }
                return values;
            }
            // Any other scalar, such as a number or bool, yields an empty list.
            var enumerable = raw as IEnumerable;
            if (enumerable != null)
            {
                foreach (object element in enumerable)
                {
                    string item = element?.ToString();
                    if (!string.IsNullOrWhiteSpace(item))
                    {
                        values.Add(item);
                    }
                }
            }
            return values;
        }

        /// <summary>
        /// String keys to string values, for commands carrying structured data.
        /// Non-object input yields an empty map.
        /// </summary>
        public Dictionary<string, string> GetStringMap(string name)
        {
            var result = new Dictionary<string, string>();
            if (!Has(name))
            {
                return result;
            }
            // There is no Unwrap here. Objects arrive as JObject, and nested values are stored as
            // their JSON text.
            object raw = _args[name];
            var token = raw as JObject;
            if (token != null)
            {
                foreach (JProperty property in token.Properties())
                {
                    result[property.Name] = property.Value?.ToString() ?? "";
                }
                return result;
            }
            var dict = raw as Dictionary<string, object>;
            if (dict != null)
            {
                foreach (KeyValuePair<string, object> pair in dict)
                {
                    result[pair.Key] = pair.Value?.ToString() ?? "";
                }
            }
            return result;
        }

        /// <summary>
        /// Deserialize a structured argument (object or array) into a typed value.
        /// Throws <see cref="BridgeCommandException"/> on a shape the handler can't use,
        /// rather than an opaque serializer exception.
        /// </summary>
        public T GetObject<T>(string name) where T : class
        {
            if (!Has(name))
            {
                // Absence returns null rather than throwing, so handlers must check the result
                // themselves.
                return null;
            }
            object raw = _args[name];
            try
            {
                var token = raw as JToken;
                if (token != null)
                {
                    // Tokens convert directly. Any other value is round-tripped through JSON text
                    // below.
                    return token.ToObject<T>();
                }
                return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(raw));
            }
            catch (Exception ex)
            {
                // Every conversion failure is reported as "bad_request" with the serializer's
                // message.
                throw new BridgeCommandException("bad_request",
                    "Argument '" + name + "' has the wrong shape: " + ex.Message);
            }
        }

        private static object Unwrap(object raw)
        {
            // Only JValue is unwrapped. JArray and JObject pass through unchanged.
            var token = raw as JValue;
            return token == null ? raw : token.Value;
        }

        private static string Require(string name, string fallback)
        {
            if (fallback != null)
            {
                return fallback;
            }
            throw Missing(name, "a string");
        }

        private static BridgeCommandException Missing(string name, string expected)
        {
            return new BridgeCommandException("bad_request",
                "Missing required argument '" + name + "' (expected " + expected + ").");
        }
    }
}
