/*
 * Holds hub connection settings; FullApiUrl joins base URL, port and API path into one address
 * ending in a slash.
 */
namespace Torlavan.Engine.Configuration;

public class HubConfig
{
    public string FullApiUrl
    {
        get
        {
            var url = $"{BaseUrl}:{Port}{ApiPath}";
            // With Port 443 and ApiPath "/api", the result ends in ":443/api/", so relative
            // endpoint paths can be appended directly.
            if (!url.EndsWith("/")) url += "/";
            return url;
        }
    }

    public string BaseUrl { get; set; } = "https://hub.example";
    public int Port { get; set; } = 443;
    public string ApiPath { get; set; } = "/api";
    public bool EnableModDownloads { get; set; } = true;
}
