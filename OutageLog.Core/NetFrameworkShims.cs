#if NETFRAMEWORK
// What the code calls that .NET Framework 4.8 lacks and the Polyfill package does not give it: only the
// members called. Built for net48 alone (the window under Mono); .NET 10 has the real ones.
using System.Globalization;

namespace System
{
    public readonly struct TimeOnly
    {
        public static TimeOnly MinValue => default;
    }

    public readonly struct DateOnly : IComparable<DateOnly>, IEquatable<DateOnly>
    {
        readonly DateTime _date;

        DateOnly(DateTime date) => _date = date.Date;

        public static DateOnly FromDateTime(DateTime dateTime) => new(dateTime);
        public DateOnly AddDays(int days) => new(_date.AddDays(days));
        public DateTime ToDateTime(TimeOnly time) => DateTime.SpecifyKind(_date, DateTimeKind.Unspecified);
        public string ToString(string format, IFormatProvider? provider) => _date.ToString(format, provider);
        public override string ToString() => _date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        public int CompareTo(DateOnly other) => _date.CompareTo(other._date);
        public bool Equals(DateOnly other) => _date == other._date;
        public override bool Equals(object? obj) => obj is DateOnly d && Equals(d);
        public override int GetHashCode() => _date.GetHashCode();
    }
}

namespace System.Net.Http
{
    /// <summary>An HttpClientHandler that takes the timing settings; .NET Framework has no pool settings to apply them to.</summary>
    public sealed class SocketsHttpHandler : HttpClientHandler
    {
        public TimeSpan ConnectTimeout { get; set; }
        public TimeSpan PooledConnectionLifetime { get; set; }
        public TimeSpan PooledConnectionIdleTimeout { get; set; }
    }
}

namespace System.Net.NetworkInformation
{
    public static class PingShims
    {
        public static async Task<PingReply> SendPingAsync(this Ping ping, string hostNameOrAddress, TimeSpan timeout,
            byte[]? buffer, PingOptions? options, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Mono's string overload looks an address up in reverse first and fails where no name is known.
            var address = IPAddress.TryParse(hostNameOrAddress, out var parsed) ? parsed
                : (await Dns.GetHostAddressesAsync(hostNameOrAddress).ConfigureAwait(false))[0];
            using (cancellationToken.Register(ping.SendAsyncCancel))
                return await ping.SendPingAsync(address, (int)timeout.TotalMilliseconds, buffer ?? new byte[32], options).ConfigureAwait(false);
        }
    }
}
#endif
