/*
 * Redacts secrets from JSON trees and free text before they leave the machine. Sanitize
 * deep-clones the tree and replaces the value of any property whose name looks secret. It recurses
 * into objects and arrays, re-sanitizes strings that parse as JSON, and passes other strings to
 * SanitizeText. SanitizeText applies replacements in a fixed order: known secret, URL credentials,
 * Bearer/Basic values, key=value assignments, then Luhn-valid card numbers. Each regex gives up
 * after one second with RegexMatchTimeoutException.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MinoVio.Support;

public static class SupportLogSanitizer
{
    public static JToken Sanitize(JToken source, string? knownSecret = null)
    {
        // Works on a clone, so the caller's token is never modified.
        var token = source.DeepClone();
        Clean(token);
        return token;

        void Clean(JToken node)
        {
            if (node is JObject obj)
            {
                foreach (var property in obj.Properties().ToArray())
                {
                    // Removing "_" and "-" lets names like "api_key", "api-key" and
                    // "Bank_Receipt_Base64" match the patterns.
                    var name = property.Name.Replace("_", "").Replace("-", "");
                    // The whole value is replaced, even an object or array.
                    if (SecretName.IsMatch(name)) { property.Value = "[REDACTED]"; continue; }
                    Clean(property.Value);
                }
                return;
            }
            if (node is JArray array)
            {
                foreach (var item in array) Clean(item);
                return;
            }
            if (node is JValue value && value.Type == JTokenType.String)
            {
                var text = (string?)value;
                // JSON-looking strings are sanitized as trees and stored back as compact JSON.
                // When parsing fails, the JsonException is swallowed and the text path runs
                // instead.
                if (text != null && (text.TrimStart().StartsWith("{") || text.TrimStart().StartsWith("[")))
                {
                    try { value.Value = Sanitize(JToken.Parse(text), knownSecret).ToString(Formatting.None); return; }
                    catch (JsonException) { }
                }
                value.Value = SanitizeText(text, knownSecret);
            }
        }
    }

    public static string? SanitizeText(string? text, string? knownSecret = null)
    {
        if (string.IsNullOrEmpty(text)) return text;
        // Exact-match replacement; a null or empty knownSecret is skipped.
        if (!string.IsNullOrEmpty(knownSecret)) text = text!.Replace(knownSecret!, "[REDACTED]");
        text = UrlCredentials.Replace(text!, "$1[REDACTED]@");
        text = Bearer.Replace(text, "[REDACTED]");
        // Keeps the key and separator: "password=abc;x" becomes "password=[REDACTED];x".
        text = Assignment.Replace(text, "$1[REDACTED]");
        // Matches 13–19 digits with optional single spaces or hyphens between them. It applies the
        // Luhn check, doubling every second digit from the right and subtracting 9 when the result
        // exceeds 9. "4111 1111 1111 1111" sums to 30 and is redacted; sequences that fail the
        // check stay as they are.
        return CardNumber.Replace(text, match =>
        {
            var digits = new string(match.Value.Where(char.IsDigit).ToArray());
            int sum = 0; bool doubleDigit = false;
            for (int index = digits.Length - 1; index >= 0; index--)
            {
                int digit = digits[index] - '0';
                if (doubleDigit) { digit *= 2; if (digit > 9) digit -= 9; }
                sum += digit; doubleDigit = !doubleDigit;
            }
            return sum > 0 && sum % 10 == 0 ? "[CARD REDACTED]" : match.Value;
        });
    }

    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Tested against the normalized property names as a case-insensitive substring match, so
    /// "UserToken" matches. The \b anchors make "pan", "cvv" and "cvc" match only as whole names.
    /// </summary>
    private static readonly Regex SecretName = new Regex(@"password|passwd|parol|token|secret|apikey|diagnosticskey|authheader|authorization|licensekey|licencekey|privatekey|bankreceiptbase64|\bpan\b|cardnumber|track[12]|\bcvv\b|\bcvc\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);
    private static readonly Regex Assignment = new Regex(@"(?im)(\b(?:password|passwd|parola|token|api[_-]?key|diagnostics[_-]?key|authheader|authorization|secret|licensekey|licencekey|pan|cardnumber|cvv|cvc)\b[""']?\s*[=:]\s*)(?:""[^""\r\n]*""|'[^'\r\n]*'|[^\s;#&,\r\n]+)", RegexOptions.CultureInvariant, RegexTimeout);
    private static readonly Regex Bearer = new Regex(@"\b(?:Bearer|Basic)\s+[A-Za-z0-9+/_.=\-]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);
    private static readonly Regex CardNumber = new Regex(@"(?<!\d)(?:\d[ -]?){12,18}\d(?!\d)", RegexOptions.CultureInvariant, RegexTimeout);
    private static readonly Regex UrlCredentials = new Regex(@"(https?://)[^\s/@]+:[^\s/@]+@", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);
}
