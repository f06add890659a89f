// A stand-in for SQL Server, so that ReportScheduler can run where no SQL Server can be had. It listens
// on 127.0.0.1:1433, accepts any login, serves one connection at a time and runs each batch on the
// SQLite file named by its argument, bridging the T-SQL that the program's statements use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    /// <summary>
    /// Main answers the TDS handshake and hands each batch's text to Batch, which cuts it into
    /// statements with Split and walks them with Run; Command rewrites each statement into SQLite's
    /// dialect and binds the batch's variables, kept in static fields that every batch resets.
    /// </summary>
    class Program
    {
        // The words that start a statement when they stand outside parentheses.
        static readonly Regex Statement = new Regex(@"\G(?<!\w)(DECLARE|SET\s+@|WHILE|IF|BEGIN|END|UPDATE|INSERT|DELETE)\b", RegexOptions.IgnoreCase);
        // UPDATE a SET ... FROM table a INNER JOIN (...) b ON cond [WHERE more]
        static readonly Regex UpdateJoin = new Regex(@"^UPDATE\s+(\w+)\s+SET\s+(.*?)\s+FROM\s+(\w+)\s+\1\s+INNER\s+JOIN\s+(\(.*\))\s*(\w+)\s+ON\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static SqliteConnection db;
        static Dictionary<string, object> vars;
        static long rows;

        static void Main(string[] args)
        {
            db = new SqliteConnection("Data Source=" + args[0]);
            db.Open();
            // GETDATE here returns text, whereas SQL Server returns a datetime value.
            db.CreateFunction("getdate", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            db.CreateFunction("len", (string s) => s?.TrimEnd(' ').Length);
            var listener = new TcpListener(IPAddress.Loopback, 1433);
            listener.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1:1433 for " + args[0]);
            while (true)
            {
                using var client = listener.AcceptTcpClient();
                var net = client.GetStream();
                try
                {
                    while (true)
                    {
                        var (type, data) = Read(net);
                        if (type == 0x12) // PRELOGIN: VERSION 16.0, ENCRYPTION not supported
                            Send(net, [0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2]);
                        else if (type == 0x10) // LOGIN7: LOGINACK for TDS 7.4, program "Stub", then DONE
                            Send(net, [0xAD, 18, 0, 1, 0x74, 0, 0, 4, 4, .. Encoding.Unicode.GetBytes("Stub"), 16, 0, 0, 0, .. Done(0, 0)]);
                        else if (type == 0x01) // SQL batch: ALL_HEADERS, then the text
                            Send(net, Batch(Encoding.Unicode.GetString(data[BitConverter.ToInt32(data)..])));
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        static (byte, byte[]) Read(Stream net)
        {
            var body = new MemoryStream();
            var head = new byte[8];
            do
            {
                net.ReadExactly(head);
                var part = new byte[(head[2] << 8 | head[3]) - 8];
                net.ReadExactly(part);
                body.Write(part);
            } while ((head[1] & 1) == 0);
            return (head[0], body.ToArray());
        }

        static void Send(Stream net, byte[] payload) =>
            net.Write([4, 1, (byte)((payload.Length + 8) >> 8), (byte)(payload.Length + 8), 0, 0, 1, 0, .. payload]);

        static byte[] Done(byte status, long count) => [0xFD, status, 0, 0, 0, .. BitConverter.GetBytes(count)];

        static byte[] Batch(string sql)
        {
            var words = string.Join(" ", sql.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Take(3));
            vars = new Dictionary<string, object>();
            rows = 0;
            try
            {
                var parts = Split(Regex.Replace(sql, "--.*", ""));
                for (int i = 0; i < parts.Count;)
                    i = Run(parts, i, true);
                Console.WriteLine($"{words}: {rows} rows");
                return Done(0x10, rows);
            }
            catch (Exception e)
            {
                Console.WriteLine($"{words}: {e.Message}");
                var text = Encoding.Unicode.GetBytes(e.Message);
                return [0xAA, .. BitConverter.GetBytes((short)(14 + text.Length)), .. BitConverter.GetBytes(50000), 1, 16,
                    .. BitConverter.GetBytes((short)(text.Length / 2)), .. text, 0, 0, 0, 0, 0, 0, .. Done(2, 0)];
            }
        }

        static List<string> Split(string sql)
        {
            var parts = new List<string>();
            int depth = 0, start = 0;
            for (int i = 0; i <= sql.Length; i++)
            {
                if (i < sql.Length)
                    depth += sql[i] == '(' ? 1 : sql[i] == ')' ? -1 : 0;
                if (i == sql.Length || depth == 0 && i > start && Statement.IsMatch(sql, i))
                {
                    if (sql[start..i].Trim() != "")
                        parts.Add(sql[start..i].Trim());
                    start = i;
                }
            }
            return parts;
        }

        // Runs the statement at i, or only walks past it when off, and returns the index after it.
        static int Run(List<string> parts, int i, bool on)
        {
            var m = Regex.Match(parts[i], @"^(\w+)\s*(.*)$", RegexOptions.Singleline);
            string word = m.Groups[1].Value.ToUpperInvariant(), rest = m.Groups[2].Value;
            if (word == "BEGIN")
            {
                for (i++; !parts[i].Equals("END", StringComparison.OrdinalIgnoreCase);)
                    i = Run(parts, i, on);
                return i + 1;
            }
            if (word == "WHILE")
            {
                while (on && True(rest))
                    Run(parts, i + 1, true);
                return Run(parts, i + 1, false);
            }
            if (word == "IF")
                return Run(parts, i + 1, on && True(rest));
            if (!on)
                return i + 1;
            if (word == "DECLARE")
                foreach (Match v in Regex.Matches(rest, @"@\w+"))
                    vars.TryAdd(v.Value, DBNull.Value);
            else if (word == "SET")
            {
                var set = Regex.Match(rest, @"^(@\w+)\s*=(.*)$", RegexOptions.Singleline);
                vars[set.Groups[1].Value] = Command("SELECT " + set.Groups[2].Value).ExecuteScalar();
            }
            else
                rows += Command(parts[i]).ExecuteNonQuery();
            return i + 1;
        }

        static bool True(string condition) => Command($"SELECT CASE WHEN {condition} THEN 1 ELSE 0 END").ExecuteScalar() is 1L;

        static SqliteCommand Command(string sql)
        {
            // Drops CONVERT and its style code and keeps only the expression, so no type change or
            // date formatting happens, unlike SQL Server, which converts the value by the given
            // style.
            sql = Regex.Replace(sql, @"convert\(\s*\w+(\(\d+\))?\s*,(.*?),\s*\d+\s*\)", "$2", RegexOptions.IgnoreCase);
            // Strips TOP n, so a statement here touches every matching row, where SQL Server would
            // stop after n.
            sql = Regex.Replace(sql, @"\btop\s+\d+\b", "", RegexOptions.IgnoreCase);
            var m = UpdateJoin.Match(sql);
            if (m.Success)
                sql = $"UPDATE {m.Groups[3]} AS {m.Groups[1]} SET {Regex.Replace(m.Groups[2].Value, $@"\b{m.Groups[1]}\.", "")} " +
                    $"FROM {m.Groups[4]} AS {m.Groups[5]} WHERE {Regex.Replace(m.Groups[6].Value, @"\bwhere\b", "AND", RegexOptions.IgnoreCase)}";
            var cmd = new SqliteCommand(sql, db);
            foreach (var v in vars)
                cmd.Parameters.AddWithValue(v.Key, v.Value);
            return cmd;
        }
    }
}
