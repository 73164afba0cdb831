// Stand-in for SQL Server: speaks just the TDS that SqlRequest's calls send and runs the SQL in SQLite.
// Arguments: the port (default 1433) and the SQLite file (default stub.db). Listens on 127.0.0.1 only.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

TcpListener listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 1433);
listener.Start();
while (true)
{
  TcpClient client = await listener.AcceptTcpClientAsync();
  _ = Task.Run(() => Serve(client, args.Length > 1 ? args[1] : "stub.db"));
}

// One SQLite connection for each client connection; each request message gets one answer message.
static void Serve(TcpClient client, string file)
{
  using (client)
  using (NetworkStream stream = client.GetStream())
  using (SqliteConnection sqlite = new SqliteConnection("Data Source=" + file))
  {
    sqlite.Open();
    new SqliteCommand("CREATE TABLE IF NOT EXISTS stub_procedures (name TEXT PRIMARY KEY, body TEXT)", sqlite).ExecuteNonQuery();
    byte[] header = new byte[8];
    while (true)
    {
      MemoryStream message = new MemoryStream();
      do
      {
        stream.ReadExactly(header);
        byte[] part = new byte[((header[2] << 8) | header[3]) - 8];
        stream.ReadExactly(part);
        message.Write(part);
      }
      while ((header[1] & 0x01) == 0);
      byte[] body = message.ToArray();
      BinaryWriter writer = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
      // requests after log-in start with ALL_HEADERS, whose first ULONG is its length
      int start = header[0] == 0x12 || header[0] == 0x10 ? 0 : BitConverter.ToInt32(body, 0);
      if (header[0] == 0x12) // PRELOGIN: version, then encryption not supported
      {
        writer.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
      }
      else if (header[0] == 0x10) // LOGIN7: LOGINACK
      {
        writer.Write(new byte[] { 0xAD, 10, 0, 1, 0x74, 0, 0, 4, 0, 16, 0, 0, 0 });
        Done(writer, 0, 0);
      }
      else if (header[0] == 0x01) // SQL batch
      {
        Run(sqlite, Encoding.Unicode.GetString(body, start, body.Length - start), writer);
      }
      else if (header[0] == 0x03) // RPC: a stored procedure by name
      {
        string name = Encoding.Unicode.GetString(body, start + 2, BitConverter.ToUInt16(body, start) * 2);
        SqliteCommand find = new SqliteCommand("SELECT body FROM stub_procedures WHERE name = $name", sqlite);
        find.Parameters.AddWithValue("$name", name);
        string procedure = find.ExecuteScalar() as string;
        if (procedure == null)
        {
          Error(writer, string.Format("Could not find stored procedure '{0}'.", name));
        }
        else
        {
          Run(sqlite, procedure, writer);
        }
      }
      else if (header[0] == 0x0E) // transaction manager: 5 begin, 7 commit, 8 rollback
      {
        int request = BitConverter.ToUInt16(body, start);
        try
        {
          new SqliteCommand(request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : "ROLLBACK", sqlite).ExecuteNonQuery();
          // ENVCHANGE: begin (8) hands out descriptor 1 as the new value, commit (9) and rollback (10) as the old
          writer.Write(new byte[] { 0xE3, 11, 0, (byte)(request == 5 ? 8 : request + 2) });
          writer.Write(request == 5 ? new byte[] { 8, 1, 0, 0, 0, 0, 0, 0, 0, 0 } : new byte[] { 0, 8, 1, 0, 0, 0, 0, 0, 0, 0 });
          Done(writer, 0, 0);
        }
        catch (SqliteException e)
        {
          Error(writer, e.Message);
        }
      }
      Send(stream, ((MemoryStream)writer.BaseStream).ToArray());
    }
  }
}

