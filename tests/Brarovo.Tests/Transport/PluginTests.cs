/*
 * Follows one TransportPlugin through three CloudStandIn setups in a row. First there is no
 * fingerprint: handshakes are refused, one bug report is sent and no websocket is opened. Next a
 * fingerprint is set but the exchange is disabled. Last the exchange is enabled with websocket
 * fallback, and a courier command plus change notifications go out over it. The fingerprint set in
 * the second phase stays for the third. Dispose runs in finally, so the plugin's button is removed
 * even when an assertion fails.
 */
using System;
using System.Linq;
using braratroTransport.Utils;
using Brarovo.Front.Api.Transport;
using Brarovo.Front.Api.Transport.MessagesQueue;
using Brarovo.Front.Localization.Resources;
using Xunit;

namespace Brarovo.Tests.Transport
{
    [Collection("Front")]
    public class PluginTests
    {
        private readonly FrontFixture f = new FrontFixture();

        /// <summary>
        /// Matches a substring anywhere in any line the Front has written.
        /// </summary>
        private bool Shown(string text) => f.Front.Output.ToList().Any(line => line.Contains(text));

        /// <summary>
        /// The Front creates the plugin once per process, so one test follows it from start to Dispose.
        /// </summary>
        [Fact]
        public void Plugin_FromRefusedHandshakesToCommandsAndChangesOverTheWebSocket()
        {
            // Set before the plugin is constructed. The config's bug report URL uses the same
            // CloudPort, so handshakes and bug reports reach the same CloudStandIn.
            f.Front.TransportSettings.ServerUri = "http://127.0.0.1:" + FrontFixture.CloudPort;
            var plugin = new TransportPlugin();
            try
            {
                Assert.Contains(TransportLocalResources.TransportButton, f.Front.ButtonCaptions);
                using (var cloud = new CloudStandIn("--handshake-interval", "0.5"))
                {
                    // At least three handshakes arrive but exactly one BugReport, since the config
                    // allows bug reports only every 60 minutes.
                    CloudStandIn.Until(() => cloud.Received().Count(r => (string)r["route"] == "Transport/Handshake") >= 3);
                    Assert.True(Shown("Fingerprints are undefined."));
                    Assert.Single(cloud.Received(), r => (string)r["route"] == "BugReport" && ((string)r["data"]).Contains("HandshakeInvalidFingerPrints"));
                    Assert.False(Shown("### Connecting to websocket"));
                }

                // The third phase asserts that the handshake data carries this fingerprint.
                f.Front.OrganizationFingerprint = new byte[] { 10, 255 };
                using (var cloud = new CloudStandIn("--disabled", "true", "--handshake-interval", "0.5"))
                {
                    // Waits both for the HandshakeExchangeDisabled report and for the disabled
                    // status line, since the assertions below read the output.
                    CloudStandIn.Until(() => cloud.Received().Any(r => ((string)r["data"]).Contains("HandshakeExchangeDisabled")) && Shown("Exchange with Cloud API is disabled"));
                    Assert.True(Shown("Exchange is disabled for this terminal group."));
                    Assert.True(Shown("Exchange with Cloud API is disabled"));
                    Assert.False(Shown("### Connecting to websocket"));
                }

                // Only DeliveryOrder is subscribed, which is why a table order change later
                // produces no TableOrderUpdated.
                using (var cloud = new CloudStandIn("--handshake-interval", "0.5", "--subscriptions", "DeliveryOrder", "--fall-back-to-web-socket", "true"))
                {
                    CloudStandIn.Until(() => Shown("### Authorized") && Shown("Exchange with Cloud API is enabled"));
                    Assert.Contains("0aff;", (string)cloud.ReceivedOn("Transport/Handshake")["data"]);
                    Assert.Contains(f.Front.Output, line => line == "EXTERNAL NOTIFICATION: CloudApiConnectionStatus = Active");
                    Assert.True(Shown("Cloud API plugin for group Main hall"));

                    cloud.Send("Orders/UpdateDeliveryCourier", new { OrderId = f.Delivery.Id, CourierId = f.Courier.Id }.ToJson());
                    CloudStandIn.Until(() => cloud.Received().Count(r => (string)r["route"] == OutgoingRoutes.DeliveryOrderUpdated) >= 2);
                    // The incoming command has set the fixture's courier on the delivery order
                    // itself.
                    Assert.Same(f.Courier, f.Delivery.Courier);

                    // Notifies the table order first and then the delivery order; only the
                    // delivery change yields a third DeliveryOrderUpdated, and no
                    // TableOrderUpdated ever arrives.
                    f.Front.NotifyChanged(f.TableOrder);
                    f.Front.NotifyChanged(f.Delivery);
                    CloudStandIn.Until(() => cloud.Received().Count(r => (string)r["route"] == OutgoingRoutes.DeliveryOrderUpdated) >= 3);
                    Assert.Null(cloud.ReceivedOn(OutgoingRoutes.TableOrderUpdated));

                    // Exactly one websocket exchange was created during the whole enabled phase.
                    Assert.Single(f.Front.Output.ToList(), line => line.Contains("CloudExchange created: WebsocketExchange"));
                    // Clicking the plugin's button writes a warning that starts with the handshake
                    // result.
                    f.Front.ClickButton(TransportLocalResources.TransportButton);
                    Assert.Contains(f.Front.Output, line => line.StartsWith("WARNING: [Cloud API] Handshake was successful"));
                }
            }
            finally
            {
                plugin.Dispose();
            }
            // After Dispose the Front lists no button captions, so the plugin removed the one it
            // added.
            Assert.Empty(f.Front.ButtonCaptions);
        }
    }
}
