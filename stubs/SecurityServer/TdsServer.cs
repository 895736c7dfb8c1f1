// Stand-in for SQL Server, used to run and test wsShared on machines without one: it speaks the
// part of TDS 7.4 (no encryption) that Microsoft.Data.SqlClient uses for stored-procedure calls,
// and answers them from the in-memory SecurityDatabase.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SecurityServer;

public sealed class TdsServer : IDisposable
{
    private const byte PreLogin = 0x12, Login7 = 0x10, Rpc = 0x03, Attention = 0x06, Reply = 0x04;
    // SQL_Latin1_General_CP1_CI_AS: SqlClient copies it into every nvarchar parameter.
    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    private readonly TcpListener _listener;
    private readonly SecurityDatabase _db;

    public TdsServer(SecurityDatabase db, int port)
    {
        _db = db;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Dispose() => _listener.Stop();

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        int packetSize = 4096;
        try
        {
            while (await ReadMessageAsync(stream) is var (type, message))
            {
                var reply = new TokenWriter();
                switch (type)
                {
                    case PreLogin: WritePreLogin(reply); break;
                    // Nothing in LOGIN7 is checked but the packet size, so every login succeeds
                    // and the session is always reported as SecurityDB; SQL Server instead checks
                    // the user, the password and the requested database.
                    case Login7:
                        // The client asks for its packet size in LOGIN7; the reply confirms it.
                        packetSize = BinaryPrimitives.ReadInt32LittleEndian(message.AsSpan(8));
                        WriteLogin(reply, packetSize);
                        break;
                    case Rpc: WriteRpc(reply, message); break;
                    case Attention: reply.Done(0xFD, 0x0020, 0, 0); break;
                    default: reply.Done(0xFD, 0, 0, 0); break;
                }
                await SendAsync(stream, reply, packetSize);
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
    }

    /// <summary>Reads one message, which may span several packets; null when the client has gone.</summary>
    private static async Task<(byte Type, byte[] Message)?> ReadMessageAsync(NetworkStream stream)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            try { await stream.ReadExactlyAsync(header); }
            catch (EndOfStreamException) { return null; }
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            await stream.ReadExactlyAsync(body);
            message.Write(body);
            // Status bit 0x01 ends the message; the reset bit (0x08) of a pooled connection needs nothing here.
            if ((header[1] & 0x01) != 0) return (header[0], message.ToArray());
        }
    }

    private static async Task SendAsync(NetworkStream stream, TokenWriter reply, int packetSize)
    {
        var data = reply.ToArray();
        byte packetId = 1;
        for (int offset = 0; offset == 0 || offset < data.Length; offset += packetSize - 8)
        {
            int length = Math.Min(packetSize - 8, data.Length - offset);
            var packet = new byte[length + 8];
            packet[0] = Reply;
            packet[1] = (byte)(offset + length >= data.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            packet[6] = packetId++;
            data.AsSpan(offset, length).CopyTo(packet.AsSpan(8));
            await stream.WriteAsync(packet);
        }
    }

    /// <summary>
    /// Encryption is always refused here, so a client that requires encryption cannot connect,
    /// whereas SQL Server can negotiate TLS during prelogin.
    /// </summary>
    private static void WritePreLogin(TokenWriter reply)
    {
        // Options VERSION, ENCRYPTION (0x02: not supported), INSTOPT, THREADID, MARS, each as token, offset, length.
        (byte Token, byte[] Data)[] options =
        {
            (0x00, new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }), (0x01, new byte[] { 0x02 }), (0x02, new byte[] { 0 }),
            (0x03, new byte[4]), (0x04, new byte[] { 0 }),
        };
        int offset = options.Length * 5 + 1;
        foreach (var (token, data) in options)
        {
            reply.Byte(token).UInt16BigEndian(offset).UInt16BigEndian(data.Length);
            offset += data.Length;
        }
        reply.Byte(0xFF);
        foreach (var (_, data) in options) reply.Bytes(data);
    }

