/*
 * Stand-in for SAP HANA: a proxy on 127.0.0.1 that passes PostgreSQL's wire protocol through and
 * rewrites, in each query the client sends (simple Query and extended Parse messages), the HANA
 * syntax that PostgreSQL lacks: SELECT TOP n ... becomes SELECT ... LIMIT n. The server's answers
 * pass unchanged.
 *
 * Settings (environment): HANA_PROXY_PORT (default 30015), the port it listens on, and
 * HANA_PG_PORT (default 15432), PostgreSQL's port on 127.0.0.1.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace HanaProxy;

public static class Program
{
    public static void Main()
    {
        var port = int.Parse(Environment.GetEnvironmentVariable("HANA_PROXY_PORT") ?? "30015");
        var upstream = int.Parse(Environment.GetEnvironmentVariable("HANA_PG_PORT") ?? "15432");
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"HANA proxy listening on 127.0.0.1:{port}, PostgreSQL at 127.0.0.1:{upstream}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => Serve(client, upstream)) { IsBackground = true }.Start();
        }
    }

    private static void Serve(TcpClient client, int upstreamPort)
    {
        using (client)
        using (var server = new TcpClient())
        {
            try
            {
                server.Connect(IPAddress.Loopback, upstreamPort);
                var fromServer = new Thread(() => Copy(server.GetStream(), client.GetStream())) { IsBackground = true };
                fromServer.Start();
                Forward(client.GetStream(), server.GetStream());
            }
            catch (Exception exception) when (exception is IOException or SocketException or ObjectDisposedException)
            {
            }
        }
    }

    private static void Copy(Stream from, Stream to)
    {
        try
        {
            from.CopyTo(to);
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
        }
        to.Close();
    }

    /// <summary>
    /// The first messages carry no type byte (SSL and GSS requests, then the startup message);
    /// after the startup message every message starts with its type.
    /// </summary>
    private static void Forward(Stream client, Stream server)
    {
        var started = false;
        while (true)
        {
            var type = started ? client.ReadByte() : 0;
            var length = new byte[4];
            if (type < 0 || !ReadExactly(client, length))
            {
                server.Close();
                return;
            }
            var body = new byte[BinaryPrimitives.ReadInt32BigEndian(length) - 4];
            if (!ReadExactly(client, body))
            {
                server.Close();
                return;
            }
            if (!started)
            {
                var code = BinaryPrimitives.ReadInt32BigEndian(body);
                started = code != 80877103 && code != 80877104;
                server.Write(length);
                server.Write(body);
                continue;
            }
            if (type == 'Q' || type == 'P')
            {
                var nameEnd = type == 'P' ? Array.IndexOf(body, (byte)0) + 1 : 0;
                var queryEnd = Array.IndexOf(body, (byte)0, nameEnd);
                var query = Rewrite(Encoding.UTF8.GetString(body, nameEnd, queryEnd - nameEnd));
                body = body.Take(nameEnd).Concat(Encoding.UTF8.GetBytes(query)).Concat(body.Skip(queryEnd)).ToArray();
                BinaryPrimitives.WriteInt32BigEndian(length, body.Length + 4);
            }
            server.WriteByte((byte)type);
            server.Write(length);
            server.Write(body);
        }
    }

    private static bool ReadExactly(Stream stream, byte[] buffer)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var count = stream.Read(buffer, read, buffer.Length - read);
            if (count == 0)
            {
                return false;
            }
            read += count;
        }
        return true;
    }

    private static readonly Regex Tokens = new(
        @"(?<x>\s+|--[^\n]*|/\*.*?\*/|'(?:[^']|'')*'|""(?:[^""]|"""")*"")|(?<w>\w+)|(?<y>.)",
        RegexOptions.Singleline | RegexOptions.Compiled);

    /// <summary>
    /// SELECT TOP n moves to a LIMIT n at the end of the SELECT's own level: before the
    /// parenthesis that closes its subquery, a semicolon, or the end of the text.
    /// </summary>
    public static string Rewrite(string sql)
    {
        var tokens = Tokens.Matches(sql).ToList();
        var output = new StringBuilder();
        var limits = new Dictionary<int, string>();
        var depth = 0;
        for (var i = 0; i < tokens.Count; i++)
        {
            var text = tokens[i].Value;
            if (text == "(")
            {
                depth++;
            }
            else if (text == ")" || text == ";")
            {
                if (limits.Remove(depth, out var limit))
                {
                    output.Append(limit);
                }
                depth -= text == ")" ? 1 : 0;
            }
            else if (text.Equals("TOP", StringComparison.OrdinalIgnoreCase) && Previous(tokens, i).Equals("SELECT", StringComparison.OrdinalIgnoreCase))
            {
                var count = Next(tokens, i);
                if (count > 0 && tokens[count].Value.All(char.IsDigit))
                {
                    limits[depth] = " LIMIT " + tokens[count].Value;
                    i = count;
                    continue;
                }
            }
            output.Append(text);
        }
        if (limits.Remove(0, out var outer))
        {
            output.Append(outer);
        }
        return output.ToString();
    }

    private static int Next(List<Match> tokens, int index)
    {
        for (var i = index + 1; i < tokens.Count; i++)
        {
            if (!tokens[i].Groups["x"].Success)
            {
                return i;
            }
        }
        return -1;
    }

    private static string Previous(List<Match> tokens, int index)
    {
        for (var i = index - 1; i >= 0; i--)
        {
            if (!tokens[i].Groups["x"].Success)
            {
                return tokens[i].Value;
            }
        }
        return "";
    }
}
