/*
 * Tests NTPClient against a UDP responder on local port 123. Connect must send a request whose
 * first byte is 0x1B and read the transmit time from the reply. Against a loopback address where
 * nothing listens, Connect must return false and leave ConnectionResult false.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using KidsGuard.TimeController;
using Xunit;

namespace KidsGuard.Tests
{
    public class TimeControllerTests
    {
        [Fact]
        public async Task ConnectReadsTransmitTimeOfResponder()
        {
            var serverTime = new DateTime(2030, 1, 2, 3, 4, 5, 500, DateTimeKind.Utc);
            using (var responder = new UdpClient(new IPEndPoint(IPAddress.Loopback, 123)))
            {
                var answer = Task.Run(() =>
                {
                    var client = new IPEndPoint(IPAddress.Any, 0);
                    var request = responder.Receive(ref client);
                    var reply = new byte[48];
                    // Builds the 48-byte reply. Bytes 40 to 43 hold whole seconds since 1900 in
                    // network order. 0x80 at byte 44 is the top bit of the fraction, which is half
                    // a second and gives the 500 ms in serverTime.
                    reply[0] = 0x1C;
                    var seconds = (uint)(serverTime - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                    BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)seconds)).CopyTo(reply, 40);
                    reply[44] = 0x80;
                    responder.Send(reply, reply.Length, client);
                    return request[0];
                });

                var ntp = new NTPClient("127.0.0.1");
                Assert.True(ntp.Connect(false));

                Assert.Equal(0x1B, await answer);
                Assert.True(ntp.ConnectionResult);
                Assert.Equal("127.0.0.1", ntp.HostServer);
                // The reply holds UTC, but TransmitTimestamp is compared with
                // serverTime.ToLocalTime(), so the client is expected to convert to local time.
                Assert.Equal(serverTime.ToLocalTime(), ntp.TransmitTimestamp);
            }
        }

        [Fact]
        public void ConnectFailsWhereNothingAnswers()
        {
            // No responder is started here, so Connect gets no reply and must return false.
            var ntp = new NTPClient("127.0.0.2");

            Assert.False(ntp.Connect(false));
            Assert.False(ntp.ConnectionResult);
        }
    }
}
