/*
 * Sends one CloudWatch query signed with signature version 4. Query sorts the parameters by
 * ordinal key and encodes them into the canonical query string. Sign hashes that string together
 * with the host and date headers into a canonical request. It then derives a signing key from the
 * secret, date, region and service and adds the x-amz-date and Authorization headers. The same
 * string goes into the URL and into the signature, so the two cannot differ. A non-success status
 * throws with the status code and reply body in the message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace priteZaCommon.Model.Azure
{
    /// <summary>
    /// Calls the CloudWatch query API of a region (GET with the action's parameters), signed with
    /// AWS signature version 4, and returns the XML response.
    /// </summary>
    internal static class AwsCloudWatchClient
    {
        private const string Service = "monitoring";
        /// <summary>
        /// One HttpClient shared by every call of this static class, instead of a new client per
        /// request.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        public static async Task<string> Query(string accessKey, string secretKey, string region, IDictionary<string, string> parameters)
        {
            // Taken once and handed to Sign, so the date header and the credential scope come from
            // the same instant.
            DateTime now = DateTime.UtcNow;
            // Ordinal comparison gives the byte-order key sorting the canonical query needs. For
            // example Action sorts before Dimensions.member.1.Name, and EndTime before MetricName.
            var sorted = new SortedDictionary<string, string>(parameters, StringComparer.Ordinal);
            string host = Service + "." + region + ".amazonaws.com";
            // Each key and value is percent-encoded here, so a colon in StartTime becomes %3A.
            // This exact string is both sent and signed.
            string canonicalQuery = string.Join("&", sorted.Select(kv => Encode(kv.Key) + "=" + Encode(kv.Value)));

            var request = new HttpRequestMessage(HttpMethod.Get, "https://" + host + "/?" + canonicalQuery);
            Sign(request, accessKey, secretKey, region, host, canonicalQuery, now);
            // The body is read before the status check, so an error reply's text reaches the
            // exception message.
            using (var response = await Http.SendAsync(request))
            {
                string body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException("CloudWatch returned " + (int)response.StatusCode + ": " + body);
                }
                return body;
            }
        }

        private static void Sign(HttpRequestMessage request, string accessKey, string secretKey, string region, string host, string canonicalQuery, DateTime now)
        {
            string amzDate = now.ToString("yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture);
            string dateStamp = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            string canonicalHeaders = "host:" + host + "\n" + "x-amz-date:" + amzDate + "\n";
            const string signedHeaders = "host;x-amz-date";
            // Lines of the canonical request, in order: method, path "/", query, the two headers
            // each ending in a newline plus the blank line that closes the header block, the
            // signed header names, and the hex SHA-256 of the empty body a GET carries.
            string canonicalRequest = "GET\n/\n" + canonicalQuery + "\n" + canonicalHeaders + "\n" + signedHeaders + "\n" + Hex(Sha256(""));
            string scope = dateStamp + "/" + region + "/" + Service + "/aws4_request";
            // The string to sign names the algorithm, the timestamp and the scope, and ends with
            // the hash of the canonical request.
            string stringToSign = "AWS4-HMAC-SHA256\n" + amzDate + "\n" + scope + "\n" + Hex(Sha256(canonicalRequest));

            // Derivation chain: "AWS4" plus the secret keys an HMAC of the date. Each result then
            // keys the next HMAC over region, service and "aws4_request". The final key signs
            // stringToSign.
            byte[] key = HmacSha256(Encoding.UTF8.GetBytes("AWS4" + secretKey), dateStamp);
            key = HmacSha256(key, region);
            key = HmacSha256(key, Service);
            key = HmacSha256(key, "aws4_request");
            string signature = Hex(HmacSha256(key, stringToSign));

            request.Headers.Add("x-amz-date", amzDate);
            // The Credential value joins the access key with the same scope that went into
            // stringToSign.
            request.Headers.TryAddWithoutValidation("Authorization",
                "AWS4-HMAC-SHA256 Credential=" + accessKey + "/" + scope + ", SignedHeaders=" + signedHeaders + ", Signature=" + signature);
        }

        /// <summary>RFC 3986 encoding as signature version 4 requires.</summary>
        private static string Encode(string value)
        {
            // Works on UTF-8 bytes, so a character outside ASCII becomes several %XX groups. A
            // space gives %20 and "/" gives %2F, while letters, digits and -_.~ pass through
            // unchanged.
            var sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(value))
            {
                // A byte cast to char keeps its value. Every byte of 128 or more therefore fails
                // the tests below and is escaped.
                char c = (char)b;
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.' || c == '~')
                {
                    sb.Append(c);
                }
                else
                {
                    // Escapes use upper-case hex digits, for example %3A.
                    sb.Append('%').Append(b.ToString("X2"));
                }
            }
            return sb.ToString();
        }

        private static byte[] Sha256(string text)
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(text));
            }
        }

        private static byte[] HmacSha256(byte[] key, string data)
        {
            using (var hmac = new HMACSHA256(key))
            {
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
            }
        }

        private static string Hex(byte[] bytes)
        {
            // Lower-case hex, the form the request hash and the signature take in signature
            // version 4.
            return string.Concat(bytes.Select(b => b.ToString("x2")));
        }
    }
}
