using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace KidsGuard.TimeController
{
    /// <summary>
    /// Asks a time server for the time by SNTP, and can set the Windows clock to it.
    /// </summary>
    public class NTPClient
    {
        private const int NtpPort = 123;
        private const int ReceiveTimeout = 3000;

        [StructLayout(LayoutKind.Sequential)]
        private struct SystemTime
        {
            public ushort Year;
            public ushort Month;
            public ushort DayOfWeek;
            public ushort Day;
            public ushort Hour;
            public ushort Minute;
            public ushort Second;
            public ushort Milliseconds;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetLocalTime(ref SystemTime time);

        public NTPClient(string host)
        {
            HostServer = host;
        }

        public string HostServer { get; private set; }

        /// <summary>
        /// The server's transmit time, as local time.
        /// </summary>
        public DateTime TransmitTimestamp { get; private set; }

        public bool ConnectionResult { get; private set; }

        /// <summary>
        /// Set by the caller: the time before the request was made.
        /// </summary>
        public DateTime TimeBeforeRequest { get; set; }

        /// <summary>
        /// Sends one request and waits a few seconds for the answer. True when the server
        /// answered; with updateSystemTime the clock is then set, and a failure there is ignored.
        /// </summary>
        public bool Connect(bool updateSystemTime)
        {
            try
            {
                using (var client = new UdpClient())
                {
                    client.Client.ReceiveTimeout = ReceiveTimeout;
                    client.Connect(HostServer, NtpPort);
                    var request = new byte[48];
                    // Leap indicator 0, version 3, mode 3 (client).
                    request[0] = 0x1B;
                    client.Send(request, request.Length);
                    IPEndPoint remote = null;
                    var answer = client.Receive(ref remote);
                    TransmitTimestamp = ReadTimestamp(answer, 40).ToLocalTime();
                }
                ConnectionResult = true;
            }
            catch (Exception)
            {
                ConnectionResult = false;
                return false;
            }
            if (updateSystemTime)
                SetSystemTime(TransmitTimestamp);
            return true;
        }

        /// <summary>
        /// An NTP timestamp: seconds since 1900 and their fraction, both big-endian, as UTC.
        /// </summary>
        private static DateTime ReadTimestamp(byte[] data, int offset)
        {
            ulong seconds = 0;
            ulong fraction = 0;
            for (var i = 0; i < 4; i++)
            {
                seconds = (seconds << 8) | data[offset + i];
                fraction = (fraction << 8) | data[offset + 4 + i];
            }
            var milliseconds = seconds * 1000 + fraction * 1000 / 0x100000000UL;
            return new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(milliseconds);
        }

        private static void SetSystemTime(DateTime time)
        {
            var systemTime = new SystemTime
            {
                Year = (ushort)time.Year,
                Month = (ushort)time.Month,
                DayOfWeek = (ushort)time.DayOfWeek,
                Day = (ushort)time.Day,
                Hour = (ushort)time.Hour,
                Minute = (ushort)time.Minute,
                Second = (ushort)time.Second,
                Milliseconds = (ushort)time.Millisecond
            };
            try
            {
                SetLocalTime(ref systemTime);
            }
            catch (Exception)
            {
                // Not on Windows, or not allowed: the time was still read.
            }
        }
    }
}
