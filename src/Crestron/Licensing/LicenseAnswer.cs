/*
 * Turns a LicenseHttpResponse into a LicenseAnswer. Transport errors, non-200 codes, empty bodies
 * and malformed JSON become Unknown answers tagged with a problem category. A body that parses and
 * carries an integral LicenseStatusID becomes a well-formed answer, and its Verdict is chosen from
 * that ID. LicenseJson reads just enough JSON for this, recursing through objects and arrays, and
 * reports any malformed input by returning null from ParseObject.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace EvvoNia.Crestron.Licensing
{
    public sealed class LicenseAnswer
    {
        // Status that revoke the license when returned by the answer.
        public static readonly ISet<int> RevokeIds = new HashSet<int>
        {
            2,
            3,
            4,
            5,
        };

        public int LicenseStatusId { get; set; }

        public string LicenseStatus { get; set; } = string.Empty;

        public string Update { get; set; } = string.Empty;

        public string LicenseType { get; set; } = string.Empty;

        public string LicensedDriverId { get; set; } = string.Empty;

        public string LicenseTarget { get; set; } = string.Empty;

        public bool IsGlobal { get; set; }

        public string ProductKey { get; set; } = string.Empty;

        public LicenseVerdict Verdict { get; set; }

        /// <summary>
        /// True only on answers that Parse builds from valid JSON; Unknown answers leave it false.
        /// </summary>
        public bool WellFormed { get; set; }

        /// <summary>
        /// The categories set in this file are "network", "http", "empty" and "invalid", plus the
        /// default "internal" from Unknown.
        /// </summary>
        public string Problem { get; set; } = string.Empty;

        /// <summary>
        /// Non-zero only for the "http" problem, where it holds the rejected status code.
        /// </summary>
        public int HttpStatus { get; set; }

        /// <summary>
        /// Leaves LicenseStatusId at 0, Verdict at its default and WellFormed false; a null status
        /// becomes empty.
        /// </summary>
        public static LicenseAnswer Unknown(string status, string problem = "internal", int httpStatus = 0)
        {
            return new LicenseAnswer { LicenseStatus = status ?? string.Empty, Problem = problem, HttpStatus = httpStatus };
        }

        public static LicenseAnswer Parse(LicenseHttpResponse response)
        {
            if (response == null)
            {
                return Unknown("Error checking online license. No answer.", "network");
            }
            // Checked before the status code because the transport reports its failures with
            // StatusCode 0.
            if (!string.IsNullOrEmpty(response.Error))
            {
                return Unknown("Error checking online license. " + response.Error, "network");
            }
            // Only exactly 200 passes: a 204, for example, becomes an "http" problem with
            // HttpStatus 204.
            if (response.StatusCode != 200)
            {
                return Unknown(
                    "Error checking online license. HTTP " + response.StatusCode.ToString(CultureInfo.InvariantCulture) + ".",
                    "http",
                    response.StatusCode);
            }
            if (string.IsNullOrWhiteSpace(response.Body))
            {
                return Unknown("Error checking online license. Empty answer.", "empty");
            }

            IDictionary<string, object> json = LicenseJson.ParseObject(response.Body);
            if (json == null)
            {
                return Unknown("Error checking online license. Invalid data.", "invalid");
            }

            // Key lookup is ordinal, so the field name must match in case. {"LicenseStatusID":"3"}
            // and {"LicenseStatusID":3} both give 3, while 3.5, true or a missing field make the
            // answer invalid.
            int? code = LicenseJson.ReadInt(json, "LicenseStatusID");
            if (!code.HasValue)
            {
                return Unknown("Error checking online license. Invalid data.", "invalid");
            }

            // Missing text fields read as empty strings and numbers read as round-trip text.
            // IsGlobal is true only for a JSON boolean true, so the string "true" gives false.
            var answer = new LicenseAnswer
            {
                LicenseStatusId = code.Value,
                LicenseStatus = LicenseJson.ReadString(json, "LicenseStatus"),
                Update = LicenseJson.ReadString(json, "Update"),
                LicenseType = LicenseJson.ReadString(json, "LicenseType"),
                LicensedDriverId = LicenseJson.ReadString(json, "LicensedDriverID"),
                LicenseTarget = LicenseJson.ReadString(json, "LicenseTarget"),
                IsGlobal = json.TryGetValue("IsGlobal", out object isGlobal) && isGlobal is bool && (bool)isGlobal,
                ProductKey = LicenseJson.ReadString(json, "ProductKey"),
                WellFormed = true,
            };
            if (answer.LicenseStatusId == LicenseStatusIds.Ok)
            {
                answer.Verdict = LicenseVerdict.Ok;
            }
            else if (answer.LicenseStatusId == LicenseStatusIds.Pending)
            {
                answer.Verdict = LicenseVerdict.Pending;
            }
            else if (RevokeIds.Contains(answer.LicenseStatusId))
            {
                answer.Verdict = LicenseVerdict.Revoked;
            }
            // Any other status leaves Verdict at its default: it is neither validated nor revoked.
            return answer;
        }
    }

    /// <summary>Minimal JSON reader for flat server answers.</summary>
    internal static class LicenseJson
    {
        /// <summary>
        /// Accepts only an object at the top level with nothing but whitespace after it, so "{} x"
        /// or "[1]" give null. FormatException from the helpers and index errors from reading past
        /// the end of truncated text are all turned into null.
        /// </summary>
        public static IDictionary<string, object> ParseObject(string text)
        {
            try
            {
                int i = 0;
                SkipWs(text, ref i);
                if (i >= text.Length || text[i] != '{')
                {
                    return null;
                }
                object value = ReadValue(text, ref i);
                SkipWs(text, ref i);
                return i == text.Length ? value as IDictionary<string, object> : null;
            }
            catch (FormatException)
            {
                return null;
            }
            catch (IndexOutOfRangeException)
            {
                return null;
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }

        /// <summary>
        /// Converts loosely. Null or missing gives empty; a number uses round-trip invariant
        /// formatting, so 12 gives "12" and 0.5 gives "0.5". A boolean gives "true" or "false", and
        /// arrays or objects give empty.
        /// </summary>
        public static string ReadString(IDictionary<string, object> json, string key)
        {
            if (!json.TryGetValue(key, out object value) || value == null)
            {
                return string.Empty;
            }
            if (value is double)
            {
                return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            }
            if (value is bool)
            {
                return (bool)value ? "true" : "false";
            }
            return value as string ?? string.Empty;
        }

        /// <summary>
        /// A number is accepted only when it is within 1e-9 of a whole value, so 3.0 gives 3 and
        /// 3.5 gives null. A string is trimmed and parsed as an invariant integer, so " 42 " gives
        /// 42 but "4.0" gives null; anything else gives null.
        /// </summary>
        public static int? ReadInt(IDictionary<string, object> json, string key)
        {
            if (!json.TryGetValue(key, out object value) || value == null)
            {
                return null;
            }
            if (value is double d)
            {
                return Math.Abs(d - Math.Round(d)) < 1e-9 ? (int)Math.Round(d) : (int?)null;
            }
            if (value is string s && int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
            {
                return n;
            }
            return null;
        }

        /// <summary>
        /// Reads one value starting at i, after optional whitespace, and leaves i just past it; the
        /// first character decides the kind. Objects and arrays recurse, so nesting depth is
        /// limited only by the call stack.
        /// </summary>
        private static object ReadValue(string s, ref int i)
        {
            SkipWs(s, ref i);
            char c = s[i];
            switch (c)
            {
                case '{':
                {
                    var obj = new Dictionary<string, object>(StringComparer.Ordinal);
                    i++;
                    SkipWs(s, ref i);
                    if (s[i] == '}')
                    {
                        i++;
                        return obj;
                    }
                    while (true)
                    {
                        SkipWs(s, ref i);
                        string key = ReadString(s, ref i);
                        SkipWs(s, ref i);
                        Expect(s, ref i, ':');
                        // A repeated key keeps the last value.
                        obj[key] = ReadValue(s, ref i);
                        SkipWs(s, ref i);
                        // After a comma the loop demands another key, so a trailing comma before
                        // '}' fails with a FormatException in Expect.
                        if (s[i] == ',')
                        {
                            i++;
                            continue;
                        }
                        break;
                    }
                    Expect(s, ref i, '}');
                    return obj;
                }
                case '[':
                {
                    var list = new List<object>();
                    i++;
                    SkipWs(s, ref i);
                    if (s[i] == ']')
                    {
                        i++;
                        return list;
                    }
                    while (true)
                    {
                        list.Add(ReadValue(s, ref i));
                        SkipWs(s, ref i);
                        if (s[i] == ',')
                        {
                            i++;
                            continue;
                        }
                        break;
                    }
                    Expect(s, ref i, ']');
                    return list;
                }
                case '"':
                    return ReadString(s, ref i);
                case 't':
                    ExpectWord(s, ref i, "true");
                    return true;
                case 'f':
                    ExpectWord(s, ref i, "false");
                    return false;
                case 'n':
                    ExpectWord(s, ref i, "null");
                    return null;
                default:
                {
                    int start = i;
                    // A number is taken as the longest run of these characters and parsed as a
                    // double, so "-1.5e3" gives -1500. An ill-formed run such as "1.2.3" makes
                    // double.Parse throw a FormatException.
                    while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0)
                    {
                        i++;
                    }
                    if (start == i)
                    {
                        throw new FormatException("Unexpected character.");
                    }
                    return double.Parse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// Starts on the opening quote and returns with i past the closing quote. Running off the
        /// end of an unterminated string throws IndexOutOfRangeException, which ParseObject turns
        /// into null.
        /// </summary>
        private static string ReadString(string s, ref int i)
        {
            Expect(s, ref i, '"');
            var sb = new System.Text.StringBuilder();
            while (true)
            {
                char c = s[i++];
                if (c == '"')
                {
                    return sb.ToString();
                }
                if (c != '\\')
                {
                    sb.Append(c);
                    continue;
                }
                switch (s[i++])
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        i += 4;
                        break;
                    default:
                        throw new FormatException("Bad escape.");
                }
            }
        }

        private static void SkipWs(string s, ref int i)
        {
            // Uses char.IsWhiteSpace, which also accepts whitespace that JSON does not define,
            // such as a non-breaking space.
            while (i < s.Length && char.IsWhiteSpace(s[i]))
            {
                i++;
            }
        }

        private static void Expect(string s, ref int i, char c)
        {
            // At the end of the text, s[i] throws IndexOutOfRangeException rather than
            // FormatException; ParseObject handles both.
            if (s[i] != c)
            {
                throw new FormatException("Expected '" + c + "'.");
            }
            i++;
        }

        private static void ExpectWord(string s, ref int i, string word)
        {
            // Compares the whole literal at i, since the caller has checked only its first letter;
            // "nul" or "tx" fail here.
            if (string.CompareOrdinal(s, i, word, 0, word.Length) != 0)
            {
                throw new FormatException("Expected " + word + ".");
            }
            i += word.Length;
        }
    }
}
