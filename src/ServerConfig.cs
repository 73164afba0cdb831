/*
 * Holds the site's connection string, API key, root folder and debug and HTTP flags, filled from a
 * JSON file, a parsed JSON object or environment variables. LoadFromFile reads a file under
 * RootFolder and hands the parsed result to LoadFromJson, while LoadFromEnvironment reads named
 * variables through GetEnvironmentVariable. Every source overwrites a setting only when it
 * supplies a non-empty value, so sources loaded in sequence let later ones override earlier ones.
 * RootFolder is set only through its property, never by a loader.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AzureCustomerWebsite
{
    public class ServerConfig
    {
        private string _connectionString;
        private string _apiKey;
        private string _rootFolder;
        private bool _debugMode;
        private bool _allowHttp;

        public string ConnectionString
        {
            get { return _connectionString; }
            set { _connectionString = value; }
        }

        public string ApiKey
        {
            get { return _apiKey; }
            set { _apiKey = value; }
        }

        public string RootFolder
        {
            get { return _rootFolder; }
            set { _rootFolder = value; }
        }

        public bool DebugMode
        {
            get { return _debugMode; }
            set { _debugMode = value; }
        }

        public bool AllowHttp
        {
            get { return _allowHttp; }
            set { _allowHttp = value; }
        }

        /// <summary>
        /// RootFolder must be set first: Path.Combine runs before the try, so its exceptions escape
        /// unwrapped. A missing file is ignored and leaves current values. Any other failure, such
        /// as malformed JSON or an error in LoadFromJson, becomes a ServerException with status 500
        /// that keeps the original as its inner exception.
        /// </summary>
        public void LoadFromFile(string configFile)
        {
            string fullPath = Path.Combine(this.RootFolder, configFile);
            try
            {
                using (var sr = new StreamReader(fullPath))
                {
                    var reader = new JsonTextReader(sr);
                    var serializer = JsonSerializer.Create();
                    // A JSON object comes back as a JObject. Other top-level values fail the check
                    // in LoadFromJson and are ignored.
                    var settings = serializer.Deserialize<dynamic>(reader);
                
                    LoadFromJson(settings);
                }
            }
            catch (FileNotFoundException) {}
            catch (Exception e) { throw new ServerException(500, string.Format("Error loading config file: {0}", e.Message), e); } 
        }

        /// <summary>
        /// Each key counts only when its token is a JSON string, so "debug": true is skipped while
        /// "debug": "On" sets DebugMode. Missing, non-string or empty values leave the property
        /// unchanged.
        /// </summary>
        public void LoadFromJson(dynamic settings)
        {
            if (settings is JObject)
            {
                string value = (settings.connectionString != null && settings.connectionString.Type == JTokenType.String) ? (string) settings.connectionString : null;
                if (!string.IsNullOrEmpty(value))
                {
                    this.ConnectionString = value;
                }

                value = (settings.apiKey != null && settings.apiKey.Type == JTokenType.String) ? (string) settings.apiKey : null;
                if (!string.IsNullOrEmpty(value))
                {
                    this.ApiKey = value;
                }

                value = (settings.debug != null && settings.debug.Type == JTokenType.String) ? (string) settings.debug : null;
                if (!string.IsNullOrEmpty(value))
                {
                    this.DebugMode = ParseBoolean(value);
                }

                value = (settings.allowHttp != null && settings.allowHttp.Type == JTokenType.String) ? (string) settings.allowHttp : null;
                if (!string.IsNullOrEmpty(value))
                {
                    this.AllowHttp = ParseBoolean(value);
                }
            }
        }

        /// <summary>
        /// The variable names differ from the JSON keys; the connection string comes from
        /// SQLAzureConnStr_DefaultConnection.
        /// </summary>
        public void LoadFromEnvironment()
        {
            string value = GetEnvironmentVariable("SQLAzureConnStr_DefaultConnection");
            if (!string.IsNullOrEmpty(value))
            {
                this.ConnectionString = value;
            }

            value = GetEnvironmentVariable("ApiKey");
            if (!string.IsNullOrEmpty(value))
            {
                this.ApiKey = value;
            }

            value = GetEnvironmentVariable("Debug");
            if (!string.IsNullOrEmpty(value))
            {
                this.DebugMode = ParseBoolean(value);
            }

            value = GetEnvironmentVariable("AllowHttp");
            if (!string.IsNullOrEmpty(value))
            {
                this.AllowHttp = ParseBoolean(value);
            }
        }

        /// <summary>
        /// Only "on", in any letter case, gives true. "true", "1" or "yes" give false, so a flag
        /// that is present can still switch a mode off.
        /// </summary>
        private bool ParseBoolean(string value)
        {
            if (value != null && value.ToLowerInvariant() == "on")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// If every scope is unset, the machine-scope result is returned as it is, which may be
        /// null or empty; callers treat both as absent.
        /// </summary>
        private string GetEnvironmentVariable(string key)
        {
            string value;

            // process, then user, then machine settings
            value = System.Environment.GetEnvironmentVariable(key, EnvironmentVariableTarget.Process);
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }

            value = System.Environment.GetEnvironmentVariable(key, EnvironmentVariableTarget.User);
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }

            value = System.Environment.GetEnvironmentVariable(key, EnvironmentVariableTarget.Machine);
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }

            return value;
        }
    }
}
