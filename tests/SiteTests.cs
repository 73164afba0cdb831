using System;
using System.Data;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;

namespace AzureCustomerWebsite
{
  // Over HTTP against the site that start.sh runs, with the stand-in for SQL Server behind it.
  public class SiteTests
  {
    private static readonly HttpClient client = new HttpClient();
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own name: t followed by 32
    /// hex digits, which is a valid identifier.
    /// </summary>
    private readonly string table = "t" + Guid.NewGuid().ToString("N");

    private async Task<string> Send(string body, int status = 200, string method = "POST", string apiKey = "local-api-key")
    {
      HttpRequestMessage request = new HttpRequestMessage(new System.Net.Http.HttpMethod(method), "http://127.0.0.1:8080/");
      request.Headers.Add("ApiKey", apiKey);
      request.Content = new StringContent(body.Replace("@t", this.table));
      HttpResponseMessage response = await client.SendAsync(request);
      Assert.Equal(status, (int)response.StatusCode);
      return await response.Content.ReadAsStringAsync();
    }

    [Fact]
    public async Task RefusesWrongKeyOtherMethodsAndBadBodies()
    {
      // A wrong key, a GET, an empty body and an empty statements list each get their own status.
      await this.Send("{\"statements\": [\"SELECT 1\"]}", 401, "POST", "wrong");
      await this.Send("", 405, "GET");
      await this.Send("", 400);
      await this.Send("{\"statements\": []}", 400);
    }

    [Fact]
    public async Task QueryAnswersEachResultSet()
    {
      // A query answers an array of result sets, each an array of row objects holding an integer,
      // a real, text, null, and a blob as base64 (bytes 1 and 2 give AQI=).
      string answer = await this.Send("{\"statements\": [\"SELECT 1 AS i, 2.5 AS r, 'x' AS t, NULL AS n, x'0102' AS b\", \"SELECT 3 AS i\"]}");
      Assert.Equal("[[{\"i\":1,\"r\":2.5,\"t\":\"x\",\"n\":null,\"b\":\"AQI=\"}],[{\"i\":3}]]", answer);
    }

    [Fact]
    public async Task NonQueryAnswersChangedRows()
    {
      // A non-query answers the changed rows as a bare number: CREATE TABLE counts 0 and the
      // INSERT counts 2.
      Assert.Equal("2", await this.Send("{\"nonQuery\": true, \"statements\": [\"CREATE TABLE @t (a)\", \"INSERT INTO @t VALUES (1), (2)\"]}"));
    }

    [Fact]
    public async Task StoredProcedureIsCreatedThenCalled()
    {
      // The procedure takes the table's unique name; with storedProcedure set, the statement is
      // that name alone.
      await this.Send("{\"nonQuery\": true, \"statements\": [\"CREATE PROCEDURE @t AS SELECT 7 AS n\"]}");
      Assert.Equal("[[{\"n\":7}]]", await this.Send("{\"storedProcedure\": true, \"statements\": [\"@t\"]}"));
    }

    [Fact]
    public async Task TransactionCommitsOrLeavesNoRow()
    {
      await this.Send("{\"nonQuery\": true, \"statements\": [\"CREATE TABLE @t (a)\"]}");
      await this.Send("{\"transaction\": true, \"statements\": [\"INSERT INTO @t VALUES (1)\"]}");
      // The second statement fails, so the answer is 500 and the whole transaction is undone, row
      // 2 included.
      await this.Send("{\"transaction\": true, \"nonQuery\": true, \"statements\": [\"INSERT INTO @t VALUES (2)\", \"INSERT INTO nosuch VALUES (3)\"]}", 500);
      Assert.Equal("[[{\"a\":1}]]", await this.Send("{\"statements\": [\"SELECT a FROM @t\"]}"));
    }

    [Fact]
    public async Task FailingStatementAnswersSqliteMessage()
    {
      // The database's own error message reaches the answer body.
      Assert.Contains("no such table: nosuch", await this.Send("{\"statements\": [\"SELECT * FROM nosuch\"]}", 500));
    }

    [Fact]
    public void WriteResultWritesNullBase64AndGuidText()
    {
      DataTable data = new DataTable();
      data.Columns.Add("n", typeof(string));
      data.Columns.Add("b", typeof(byte[]));
      data.Columns.Add("g", typeof(Guid));
      data.Rows.Add(DBNull.Value, new byte[] { 1, 2 }, Guid.Empty);
      StringWriter text = new StringWriter();
      using (DataTableReader reader = data.CreateDataReader())
      {
        // WriteResult writes the current row, so the reader must first be moved onto it.
        reader.Read();
        new SqlRequest().WriteResult(new JsonTextWriter(text), reader);
      }
      // A null becomes JSON null, bytes become base64, and a Guid becomes its usual string form.
      Assert.Equal("{\"n\":null,\"b\":\"AQI=\",\"g\":\"" + Guid.Empty + "\"}", text.ToString());
    }
  }
}
