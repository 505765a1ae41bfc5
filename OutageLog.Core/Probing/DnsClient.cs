using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace OutageLog.Core.Probing;

/// <summary>
/// Minimal stub resolver: one UDP query for an A record to the given server.
/// NXDOMAIN still counts as "resolved" (the point is responsiveness).
/// </summary>
public static class DnsClient
{
    /// <summary>Result of one query.</summary>
    public sealed record DnsAnswer(bool Ok, int ElapsedMs, int ResponseCode, string Note);

    /// <summary>Queries <paramref name="server"/> for <paramref name="name"/>.</summary>
    public static async Task<DnsAnswer> QueryAsync(IPAddress server, string name, TimeSpan timeout,
        CancellationToken ct, int port = 53)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // The id falls in 1..65534 because the upper bound is exclusive. It lets a reply be
            // matched to this query.
            var id = (ushort)RandomNumberGenerator.GetInt32(1, 65535);
            var query = BuildQuery(id, name);
            using var udp = new UdpClient(server.AddressFamily);
            // Connecting limits received datagrams to this server and port.
            udp.Connect(server, port);
            await udp.SendAsync(query, ct).ConfigureAwait(false);
            // The timeout covers only the wait for a reply. The link keeps the caller's
            // cancellation in force.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);
            while (true)
            {
                var reply = await udp.ReceiveAsync(cts.Token).ConfigureAwait(false);
                // The loop keeps reading until a matching reply arrives or the timeout fires.
                if (ParseResponse(reply.Buffer, id) is not { } code) continue; // foreign datagram, keep waiting
                sw.Stop();
                var ok = code is 0 or 3; // 3 = NXDOMAIN, still a working resolver
                return new DnsAnswer(ok, (int)sw.ElapsedMilliseconds, code, ok ? "" : $"DNS server answered with code {code}.");
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new DnsAnswer(false, (int)sw.ElapsedMilliseconds, -1, "No answer from the DNS server.");
        }
        catch (SocketException ex)
        {
            return new DnsAnswer(false, (int)sw.ElapsedMilliseconds, -1, $"DNS socket error {ex.SocketErrorCode}");
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return new DnsAnswer(false, (int)sw.ElapsedMilliseconds, -1, $"DNS query could not be sent ({ex.GetType().Name}).");
        }
    }

    /// <summary>Builds a standard recursive query for one A question.</summary>
    public static byte[] BuildQuery(ushort id, string name)
    {
        using var ms = new MemoryStream();
        // Writes a 16-bit value in big-endian order.
        void U16(int v) { ms.WriteByte((byte)(v >> 8)); ms.WriteByte((byte)v); }
        U16(id);
        U16(0x0100); // standard query, recursion desired
        U16(1);      // one question
        // The answer, authority and additional counts are all zero.
        U16(0);
        U16(0);
        U16(0);
        // A trailing or leading dot is dropped. An empty label or one longer than 63 bytes is
        // rejected.
        foreach (var label in name.Trim('.').Split('.'))
        {
            var bytes = Encoding.ASCII.GetBytes(label);
            if (bytes.Length == 0 || bytes.Length > 63) throw new ArgumentException("Invalid DNS name.", nameof(name));
            ms.WriteByte((byte)bytes.Length);
            ms.Write(bytes);
        }
        ms.WriteByte(0);
        U16(1); // QTYPE A
        U16(1); // QCLASS IN
        return ms.ToArray();
    }

    /// <summary>Parses the response code; null when the datagram does not belong to this query.</summary>
    public static int? ParseResponse(byte[] data, ushort id)
    {
        // A DNS header is 12 bytes; anything shorter cannot be a reply.
        if (data.Length < 12) return null;
        if ((ushort)((data[0] << 8) | data[1]) != id) return null;
        // The top bit of byte 2 is the QR flag, which is set on responses.
        if ((data[2] & 0x80) == 0) return null; // not a response
        // The response code is the low 4 bits of byte 3.
        return data[3] & 0x0F;
    }
}
