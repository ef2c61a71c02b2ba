using System.Net;

namespace settlers_installer.shared.html
{
    public static class Html
    {
        // The body of a GET as it is, or null when the request fails.
        public static string GetHTML(string url)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    return client.DownloadString(url);
                }
            }
            catch (WebException)
            {
                return null;
            }
        }
    }
}
