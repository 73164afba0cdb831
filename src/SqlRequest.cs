/*
 * Runs SQL against a database and streams the result to the HTTP response as JSON. Execute opens
 * the connection, optionally starts a transaction, joins the statements into one command, and
 * hands off to ExecuteNonQuery or ExecuteQuery. ExecuteNonQuery writes the affected-row count.
 * ExecuteQuery writes one array per result set, with each row written as an object through
 * SerializeResults and WriteResult. HttpContext, ConnectionString and SqlStatements must be set
 * before Execute is called.
 */
using System.Data.SqlClient;
using System.Threading.Tasks;
using System.Data;
using System.Collections.Generic;
using System;
using System.Web;
using System.IO;
using Newtonsoft.Json;

namespace AzureCustomerWebsite
{
  public class SqlRequest {
    public HttpContext HttpContext { get; set; }
    public List<string> SqlStatements{ get; set; }
    public string ConnectionString { get; set; }
    public bool IsTransaction { get; set; }
    public bool IsNonQuery{ get; set; }
    public bool IsStoredProcedure{ get; set; }

    public async Task Execute() {

      SqlConnectionStringBuilder connectionStringBuilder = new SqlConnectionStringBuilder(this.ConnectionString);
      // Set so the connection accepts the asynchronous calls made below.
      connectionStringBuilder.AsynchronousProcessing = true;

      // Disposing these writers at the end of the block flushes the JSON and closes the response
      // output stream.
      using (StreamWriter streamWriter = new StreamWriter(this.HttpContext.Response.OutputStream))
      using (JsonTextWriter jsonWriter = new JsonTextWriter(streamWriter)) 
      using (SqlConnection connection = new SqlConnection(connectionStringBuilder.ConnectionString))
      {
        await connection.OpenAsync().ConfigureAwait(continueOnCapturedContext: false);

        SqlTransaction transaction = null;
        if (this.IsTransaction)
        {
          // BeginTransaction is synchronous, so it runs on a thread-pool task.
          transaction = await Task.Run(() => connection.BeginTransaction()).ConfigureAwait(continueOnCapturedContext: false);
        }
        // The statements are sent as one batch, so ["A","B"] becomes "A;B". With IsStoredProcedure
        // set, that joined text is used as the procedure name.
        using (SqlCommand command = new SqlCommand(cmdText: string.Join(";", this.SqlStatements), connection: connection, transaction: transaction))
        try
        {
          if (this.IsStoredProcedure) 
          {
            command.CommandType = CommandType.StoredProcedure;
          }

          if (this.IsNonQuery) {
            await this.ExecuteNonQuery(jsonWriter, command).ConfigureAwait(continueOnCapturedContext: false);
          }
          else {
            await this.ExecuteQuery(jsonWriter, command).ConfigureAwait(continueOnCapturedContext: false);
          }

          // The commit happens only after the whole result has been written, so an error while
          // writing rolls the work back.
          if (this.IsTransaction)
          {
            await Task.Run(() => transaction.Commit()).ConfigureAwait(continueOnCapturedContext: false);
          }
        }
        catch
        {
          // After rolling back, the bare throw rethrows the original exception so the caller sees
          // the real failure.
          if (this.IsTransaction && transaction != null)
          {
            transaction.Rollback();
          }
          throw;
        }
      }
    }

    /// <summary>
    /// Writes the affected-row count as a bare JSON number, for example 3.
    /// </summary>
    public async Task ExecuteNonQuery(JsonTextWriter jsonWriter, SqlCommand command) {
      int recordsAffected = await command.ExecuteNonQueryAsync().ConfigureAwait(continueOnCapturedContext: false);
      
      this.HttpContext.Response.ContentType = "application/json";
      jsonWriter.WriteValue(value: recordsAffected);
    }

    public async Task ExecuteQuery(JsonTextWriter jsonWriter, SqlCommand command) {
      using (SqlDataReader dataReader = await command.ExecuteReaderAsync().ConfigureAwait(continueOnCapturedContext: false))
      {
        this.HttpContext.Response.ContentType = "application/json";
        jsonWriter.WriteStartArray();
        bool isFirstTime = true;

        // On the first pass the isFirstTime check short-circuits, so the first result set is read
        // without advancing. With two result sets the loop body runs twice.
        while (isFirstTime || await dataReader.NextResultAsync().ConfigureAwait(continueOnCapturedContext: false))
        {
          // On every pass after the first, this closes the previous result set's array before the
          // next one opens.
          if (!isFirstTime)
          {
            jsonWriter.WriteEndArray();
          }
          isFirstTime = false;

          jsonWriter.WriteStartArray();
          await this.SerializeResults(jsonWriter, dataReader).ConfigureAwait(continueOnCapturedContext: false);
        }
        // Closes the array of the last result set.
        jsonWriter.WriteEndArray();
      }
    }

    public async Task SerializeResults(JsonTextWriter jsonWriter, SqlDataReader reader) 
    {   
      while (await reader.ReadAsync().ConfigureAwait(continueOnCapturedContext: false)) 
      { 
        this.WriteResult(jsonWriter, reader); 
      } 
    }

    public void WriteResult(JsonTextWriter jsonWriter, IDataRecord record) 
    { 
      jsonWriter.WriteStartObject();   
      // GetValues fetches every column of the row in a single call.
      object[] values = new object[record.FieldCount];   
      record.GetValues(values);  
      for (int index = 0; index < record.FieldCount; index++)    
      {     
        Type fieldType = record.GetFieldType(index);
        object value = null;
        // Database nulls become JSON null.
        if (values[index] == DBNull.Value)
        {
          value = null;
        }
        else if (fieldType == typeof(byte[]) || fieldType == typeof(char[]))
        {
          value = Convert.ToBase64String((byte[])values[index]);
        }
        else if (fieldType == typeof(Guid))
        {
          // Guids are written in their string form.
          value = values[index].ToString();
        }
        else if (fieldType == typeof(IDataReader))
        {
          // Nested reader columns are written as a fixed placeholder string instead of their
          // contents.
          value = "<IDataReader>";
        }
        else
        {
          value = values[index];
        }
        
        // The column name becomes the property name, so duplicate column names produce duplicate
        // JSON keys.
        jsonWriter.WritePropertyName(record.GetName(index));        
        jsonWriter.WriteValue(value);    
      }     
      jsonWriter.WriteEndObject(); 
    }
  }
}
