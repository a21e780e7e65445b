/*
 * Uses one RmHttpClient first with no server running, then again after the server is published in
 * this process.
 */
using Xunit;

namespace Leaf.WebClient.Tests
{
    /// <summary>
    /// RmHttpClient against the RmHttpService stand-in, served in the test process.
    /// </summary>
    public class RmHttpClientTests
    {
        [Fact]
        public void TalksToTheServerOverIpc()
        {
            RmHttpClient client = RmHttpClient.Instance;
            // With no server yet, reads give empty strings instead of throwing. HttpPort is a
            // string here, so it also reads as empty.
            Assert.Equal(string.Empty, client.GetPeerAlias("k"));
            Assert.Equal(string.Empty, client.HttpPort);

            // Publishes the service object before Start, so that Start can reach it and return
            // true.
            RmHttpService.Program.Serve(8080, 8443);
            Assert.True(client.Start());
            client.SetPeerAlias("k", "alias");
            Assert.Equal("alias", client.GetPeerAlias("k"));
            client.SetHashItem("k", "value");
            Assert.Equal("value", client.GetHashItem("k"));
            client.RemoveHashItem("k");
            Assert.Equal(string.Empty, client.GetHashItem("k"));
            // The ports come back as text: 8080 and 8443 passed to Serve read as "8080" and
            // "8443".
            Assert.Equal("8080", client.HttpPort);
            Assert.Equal("8443", client.HttpsPort);

            client.Stop();
            client.Dispose();
        }
    }
}
