// Stand-in for an SMTP server: a loopback SMTP sink that stores the mails it receives (the tests point the mail settings at it).
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SmtpSink;

/// <summary>A mail as received by <see cref="SmtpSink"/>; Data is the dot-unstuffed DATA text without the final "." line.</summary>
public sealed record ReceivedMail(string From, IReadOnlyList<string> To, string Data);

/// <summary>A minimal SMTP server on the loopback interface that accepts every mail and keeps it in memory.</summary>
public sealed class SmtpSink : IDisposable
{
    /// <summary>
    /// EHLO here offers only 8BITMIME, and later commands such as STARTTLS or AUTH get 502, so a
    /// client that needs TLS or login fails against this sink.
    /// </summary>
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _cts = new();
    private readonly List<ReceivedMail> _messages = new();
    private int _failNext;

    public SmtpSink(int port = 0)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        Task.Run(AcceptLoopAsync);
    }

    public int Port { get; }

    public IReadOnlyList<ReceivedMail> Messages
    {
        get { lock (_messages) return _messages.ToArray(); }
    }

    public bool FailNextDelivery
    {
        get => Volatile.Read(ref _failNext) != 0;
        set => Volatile.Write(ref _failNext, value ? 1 : 0);
    }

    public void Dispose()
    {
        _cts.Cancel();
        _listener.Stop();
    }

    private async Task AcceptLoopAsync()
    {
        var token = _cts.Token;
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(token); }
            catch (Exception) { return; } // listener stopped or cancelled
            _ = Task.Run(async () =>
            {
                using (client)
                    try { await ConverseAsync(client.GetStream(), token); }
                    catch (Exception) { } // client went away or the sink was disposed
            });
        }
    }

    private async Task ConverseAsync(NetworkStream stream, CancellationToken token)
    {
        var encoding = new UTF8Encoding(false); // no BOM in front of the greeting
        using var reader = new StreamReader(stream, encoding);
        using var writer = new StreamWriter(stream, encoding) { NewLine = "\r\n", AutoFlush = true };
        string from = "";
        var to = new List<string>();

        await writer.WriteLineAsync("220 localhost SmtpSink");
        while (await reader.ReadLineAsync(token) is { } line)
        {
            string verb = line.Split(' ', 2)[0].ToUpperInvariant();
            if (verb == "EHLO")
            {
                await writer.WriteLineAsync("250-localhost");
                await writer.WriteLineAsync("250 8BITMIME");
            }
            else if (verb == "HELO" || verb == "NOOP")
                await writer.WriteLineAsync("250 OK");
            else if (line.StartsWith("MAIL FROM:", StringComparison.OrdinalIgnoreCase))
            {
                (from, to) = (Address(line["MAIL FROM:".Length..]), new List<string>());
                await writer.WriteLineAsync("250 OK");
            }
            else if (line.StartsWith("RCPT TO:", StringComparison.OrdinalIgnoreCase))
            {
                to.Add(Address(line["RCPT TO:".Length..]));
                await writer.WriteLineAsync("250 OK");
            }
            else if (verb == "DATA")
            {
                await writer.WriteLineAsync("354 End data with <CR><LF>.<CR><LF>");
                var data = new StringBuilder();
                // DATA is accepted even when no MAIL FROM or RCPT TO came first. An RFC 5321
                // server answers 503 to such a sequence.
                while (await reader.ReadLineAsync(token) is { } dataLine && dataLine != ".")
                    data.Append(dataLine.StartsWith("..") ? dataLine[1..] : dataLine).Append("\r\n");
                if (Interlocked.Exchange(ref _failNext, 0) != 0)
                    await writer.WriteLineAsync("554 Transaction failed");
                else
                {
                    lock (_messages) _messages.Add(new ReceivedMail(from, to.ToArray(), data.ToString()));
                    await writer.WriteLineAsync("250 OK");
                }
                (from, to) = ("", new List<string>());
            }
            else if (verb == "RSET")
            {
                (from, to) = ("", new List<string>());
                await writer.WriteLineAsync("250 OK");
            }
            else if (verb == "QUIT")
            {
                await writer.WriteLineAsync("221 Bye");
                return;
            }
            else
                await writer.WriteLineAsync("502 Command not implemented");
        }
    }

    /// <summary>"&lt;a@b&gt; SIZE=1" → "a@b".</summary>
    private static string Address(string argument)
    {
        string text = argument.Trim();
        int close = text.IndexOf('>');
        if (close >= 0) text = text[..close];
        return text.TrimStart('<').Trim();
    }
}