// Runs a batch: each result set goes back as COLMETADATA, ROWs and DONE, and the last DONE holds the changed rows.
// CREATE PROCEDURE name AS body stores the body instead.
static void Run(SqliteConnection sqlite, string sql, BinaryWriter writer)
{
  try
  {
    Match create = Regex.Match(sql, @"^\s*CREATE\s+PROC(?:EDURE)?\s+(\S+)\s+AS\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    if (create.Success)
    {
      SqliteCommand store = new SqliteCommand("INSERT INTO stub_procedures (name, body) VALUES ($name, $body)", sqlite);
      store.Parameters.AddWithValue("$name", create.Groups[1].Value);
      store.Parameters.AddWithValue("$body", create.Groups[2].Value);
      store.ExecuteNonQuery();
      Done(writer, 0, 0);
      return;
    }
    // sqlite3_changes() is not reset by a statement such as CREATE TABLE, so the count comes from total_changes()
    SqliteCommand changes = new SqliteCommand("SELECT total_changes()", sqlite);
    long before = (long)changes.ExecuteScalar();
    using (SqliteDataReader reader = new SqliteCommand(sql, sqlite).ExecuteReader())
    {
      do
      {
        if (reader.FieldCount > 0)
        {
          WriteResultSet(reader, writer);
        }
      }
      while (reader.NextResult());
      Done(writer, reader.RecordsAffected >= 0 ? 0x10 : 0, (long)changes.ExecuteScalar() - before);
    }
  }
  catch (SqliteException e)
  {
    Error(writer, e.Message);
  }
}

// ERROR of class 16, so that the client throws SqlException, then DONE with the error bit
static void Error(BinaryWriter writer, string error)
{
  writer.Write((byte)0xAA);
  writer.Write((ushort)(14 + error.Length * 2));
  writer.Write(50000);
  writer.Write(new byte[] { 1, 16 });
  writer.Write((ushort)error.Length);
  writer.Write(error.ToCharArray());
  writer.Write(new byte[] { 0, 0, 1, 0, 0, 0 }); // no server or procedure name, line 1
  Done(writer, 0x02, 0);
}

// A column's type is that of its first non-null value: bigint, float, varbinary(max), else nvarchar(max).
static void WriteResultSet(SqliteDataReader reader, BinaryWriter writer)
{
  List<object[]> rows = new List<object[]>();
  while (reader.Read())
  {
    rows.Add(new object[reader.FieldCount]);
    reader.GetValues(rows[rows.Count - 1]);
  }
  object[] types = new object[reader.FieldCount];
  writer.Write((byte)0x81);
  writer.Write((ushort)types.Length);
  for (int index = 0; index < types.Length; index++)
  {
    types[index] = rows.Select(row => row[index]).FirstOrDefault(value => value != DBNull.Value) ?? "";
    writer.Write(0);
    writer.Write((ushort)1);
    writer.Write(types[index] is long ? new byte[] { 0x26, 8 } : types[index] is double ? new byte[] { 0x6D, 8 }
      : types[index] is byte[] ? new byte[] { 0xA5, 0xFF, 0xFF } : new byte[] { 0xE7, 0xFF, 0xFF, 9, 4, 0xD0, 0, 0x34 });
    writer.Write((byte)reader.GetName(index).Length);
    writer.Write(reader.GetName(index).ToCharArray());
  }
  foreach (object[] row in rows)
  {
    writer.Write((byte)0xD1);
    for (int index = 0; index < types.Length; index++)
    {
      if (types[index] is long || types[index] is double)
      {
        writer.Write((byte)(row[index] == DBNull.Value ? 0 : 8));
        if (row[index] != DBNull.Value)
        {
          writer.Write(types[index] is long ? Convert.ToInt64(row[index]) : BitConverter.DoubleToInt64Bits(Convert.ToDouble(row[index])));
        }
      }
      else if (row[index] == DBNull.Value)
      {
        writer.Write(ulong.MaxValue);
      }
      else
      {
        // PLP: total length, one chunk unless empty, then the terminator
        byte[] bytes = row[index] as byte[] ?? (types[index] is byte[] ? Encoding.UTF8 : Encoding.Unicode).GetBytes(Convert.ToString(row[index]));
        writer.Write((long)bytes.Length);
        if (bytes.Length > 0)
        {
          writer.Write(bytes.Length);
          writer.Write(bytes);
        }
        writer.Write(0);
      }
    }
  }
  Done(writer, 0x11, rows.Count, 0xC1);
}

static void Done(BinaryWriter writer, int status, long count, int command = 0)
{
  writer.Write((byte)0xFD);
  writer.Write((ushort)status);
  writer.Write((ushort)command);
  writer.Write(count);
}

// The answer goes back as one message of type 0x04, cut into packets of at most 4096 bytes.
static void Send(NetworkStream stream, byte[] data)
{
  int offset = 0;
  byte id = 1;
  do
  {
    int length = Math.Min(4088, data.Length - offset);
    stream.Write(new byte[] { 4, (byte)(offset + length == data.Length ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id++, 0 });
    stream.Write(data, offset, length);
    offset += length;
  }
  while (offset < data.Length);
}
