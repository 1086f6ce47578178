using System;
using System.Net.Http;

namespace Common
{
    class Common
    {
        // Uses the default proxy, so the standard http_proxy setting applies.
        static HttpClient client = new HttpClient();

        /// <summary>
        /// Throws when the request fails or the answer is not a success.
        /// </summary>
        public static String HttpGetConnectToServer(String url)
        {
            return client.GetStringAsync(url).GetAwaiter().GetResult();
        }

        public static long GetTimeStamp()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
    }
}
