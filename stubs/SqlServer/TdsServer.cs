// Stand-in for SQL Server, which does not run here: a plain TDS listener on 127.0.0.1 that accepts
// a login only with the login name and password it was started with, answers each SQL batch as
// done without running it, and reports the batch's text. It keeps no databases or logins.
// Start: SqlServer.exe PORT LOGIN PASSWORD
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServer
{
    public class TdsServer
    {
        private readonly TcpListener _listener;
        private readonly string _login;
        private readonly string _password;
        private int _connections;

        public TdsServer(int port, string login, string password)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _login = login;
            _password = password;
        }

        /// <summary>
        /// Raised with the connection's number and the text of each SQL batch it receives.
        /// </summary>
        public event Action<int, string> BatchReceived;

        public int Port => ((IPEndPoint) _listener.LocalEndpoint).Port;

        public static void Main(string[] args)
        {
            var server = new TdsServer(int.Parse(args[0]), args[1], args[2]);
            server.BatchReceived += (connection, sql) => Console.WriteLine($"-- connection {connection}\n{sql}");
            server.Start();
            Console.WriteLine($"Listening for TDS on 127.0.0.1:{server.Port}");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    var number = Interlocked.Increment(ref _connections);
                    new Thread(() => Serve(client, number)) {IsBackground = true}.Start();
                }
            }) {IsBackground = true}.Start();
        }

        private void Serve(TcpClient client, int number)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        var type = ReadMessage(stream, out var payload);
                        if (type == 0x12)
                            Send(stream, PreLoginResponse());
                        else if (type == 0x10)
                        {
                            var login = ReadLoginString(payload, 40);
                            var accepted = login == _login && ReadPassword(payload) == _password;
                            // Whatever database the login names is reported back as the current
                            // one, even if no such database exists. SQL Server refuses a login to
                            // a database it does not have.
                            Send(stream, accepted ? LoginAccepted(ReadLoginString(payload, 68)) : LoginRefused(login));
                            if (!accepted)
                                return;
                        }
                        else
                        {
                            // A batch is reported and answered even before any login has been
                            // accepted. SQL Server handles requests only after a successful login.
                            if (type == 0x01)
                            {
                                var headersLength = BitConverter.ToInt32(payload, 0);
                                BatchReceived?.Invoke(number,
                                    Encoding.Unicode.GetString(payload, headersLength, payload.Length - headersLength));
                            }
                            // Every message that is neither a pre-login nor a login gets this same
                            // empty DONE, including remote procedure calls. SQL Server runs those
                            // calls and returns their results.
                            Send(stream, Done(0));
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Reads the packets of one message and returns its type, with the payloads joined.
        /// </summary>
        private static byte ReadMessage(Stream stream, out byte[] payload)
        {
            var body = new MemoryStream();
            byte[] header;
            do
            {
                header = ReadExactly(stream, 8);
                var data = ReadExactly(stream, ((header[2] << 8) | header[3]) - 8);
                body.Write(data, 0, data.Length);
            } while ((header[1] & 0x01) == 0);
            payload = body.ToArray();
            return header[0];
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count;)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    throw new EndOfStreamException();
                read += n;
            }
            return buffer;
        }

        private static void Send(Stream stream, byte[] payload)
        {
            var length = payload.Length + 8;
            var header = new byte[] {0x04, 0x01, (byte) (length >> 8), (byte) length, 0, 0, 1, 0};
            stream.Write(header.Concat(payload).ToArray(), 0, length);
        }

        /// <summary>
        /// A LOGIN7 string: its offset and length in characters stand at the given byte.
        /// </summary>
        private static string ReadLoginString(byte[] login, int at)
        {
            return Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, at), BitConverter.ToUInt16(login, at + 2) * 2);
        }

        private static string ReadPassword(byte[] login)
        {
            var offset = BitConverter.ToUInt16(login, 44);
            var bytes = login.Skip(offset).Take(BitConverter.ToUInt16(login, 46) * 2)
                .Select(b => (byte) (((b ^ 0xA5) << 4 | (b ^ 0xA5) >> 4) & 0xFF)).ToArray();
            return Encoding.Unicode.GetString(bytes);
        }

        private static byte[] PreLoginResponse()
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (off), then their data.
            var options = new[] {(0, 6), (1, 1), (2, 1), (3, 4), (4, 1)};
            var table = new MemoryStream();
            var offset = options.Length * 5 + 1;
            foreach (var (token, length) in options)
            {
                table.Write(new[] {(byte) token, (byte) (offset >> 8), (byte) offset, (byte) (length >> 8), (byte) length}, 0, 5);
                offset += length;
            }
            table.WriteByte(0xFF);
            var data = new byte[] {15, 0, 0x07, 0xD0, 0, 0, 0x02, 0, 0, 0, 0, 0, 0};
            table.Write(data, 0, data.Length);
            return table.ToArray();
        }

        private static byte[] LoginAccepted(string database)
        {
            var environment = new MemoryStream();
            environment.WriteByte(1);
            WriteString(environment, database, 1);
            WriteString(environment, "master", 1);

            var ack = new MemoryStream();
            ack.Write(new byte[] {1, 0x74, 0, 0, 0x04}, 0, 5);
            WriteString(ack, "SqlServer stand-in", 1);
            ack.Write(new byte[] {15, 0, 0x07, 0xD0}, 0, 4);

            return Token(0xE3, environment).Concat(Token(0xAD, ack)).Concat(Done(0)).ToArray();
        }

        private static byte[] LoginRefused(string login)
        {
            var error = new MemoryStream();
            error.Write(BitConverter.GetBytes(18456), 0, 4);
            error.Write(new byte[] {1, 14}, 0, 2);
            WriteString(error, $"Login failed for user '{login}'.", 2);
            WriteString(error, "127.0.0.1", 1);
            WriteString(error, string.Empty, 1);
            error.Write(BitConverter.GetBytes(1), 0, 4);
            return Token(0xAA, error).Concat(Done(0x0002)).ToArray();
        }

        private static byte[] Done(ushort status)
        {
            return new byte[] {0xFD}.Concat(BitConverter.GetBytes(status)).Concat(new byte[10]).ToArray();
        }

        /// <summary>
        /// A token with a 2-byte length before its data.
        /// </summary>
        private static byte[] Token(byte type, MemoryStream data)
        {
            return new[] {type}.Concat(BitConverter.GetBytes((ushort) data.Length)).Concat(data.ToArray()).ToArray();
        }

        /// <summary>
        /// A UTF-16 string after its length in characters, in a 1- or 2-byte prefix.
        /// </summary>
        private static void WriteString(Stream stream, string value, int prefix)
        {
            stream.Write(BitConverter.GetBytes((ushort) value.Length), 0, prefix);
            var bytes = Encoding.Unicode.GetBytes(value);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
