using System;
using System.Collections.Generic;
using System.Net.Http;
using RENDANOR.masp1.Shared.Base;

namespace RENDANOR.masp1.Shared
{
    /// <summary>
    /// Reads an update configuration file: sections "[module]" holding lines "key=value".
    /// </summary>
    public static class Updater
    {
        /// <summary>
        /// When set, this variable replaces the scheme and host of every update URL, for example
        /// "http://127.0.0.1:8080".
        /// </summary>
        public const string ServerVariable = "RENDANOR_UPDATE_SERVER";

        /// <summary>
        /// Downloads the file and fills the response of each query; a query whose module or key is
        /// missing stays invalid. A failed download throws.
        /// </summary>
        public static void GetValues(string url, UpdateQuery[] queries)
        {
            var server = Environment.GetEnvironmentVariable(ServerVariable);
            if (!string.IsNullOrEmpty(server))
                url = server.TrimEnd('/') + new Uri(url).PathAndQuery;

            string text;
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
                text = client.GetStringAsync(url).GetAwaiter().GetResult();

            var values = new Dictionary<string, string>();
            var module = string.Empty;
            foreach (var rawLine in text.Split('\n'))
            {
                var line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    module = line.Substring(1, line.Length - 2).Trim();
                else if (line.IndexOf('=') > 0)
                    values[module + "/" + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }

            foreach (var query in queries)
            {
                query.ResponseValid = values.TryGetValue(query.RequestModule + "/" + query.RequestKey, out string value);
                query.ResponseValue = query.ResponseValid ? value : null;
            }
        }
    }
}
