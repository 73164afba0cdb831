/*
 * Unit tests for ServerConfig: how JSON values merge into the settings, and how a missing or
 * malformed config file and environment variables change them.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AzureCustomerWebsite
{
  public class ServerConfigTests
  {
    [Fact]
    public void OnlyNonEmptyJsonStringsCountAndOnlyOnIsTrue()
    {
      ServerConfig config = new ServerConfig();
      // Only the string ON, in any case, turns a switch on; 'true' leaves AllowHttp off.
      config.LoadFromJson(JObject.Parse("{connectionString: 'db', apiKey: 'key', debug: 'ON', allowHttp: 'true'}"));
      Assert.True(config.DebugMode);
      Assert.False(config.AllowHttp);

      // Empty strings and non-string values are skipped, so the earlier values stay, and a JSON
      // false does not turn DebugMode off.
      config.LoadFromJson(JObject.Parse("{connectionString: '', apiKey: 5, debug: false, allowHttp: 'on'}"));
      Assert.Equal("db", config.ConnectionString);
      Assert.Equal("key", config.ApiKey);
      Assert.True(config.DebugMode);
      Assert.True(config.AllowHttp);
    }

    [Fact]
    public void FileIsIgnoredWhenMissingGives500WhenUnreadableAndLosesToEnvironment()
    {
      // A new, empty temporary folder, so the first load finds no config.json and must not throw.
      ServerConfig config = new ServerConfig { RootFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName };
      config.LoadFromFile("config.json");
      // A malformed file fails with status 500.
      File.WriteAllText(Path.Combine(config.RootFolder, "config.json"), "{");
      Assert.Equal(500, Assert.Throws<ServerException>(() => config.LoadFromFile("config.json")).StatusCode);

      File.WriteAllText(Path.Combine(config.RootFolder, "config.json"), "{\"apiKey\": \"file\"}");
      Environment.SetEnvironmentVariable("ApiKey", "environment");
      config.LoadFromFile("config.json");
      config.LoadFromEnvironment();
      // Cleared so that the process-wide variable does not leak into other tests.
      Environment.SetEnvironmentVariable("ApiKey", null);
      Assert.Equal("environment", config.ApiKey);
    }
  }
}
