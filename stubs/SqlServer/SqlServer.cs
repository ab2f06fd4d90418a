// A stand-in for Microsoft SQL Server, not the real server: it speaks just enough TDS 7.4 for
// System.Data.SqlClient and hands every statement to SQLite. Usage: SqlServer PORT FILE
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

public static class SqlServer
{
    public static void Main(string[] args)
    {
        Start(int.Parse(args[0]), args[1]);
        Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + args[0]);
        Thread.Sleep(Timeout.Infinite);
    }

    public static int Start(int port, string file)
    {
        TcpListener listener=new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                TcpClient client=listener.AcceptTcpClient();
                new Thread(() => Serve(client, file)) { IsBackground=true }.Start();
            }
        }) { IsBackground=true }.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    static void Serve(TcpClient client, string file)
    {
        using NetworkStream stream=client.GetStream();
        using SqliteConnection db=new SqliteConnection("Data Source=" + file);
        db.Open();
        SqliteTransaction tran=null;
        try
        {
            while (true)
            {
                BinaryReader r=Receive(stream, out int type);
                BinaryWriter w=new BinaryWriter(new MemoryStream());
                if (type==0x12)
                {
                    w.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2, 0, 0 });
                }
                else if (type==0x10)
                {
                    w.Write(new byte[] { 0xE3, 8, 0, 7, 5, 9, 4, 0xD0, 0, 0x34, 0 });
                    Token(w, 0xAD, b => { b.Write(new byte[] { 1, 0x74, 0, 0, 4 }); Text(b, "SqlServer", false); b.Write(16); });
                    Done(w, 0xFD, 0, 0);
                }
                else
                {
                    r.BaseStream.Position=r.ReadInt32();
                    SqliteCommand command=new SqliteCommand(null, db, tran);
                    if (type==0x0E)
                    {
                        int request=r.ReadUInt16();
                        if (request==5)
                        {
                            tran=db.BeginTransaction();
                            w.Write(new byte[] { 0xE3, 11, 0, 8, 8, 1, 0, 0, 0, 0, 0, 0, 0, 0 });
                        }
                        else
                        {
                            if (request==7)
                                tran.Commit();
                            else
                                tran.Rollback();
                            tran=null;
                            w.Write(new byte[] { 0xE3, 11, 0, (byte)(request + 2), 0, 8, 1, 0, 0, 0, 0, 0, 0, 0 });
                        }
                        Done(w, 0xFD, 0, 0);
                    }
                    else if (type==1)
                    {
                        // Statements of the form SET name ON; or SET name OFF; are cut out before
                        // SQLite runs the text. Those session options therefore have no effect
                        // here, whereas SQL Server applies them.
                        command.CommandText=Regex.Replace(Encoding.Unicode.GetString(r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position))), @"SET \w+ O(N|FF);", "");
                        Run(w, command, 0xFD);
                    }
                    else
                    {
                        r.ReadBytes(6);
                        for (int i=0; r.BaseStream.Position<r.BaseStream.Length; i++)
                        {
                            string name=Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                            r.ReadByte();
                            byte t=r.ReadByte();
                            object value;
                            if (t==0xE7)
                            {
                                r.ReadBytes(7);
                                int n=r.ReadUInt16();
                                value=n==0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(n));
                            }
                            else
                            {
                                r.ReadByte();
                                int n=r.ReadByte();
                                value=n==0 ? DBNull.Value : t==0x6D ? r.ReadDouble() : n==4 ? r.ReadInt32() : r.ReadInt64();
                            }
                            if (i==0)
                                command.CommandText=(string)value;
                            else if (i>1)
                                command.Parameters.AddWithValue(name, value);
                        }
                        Run(w, command, 0xFF);
                        w.Write(new byte[] { 0x79, 0, 0, 0, 0 });
                        Done(w, 0xFE, 0, 0);
                    }
                }
                Send(stream, ((MemoryStream)w.BaseStream).ToArray());
            }
        }
        catch (IOException)
        {
        }
    }

    static void Run(BinaryWriter w, SqliteCommand command, int done)
    {
        int more=done==0xFF ? 1 : 0;
        try
        {
            using SqliteDataReader reader=command.ExecuteReader();
            do
            {
                if (reader.FieldCount==0)
                    continue;
                DataRow[] columns=reader.GetSchemaTable().Select();
                List<string> tables=columns.Select(c => c["BaseTableName"] as string).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList();
                char[] kinds=new char[columns.Length];
                w.Write((byte)0x81);
                w.Write((ushort)columns.Length);
                for (int i=0; i<columns.Length; i++)
                {
                    string declared=reader.GetDataTypeName(i).ToUpper();
                    // The column type follows SQLite's declared type: one containing INT is sent
                    // as an 8-byte integer, REAL as a double, and all else as text. An INT column
                    // therefore reads back as Int64, where SQL Server gives Int32.
                    kinds[i]=declared.Contains("INT") ? 'i' : declared.Contains("REAL") ? 'f' : 's';
                    w.Write(0);
                    w.Write((ushort)5);
                    w.Write(kinds[i]=='i' ? new byte[] { 0x26, 8 } : kinds[i]=='f' ? new byte[] { 0x6D, 8 } : new byte[] { 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34 });
                    Text(w, reader.GetName(i), false);
                }
                Token(w, 0xA4, b => tables.ForEach(n => { b.Write((byte)1); Text(b, n, true); }));
                Token(w, 0xA5, b =>
                {
                    for (int i=0; i<columns.Length; i++)
                    {
                        b.Write((byte)(i + 1));
                        b.Write((byte)(tables.IndexOf(columns[i]["BaseTableName"] as string) + 1));
                        b.Write((byte)(columns[i]["IsKey"] is true ? 8 : 0));
                    }
                });
                long rows=0;
                for (; reader.Read(); rows++)
                {
                    w.Write((byte)0xD1);
                    for (int i=0; i<columns.Length; i++)
                    {
                        if (reader.IsDBNull(i))
                            w.Write(kinds[i]=='s' ? new byte[] { 0xFF, 0xFF } : new byte[] { 0 });
                        else if (kinds[i]=='s')
                        {
                            byte[] text=Encoding.Unicode.GetBytes(reader.GetString(i));
                            w.Write((ushort)text.Length);
                            w.Write(text);
                        }
                        else
                        {
                            w.Write((byte)8);
                            if (kinds[i]=='i')
                                w.Write(reader.GetInt64(i));
                            else
                                w.Write(reader.GetDouble(i));
                        }
                    }
                }
                Done(w, done, 0x11, rows);
            }
            while (reader.NextResult());
            Done(w, done, more | 0x10, Math.Max(reader.RecordsAffected, 0));
        }
        catch (Exception e)
        {
            // Any failure discards what was written for this request and reports error number
            // 50000 with the exception's message. SQL Server instead gives each kind of error its
            // own number.
            w.BaseStream.SetLength(0);
            Token(w, 0xAA, b =>
            {
                b.Write(50000);
                b.Write(new byte[] { 1, 16 });
                Text(b, e.Message, true);
                Text(b, "SqlServer", false);
                Text(b, "", false);
                b.Write(1);
            });
            Done(w, done, more | 2, 0);
        }
    }

    static void Text(BinaryWriter w, string s, bool wide)
    {
        if (wide)
            w.Write((ushort)s.Length);
        else
            w.Write((byte)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }

    static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
    {
        MemoryStream m=new MemoryStream();
        body(new BinaryWriter(m));
        w.Write(token);
        w.Write((ushort)m.Length);
        w.Write(m.ToArray());
    }

    static void Done(BinaryWriter w, int token, int status, long count)
    {
        w.Write((byte)token);
        w.Write((ushort)status);
        w.Write((ushort)0);
        w.Write(count);
    }

    static BinaryReader Receive(Stream stream, out int type)
    {
        MemoryStream m=new MemoryStream();
        byte[] header=new byte[8];
        do
        {
            stream.ReadExactly(header);
            byte[] body=new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(body);
            m.Write(body);
        }
        while ((header[1] & 1)==0);
        type=header[0];
        m.Position=0;
        return new BinaryReader(m);
    }

    static void Send(Stream stream, byte[] p)
    {
        for (int i=0; ; i+=4000)
        {
            int n=Math.Min(4000, p.Length - i);
            stream.Write(new byte[] { 4, (byte)(i + n==p.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, 0, 0 });
            stream.Write(p, i, n);
            if (i + n==p.Length)
                return;
        }
    }
}