    private static void WriteLogin(TokenWriter reply, int packetSize)
    {
        reply.EnvChange(1, TokenWriter.BVarChar("SecurityDB"), TokenWriter.BVarChar("master"));
        reply.EnvChange(7, new byte[] { 5 }.Concat(Collation).ToArray(), new byte[] { 0 });
        reply.EnvChange(4, TokenWriter.BVarChar(packetSize.ToString()), TokenWriter.BVarChar("4096"));
        var ack = new TokenWriter().Byte(1).Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 })
            .Bytes(TokenWriter.BVarChar("SecurityServer stand-in")).Bytes(new byte[] { 15, 0, 0x07, 0xD0 }).ToArray();
        reply.Byte(0xAD).UInt16(ack.Length).Bytes(ack);
        reply.Done(0xFD, 0, 0, 0);
    }

    private void WriteRpc(TokenWriter reply, byte[] message)
    {
        var reader = new RpcReader(message);
        string procedure = reader.ProcedureName();
        var parameters = reader.Parameters();
        var result = _db.Call(procedure, parameters);
        if (result == null)
        {
            var error = new TokenWriter().Int32(2812).Byte(62).Byte(16)
                .UsVarChar($"Could not find stored procedure '{procedure}'.")
                .Bytes(TokenWriter.BVarChar("SecurityServer")).Bytes(TokenWriter.BVarChar(procedure)).Int32(1).ToArray();
            reply.Byte(0xAA).UInt16(error.Length).Bytes(error);
            reply.Done(0xFE, 0x0002, 0, 0);
            return;
        }
        if (result.Columns != null)
        {
            // Every column is described as nvarchar(4000) and every value is sent as its invariant
            // text, whatever was stored; SQL Server sends each column's own type.
            reply.Byte(0x81).UInt16(result.Columns.Length);
            foreach (var column in result.Columns)
                reply.Int32(0).UInt16(0x0001).Byte(0xE7).UInt16(8000).Bytes(Collation).Bytes(TokenWriter.BVarChar(column));
            foreach (var row in result.Rows)
            {
                reply.Byte(0xD1);
                foreach (var value in row)
                {
                    if (value == null) { reply.UInt16(0xFFFF); continue; }
                    var text = Encoding.Unicode.GetBytes(value);
                    reply.UInt16(text.Length).Bytes(text);
                }
            }
        }
        reply.Done(0xFF, 0x0011, result.Columns != null ? 0xC1 : 0xC3, result.Count);
        // The return status is always 0, while a SQL Server procedure returns whatever status it
        // sets.
        reply.Byte(0x79).Int32(0);
        reply.Done(0xFE, 0, 0xE0, 0);
    }

    /// <summary>Reads an RPC request: ALL_HEADERS, the procedure name, then each parameter.</summary>
    private sealed class RpcReader(byte[] message)
    {
        private int _at = BinaryPrimitives.ReadInt32LittleEndian(message);

        private ushort UInt16() { _at += 2; return BinaryPrimitives.ReadUInt16LittleEndian(message.AsSpan(_at - 2)); }
        private string Text(int bytes) { _at += bytes; return Encoding.Unicode.GetString(message, _at - bytes, bytes); }

        public string ProcedureName()
        {
            int length = UInt16();
            string name = length == 0xFFFF ? $"#{UInt16()}" : Text(length * 2);
            _at += 2; // option flags
            return name;
        }

        public Dictionary<string, object?> Parameters()
        {
            var parameters = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            while (_at < message.Length)
            {
                string name = Text(message[_at++] * 2).TrimStart('@');
                _at++; // status flags
                // Only nvarchar, intN and datetimeN parameters are read. Any other type throws
                // NotSupportedException, which the catch in ServeAsync does not filter, so the
                // connection is dropped; SQL Server accepts all its types.
                parameters[name] = message[_at++] switch
                {
                    0xE7 => NVarChar(),
                    0x26 => IntN(),
                    0x6F => DateTimeN(),
                    var type => throw new NotSupportedException($"TDS type 0x{type:X2} of parameter @{name}"),
                };
            }
            return parameters;
        }

        private string? NVarChar()
        {
            int maxLength = UInt16();
            _at += 5; // collation
            if (maxLength != 0xFFFF)
            {
                int length = UInt16();
                return length == 0xFFFF ? null : Text(length);
            }
            // nvarchar(max): a total length, then chunks ended by an empty one.
            _at += 8;
            if (BinaryPrimitives.ReadUInt64LittleEndian(message.AsSpan(_at - 8)) == ulong.MaxValue) return null;
            var text = new StringBuilder();
            for (int chunk; (chunk = BinaryPrimitives.ReadInt32LittleEndian(message.AsSpan(_at))) > 0;)
            {
                _at += 4;
                text.Append(Text(chunk));
            }
            _at += 4;
            return text.ToString();
        }

        /// <summary>The value of a fixed-length type sent as nullable (INTN, DATETIMN): maximum length, length, bytes.</summary>
        private ReadOnlySpan<byte> NullableValue()
        {
            _at++; // maximum length
            int length = message[_at++];
            _at += length;
            return message.AsSpan(_at - length, length);
        }

        private object? IntN()
        {
            var span = NullableValue();
            return span.Length switch
            {
                0 => null,
                1 => (int)span[0],
                2 => (int)BinaryPrimitives.ReadInt16LittleEndian(span),
                4 => BinaryPrimitives.ReadInt32LittleEndian(span),
                _ => BinaryPrimitives.ReadInt64LittleEndian(span),
            };
        }

        private DateTime? DateTimeN()
        {
            var span = NullableValue();
            return span.Length switch
            {
                0 => null,
                // smalldatetime: days since 1900, minutes since midnight
                4 => new DateTime(1900, 1, 1).AddDays(BinaryPrimitives.ReadUInt16LittleEndian(span))
                    .AddMinutes(BinaryPrimitives.ReadUInt16LittleEndian(span[2..])),
                // datetime: days since 1900, then 1/300 seconds since midnight
                _ => new DateTime(1900, 1, 1).AddDays(BinaryPrimitives.ReadInt32LittleEndian(span))
                    .AddTicks((long)Math.Round(BinaryPrimitives.ReadUInt32LittleEndian(span[4..]) * (TimeSpan.TicksPerSecond / 300.0))),
            };
        }
    }

    private sealed class TokenWriter
    {
        private readonly MemoryStream _data = new();

        public static byte[] BVarChar(string text) => new[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();

        public TokenWriter Byte(int value) { _data.WriteByte((byte)value); return this; }
        public TokenWriter Bytes(byte[] value) { _data.Write(value); return this; }
        public TokenWriter UInt16(int value) => Bytes(BitConverter.GetBytes((ushort)value));
        public TokenWriter UInt16BigEndian(int value) => Byte(value >> 8).Byte(value);
        public TokenWriter Int32(int value) => Bytes(BitConverter.GetBytes(value));
        public TokenWriter UsVarChar(string text) => UInt16(text.Length).Bytes(Encoding.Unicode.GetBytes(text));
        public byte[] ToArray() => _data.ToArray();

        public TokenWriter EnvChange(int type, byte[] newValue, byte[] oldValue) =>
            Byte(0xE3).UInt16(1 + newValue.Length + oldValue.Length).Byte(type).Bytes(newValue).Bytes(oldValue);

        /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF).</summary>
        public TokenWriter Done(int token, int status, int command, long count) =>
            Byte(token).UInt16(status).UInt16(command).Bytes(BitConverter.GetBytes(count));
    }
}
