/*
 * Tests a CoAP endpoint and client against a UDP peer on loopback that encodes and decodes with
 * the same CoapMessage codec. Each test gets its own endpoint and peer socket. PeerReceive records
 * the address the endpoint sent from, and PeerSend replies to that address, so a test receives
 * before it sends. The tests cover option encoding, rejection of malformed datagrams, piggybacked
 * and separate responses, retransmission with timeout, and observe relations through registration,
 * notifications, cancellation and errors.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using CoAP;
using CoAP.Net;
using Garteno.Coap;
using Xunit;

namespace HeadExtension.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test starts with a fresh endpoint and
    /// peer socket and disposes both afterwards.
    /// </summary>
    public class CoapTests : IDisposable
    {
        // A radio-side peer on loopback, speaking the same codec.
        private readonly UdpClient _peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly CoAPEndPoint _endPoint;
        /// <summary>
        /// Set by every PeerReceive, so PeerSend always answers whichever address sent the last
        /// datagram the peer read.
        /// </summary>
        private IPEndPoint _client;

        public CoapTests()
        {
            _endPoint = new CoAPEndPoint(0, new CoapConfig { AckTimeout = 300, AckTimeoutScale = 1 });
            _endPoint.Start();
        }

        public void Dispose()
        {
            _endPoint.Dispose();
            _peer.Dispose();
        }

        /// <summary>
        /// The peer socket was bound to port 0, so the system chose a free port; it is read back
        /// from the socket here.
        /// </summary>
        private int PeerPort => ((IPEndPoint)_peer.Client.LocalEndPoint).Port;

        private Uri PeerUri(string pathAndQuery) => new Uri($"coap://127.0.0.1:{PeerPort}/{pathAndQuery}");

        private async Task<CoapMessage> PeerReceive()
        {
            var receive = _peer.ReceiveAsync();
            // The receive races a 3 s delay, and Assert.Same fails the test if the delay wins, so
            // a datagram that never arrives fails the test instead of hanging it.
            Assert.Same(receive, await Task.WhenAny(receive, Task.Delay(3000)));
            // Reading Result does not block here, because the receive has already completed.
            _client = receive.Result.RemoteEndPoint;
            return CoapMessage.Decode(receive.Result.Buffer);
        }

        private void PeerSend(CoapMessage message)
        {
            var datagram = message.Encode();
            _peer.Send(datagram, datagram.Length, _client);
        }

        private static async Task<T> Within<T>(Task<T> task)
        {
            // Puts the same 3 s bound on any awaited outcome.
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(3000)));
            return task.Result;
        }

        /// <summary>
        /// The message id is 1000 plus the observe number, so an ACK or RST can be matched to its
        /// notification: observe 2 gives id 1002. The registration's token ties the notification to
        /// that relation.
        /// </summary>
        private static CoapMessage Notification(CoapMessage registration, MessageType type, uint observe, int code = (int)StatusCode.Content) =>
            new CoapMessage { Type = type, Code = code, MessageId = 1000 + (int)observe, Token = registration.Token, Observe = observe };

        private Request NewRequest(Method method, string pathAndQuery, TaskCompletionSource<string> outcome)
        {
            var request = new Request(method) { EndPoint = _endPoint, URI = PeerUri(pathAndQuery) };
            // TrySetResult lets the first of the four outcomes win and ignores later ones. A
            // response without a location path still gets the trailing space, which is why the
            // separate response reads "4.04 NotFound ".
            request.Respond += (s, e) => outcome.TrySetResult(e.Response.CodeString + " " + e.Response.LocationPath);
            request.TimedOut += (s, e) => outcome.TrySetResult("timed out");
            request.Rejected += (s, e) => outcome.TrySetResult("rejected");
            request.Cancelled += (s, e) => outcome.TrySetResult("cancelled");
            return request;
        }

        [Fact]
        public async Task RequestOptionsFromUriSurviveLongSegmentsAndPortRemoval()
        {
            // In CoAP option encoding, 13 is the first length that needs a one-byte extended
            // length, and 300 is above 268, so it needs the two-byte form.
            var a13 = new string('a', 13);
            var b300 = new string('b', 300);
            var request = NewRequest(Method.PUT, $"comms/v0/{a13}/{b300}?index=3", new TaskCompletionSource<string>());
            request.Payload = new byte[] { 1, 2, 3 };
            // Removing UriPort means the datagram carries no port option; without this call the
            // request carries the peer's port, as the response test checks.
            request.RemoveOptions(OptionType.UriPort);
            await request.Send();

            var received = await PeerReceive();
            Assert.Equal(MessageType.CON, received.Type);
            Assert.Equal((int)Method.PUT, received.Code);
            // A confirmable request goes out under the request's own ID as its message id.
            Assert.Equal(request.ID, received.MessageId);
            Assert.Equal($"comms/v0/{a13}/{b300}", received.UriPath);
            Assert.Equal("index=3", received.UriQuery);
            Assert.Empty(received.GetOptions(OptionType.UriPort));
            Assert.Equal(new byte[] { 1, 2, 3 }, received.Payload);

            // Code 69 is class 2, detail 5 (2 × 32 + 5), that is 2.05. Observe 0x10203 needs three
            // bytes. With no payload set there is no payload marker, so Payload decodes as null.
            var encoded = new CoapMessage { Code = 69, Token = new byte[] { 9 }, LocationPath = $"hx/v0/clients/{b300}", Observe = 0x10203 };
            var decoded = CoapMessage.Decode(encoded.Encode());
            Assert.Equal($"hx/v0/clients/{b300}", decoded.LocationPath);
            Assert.Equal(0x10203u, decoded.Observe);
            Assert.Null(decoded.Payload);
        }

        [Theory]
        [InlineData(new byte[] { 0x40, 0x01, 0, 1, 0xFF })]          // payload marker without payload
        [InlineData(new byte[] { 0x49, 0x01, 0, 1, 1, 2, 3, 4 })]    // token length 9
        [InlineData(new byte[] { 0x40, 0x01, 0, 1, 0xF0 })]          // reserved delta nibble
        [InlineData(new byte[] { 0x40, 0x01, 0, 1, 0xB5, 0x61 })]    // option runs past the end
        [InlineData(new byte[] { 0x80, 0x01, 0, 1 })]                // version 2
        public void DecodeRejectsMalformedMessages(byte[] datagram)
        {
            // Assert.Throws requires exactly FormatException, so a malformed datagram that
            // surfaces as any other exception type also fails.
            Assert.Throws<FormatException>(() => CoapMessage.Decode(datagram));
        }

        [Fact]
        public async Task RequestsGetPiggybackedAndSeparateResponses()
        {
            var first = new TaskCompletionSource<string>();
            await NewRequest(Method.POST, "hx/v0", first).Send();
            var request = await PeerReceive();
            // A piggybacked answer: the ACK itself carries 2.01 and the location path, and that
            // completes the first outcome.
            var ack = CoapMessage.CreateAck(request, (int)StatusCode.Created);
            ack.LocationPath = "hx/v0/clients/1";
            PeerSend(ack);
            Assert.Equal("2.01 Created hx/v0/clients/1", await Within(first.Task));

            var second = new TaskCompletionSource<string>();
            await NewRequest(Method.GET, "hx/v0", second).Send();
            request = await PeerReceive();
            // Without RemoveOptions, the request carries the peer's port as UriPort.
            Assert.Equal((uint)PeerPort, request.GetOptions(OptionType.UriPort).Single().UIntValue);
            // An empty ACK first, then a separate confirmable response with a new message id (77)
            // and the request's token. The client must route it by token and ACK it.
            PeerSend(CoapMessage.CreateAck(request));
            PeerSend(new CoapMessage { Type = MessageType.CON, Code = (int)StatusCode.NotFound, MessageId = 77, Token = request.Token });
            Assert.Equal("4.04 NotFound ", await Within(second.Task));
            var reply = await PeerReceive();
            // The client's reply is an empty ACK (code 0) that echoes the separate response's
            // message id.
            Assert.Equal((MessageType.ACK, 0, 77), (reply.Type, reply.Code, reply.MessageId));
        }

        [Fact]
        public async Task UnansweredRequestIsRetransmittedThenTimesOut()
        {
            // A 20 ms ack timeout lets every retransmission and the final timeout fit inside the 3
            // s waits. The using declaration disposes this second endpoint when the test ends.
            using var fast = new CoAPEndPoint(0, new CoapConfig { AckTimeout = 20, AckTimeoutScale = 1 });
            fast.Start();
            var outcome = new TaskCompletionSource<string>();
            var request = NewRequest(Method.GET, "hx/v0", outcome);
            request.EndPoint = fast;
            await request.Send();
            // The test expects five datagrams, all with the request's message id: the original
            // send and its retransmissions.
            for (var i = 0; i < 5; i++)
            {
                Assert.Equal(request.ID, (await PeerReceive()).MessageId);
            }
            Assert.Equal("timed out", await Within(outcome.Task));
            // Nothing further is queued on the peer socket after the timeout, so retransmission
            // stops once the request times out.
            Assert.Equal(0, _peer.Available);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task ObserveDeliversNotificationsUntilCancelled(bool proactive)
        {
            var notifications = new BlockingCollection<string>();
            var client = new CoapClient { EndPoint = _endPoint, Uri = PeerUri("emergency/v0") };
            client.RemoveOptions(OptionType.UriPort);
            // The first callback records each response's code string and the second records a
            // failure reason's name. The BlockingCollection lets the test wait for them with a
            // timeout.
            var relation = await client.ObserveAsync(r => notifications.Add(r.CodeString), f => notifications.Add(f.ToString()));
            var registration = await PeerReceive();
            // A registration is a GET with Observe 0 on the path.
            Assert.Equal(((int)Method.GET, 0u, "emergency/v0"), (registration.Code, registration.Observe, registration.UriPath));
            Assert.Empty(registration.GetOptions(OptionType.UriPort));

            // The ACK carries Observe 1 and counts as the first notification. The confirmable
            // notification with Observe 2 gives the second "2.05 Content".
            var ack = CoapMessage.CreateAck(registration, (int)StatusCode.Content);
            ack.Observe = 1;
            PeerSend(ack);
            PeerSend(Notification(registration, MessageType.CON, 2));
            Assert.True(notifications.TryTake(out var first, 3000));
            Assert.True(notifications.TryTake(out var second, 3000));
            Assert.Equal(("2.05 Content", "2.05 Content"), (first, second));
            var ackOfNotification = await PeerReceive();
            // The confirmable notification must be acknowledged under its own message id, 1000 +
            // 2.
            Assert.Equal((MessageType.ACK, 1002), (ackOfNotification.Type, ackOfNotification.MessageId));

            if (proactive)
            {
                // A proactive cancel sends a deregistration: a GET with Observe 1 under the
                // registration's token.
                await relation.ProactiveCancel();
                var deregistration = await PeerReceive();
                Assert.Equal(((int)Method.GET, 1u), (deregistration.Code, deregistration.Observe));
                Assert.Equal(registration.Token, deregistration.Token);
            }
            else
            {
                // A reactive cancel only marks the relation locally. The next notification, even a
                // non-confirmable one, is answered with an RST under that notification's id, 1003.
                relation.ReactiveCancel();
                PeerSend(Notification(registration, MessageType.NON, 3));
                var reply = await PeerReceive();
                Assert.Equal((MessageType.RST, 1003), (reply.Type, reply.MessageId));
            }
            Assert.True(relation.Canceled);
            // After either cancel, no further notification reaches the callbacks within 100 ms.
            Assert.False(notifications.TryTake(out _, 100));
        }

        [Fact]
        public async Task ObserveErrorsEndTheRelation()
        {
            var failures = new BlockingCollection<string>();
            var client = new CoapClient { EndPoint = _endPoint, Uri = PeerUri("hx/v0/clients/1/talk") };
            // A 4.04 answer to the registration arrives through the response callback as its code
            // string and ends the relation.
            var notFound = await client.ObserveAsync(r => failures.Add(r.CodeString), f => failures.Add(f.ToString()));
            PeerSend(CoapMessage.CreateAck(await PeerReceive(), (int)StatusCode.NotFound));
            Assert.True(failures.TryTake(out var code, 3000));
            Assert.Equal("4.04 NotFound", code);
            Assert.True(notFound.Canceled);

            var rejected = await client.ObserveAsync(r => failures.Add(r.CodeString), f => failures.Add(f.ToString()));
            // An RST to the registration calls the failure callback with Rejected and also ends
            // the relation.
            PeerSend(CoapMessage.CreateRst(await PeerReceive()));
            Assert.True(failures.TryTake(out var reason, 3000));
            Assert.Equal(CoapClient.FailReason.Rejected.ToString(), reason);
            Assert.True(rejected.Canceled);
        }
    }
}
