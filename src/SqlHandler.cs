/*
 * Handles each HTTP request asynchronously: it builds the settings from config.json and then from
 * environment variables, and refuses the request unless HTTPS is used or allowed, the ApiKey
 * header matches and the method is POST. It then reads the JSON body into a SqlRequest and awaits
 * its Execute, which writes the answer through the request's context. Any exception becomes a
 * plain-text answer with a status code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json.Linq;

namespace AzureCustomerWebsite
{
  // Receives every request (see web.config): checks it against the settings and runs its SQL through SqlRequest.
  public class SqlHandler : HttpTaskAsyncHandler
  {
    public override async Task ProcessRequestAsync(HttpContext context)
    {
      // The settings are created outside the try, so the catch can still read DebugMode even when
      // loading the settings threw.
      ServerConfig config = new ServerConfig();
      try
      {
        config.RootFolder = context.Request.PhysicalApplicationPath;
        config.LoadFromFile("config.json");
        // The environment is read after the file, so its values override the file's.
        config.LoadFromEnvironment();

        HttpMethod method = HttpMethod.Unknown;
        // The request verb is matched against the enum names ignoring case; with no match, method
        // stays Unknown and is refused below with 405.
        foreach (HttpMethod value in Enum.GetValues(typeof(HttpMethod)))
        {
          if (string.Equals(value.ToString(), context.Request.HttpMethod, StringComparison.OrdinalIgnoreCase))
          {
            method = value;
          }
        }

        if (!context.Request.IsSecureConnection && !config.AllowHttp)
        {
          throw new ServerException(403, "HTTPS is required");
        }
        // The key is checked before the method, so a GET with a wrong key gets 401, not 405.
        if (context.Request.Headers["ApiKey"] != config.ApiKey)
        {
          throw new ServerException(401, "Wrong or missing ApiKey header");
        }
        if (method != HttpMethod.Post)
        {
          throw new ServerException(405, "Only POST is allowed");
        }

        SqlRequest request = new SqlRequest();
        try
        {
          using (StreamReader reader = new StreamReader(context.Request.InputStream))
          {
            JObject body = JObject.Parse(reader.ReadToEnd());
            request.SqlStatements = body["statements"].ToObject<List<string>>();
            // An absent or null flag becomes false. Any failure while parsing or converting here,
            // including an empty body or a missing statements field, turns into a 400.
            request.IsTransaction = (bool?)body["transaction"] ?? false;
            request.IsNonQuery = (bool?)body["nonQuery"] ?? false;
            request.IsStoredProcedure = (bool?)body["storedProcedure"] ?? false;
          }
        }
        catch (Exception e)
        {
          throw new ServerException(400, string.Format("Invalid request body: {0}", e.Message), e);
        }
        if (request.SqlStatements == null || request.SqlStatements.Count == 0)
        {
          throw new ServerException(400, "Invalid request body: no statements");
        }

        request.HttpContext = context;
        request.ConnectionString = config.ConnectionString;
        await request.Execute();
      }
      catch (Exception e)
      {
        ServerException serverException = e as ServerException;
        // Clear drops any buffered output that a failing Execute already wrote, so the answer
        // holds only the error. Any exception that is not a ServerException answers 500.
        context.Response.Clear();
        context.Response.StatusCode = serverException != null ? serverException.StatusCode : 500;
        context.Response.ContentType = "text/plain";
        // In DebugMode the whole exception, stack trace included, is sent; otherwise only its
        // message is.
        context.Response.Write(config.DebugMode ? e.ToString() : e.Message);
      }
    }
  }
}
