/*
 * Fetches a URL's body as text with HTTP Basic credentials, blocking until it arrives; any
 * failure, such as a timeout or a non-success status from GetStringAsync, is logged as a warning
 * through Log.ToAll and returned as an empty string.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace JBLibrary
{
    public class HtmlDownloader
    {
        /// <summary>
        /// Henter innholdet fra url med brukernavn og passord (Basic). "" ved feil.
        /// </summary>
        public string GetString_WithCredentials(string url, string username, string password, int timeoutSeconds)
        {
            try
            {
                using HttpClient client = new() { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
                // The header value is the Base64 form of the ASCII bytes of user:password.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                    "Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes(username + ":" + password)));

                return client.GetStringAsync(url).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Log.ToAll("GetString_WithCredentials", url, ex, Log.Level.Warn);
                return "";
            }
        }
    }
}
