/*
 * Four test classes in the shared "Front" collection, each building a new fixture per test.
 * AddressAndSearchTests checks how AddressConverter treats limits and fallbacks. It also checks
 * the order in which StreetSearcher and CustomerSearcher match the fixture's data.
 * MessageStoreTests checks persistence across a reopened MessagesQueueManager, oldest-first
 * sending, expiry and the recreation of an oversize store. A small Sender records each published
 * message's Data. NotifiersServiceTests checks that only subscribed, non-skipped delivery changes
 * and one alive message reach the store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using braratroTransport.OrdersService.Contracts.Front.Common;
using braratroTransport.OrdersService.Contracts.Front.Incoming.CreateOrder;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Transport.CreateDeliveryOrder;
using Brarovo.Front.Api.Transport.MessagesQueue;
using Xunit;
using Street = braratroTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.Street;

namespace Brarovo.Tests.Transport
{
    [Collection("Front")]
    public class AddressAndSearchTests
    {
        private readonly FrontFixture f = new FrontFixture();

        [Fact]
        public void AddressConverter_DropsFieldsOverTheirLimitAndKeepsTheRawText()
        {
            // Floor has eleven characters and comes back null with
            // AdditionalFieldsConversionProblem set, while Flat " 12 " is trimmed to "12".
            // AdditionalInfo is the comment, a newline, then city, street, house and building
            // joined by ", ".
            var result = new AddressConverter().Convert(new DeliveryPoint
            {
                Address = new Address { Street = new Street { City = "Springfield", Name = "Main" }, House = "5", Flat = " 12 ", Floor = "12345678901", Building = "B" },
                Comment = "Call"
            }, false);

            Assert.True(result.AdditionalFieldsConversionProblem);
            Assert.Equal("12", result.Address.Flat);
            Assert.Null(result.Address.Floor);
            Assert.Equal("Call" + Environment.NewLine + "Springfield, Main, 5, B", result.Address.AdditionalInfo);
        }

        [Fact]
        public void AddressConverter_Line1WinsAndCoordinatesAloneGiveTheEmptyStreetAndAMissingHouseThePlaceholder()
        {
            var converter = new AddressConverter();

            // When Line1 is given, it is kept and the street name comes back empty, yet the
            // address still counts as valid.
            var line1 = converter.Convert(new DeliveryPoint { Address = new Address { Street = new Street { City = "Springfield", Name = "Main" }, Line1 = "Somewhere 1" } }, true);
            // With coordinates only, latitude and longitude are copied and House is "0", and the
            // address is not valid.
            var coordinates = converter.Convert(new DeliveryPoint { Coordinates = new Coordinates { Latitude = 1.5, Longitude = 2.5 } }, true);

            Assert.Equal("Somewhere 1", line1.Address.Line1);
            Assert.Equal("", line1.Address.Street.Name);
            Assert.True(line1.Address.IsValid());
            Assert.Equal(new double?[] { 1.5, 2.5 }, new[] { coordinates.Address.Latitude, coordinates.Address.Longitude });
            Assert.Equal("0", coordinates.Address.House);
            Assert.False(coordinates.Address.IsValid());
            Assert.Throws<NullReferenceException>(() => converter.Convert(new DeliveryPoint(), true));
            // A missing house becomes "0" with the flag false as well.
            var noHouse = converter.Convert(new DeliveryPoint { Address = new Address { Street = new Street { City = "Springfield", Name = "Main" } } }, false);
            Assert.Equal("0", noHouse.Address.House);
        }

        [Fact]
        public void StreetSearcher_ClassifierIdThenIdThenCityAndName()
        {
            var searcher = new StreetSearcher();

            // ClassifierId is tried first: "CL-1" matches MainStreet's ExternalId even though the
            // Id is random.
            Assert.Same(f.MainStreet, searcher.SearchOrCreate(new Street { ClassifierId = "CL-1", Id = Guid.NewGuid() }, true));
            // An unknown ClassifierId returns null without falling back to city and name, and an
            // unknown Id does the same on the next line.
            Assert.Null(searcher.SearchOrCreate(new Street { ClassifierId = "CL-9", City = "Springfield", Name = "Main" }, true));
            Assert.Null(searcher.SearchOrCreate(new Street { Id = Guid.NewGuid(), City = "Springfield", Name = "Main" }, true));
            // City matching ignores case.
            Assert.Same(f.MainStreet, searcher.SearchOrCreate(new Street { City = "SPRINGFIELD", Name = "Main" }, false));
            // With the flag false an unknown street is not created. With true it is created in a
            // known city (named Oak) but not in an unknown city.
            Assert.Null(searcher.SearchOrCreate(new Street { City = "Springfield", Name = "Oak" }, false));
            Assert.Null(searcher.SearchOrCreate(new Street { City = "Nowhere", Name = "Oak" }, true));
            Assert.Equal("Oak", searcher.SearchOrCreate(new Street { City = "Springfield", Name = "Oak" }, true).Name);
        }

        [Fact]
        public void CustomerSearcher_ByIdThenByPhoneWithMatchingNames()
        {
            var searcher = new CustomerSearcher();
            // A second client with the same name and phone but a newer DateCreated.
            f.Front.Clients.Add(new Brarovo.Front.Api.InMemory.Client { Id = Guid.NewGuid(), Name = "Ann", Surname = "Lee", Phone = "+100200", DateCreated = DateTime.Now });
            var newest = f.Front.Clients.Last();

            Assert.Same(f.Client, searcher.Search(new Customer { Id = f.Client.Id }, null));
            // An unknown Id falls back to the phone, which "100200" matches against the stored
            // "+100200", and to the name, matched without case. Of the two matches, the newer
            // client is returned.
            Assert.Same(newest, searcher.Search(new Customer { Id = Guid.NewGuid(), Name = "ann" }, "100200"));
            // The phone matches but the name does not, so nothing is returned; with no phone and
            // no Id the result is also null.
            Assert.Null(searcher.Search(new Customer { Name = "Bob" }, "100200"));
            Assert.Null(searcher.Search(new Customer { Name = "Ann" }, null));
        }
    }

    [Collection("Front")]
    public class MessageStoreTests
    {
        private readonly FrontFixture f = new FrontFixture();

        /// <summary>
        /// Publishes only by recording Data; IsReady is the switch that SendStored checks.
        /// </summary>
        private sealed class Sender : ICloudMessageSender
        {
            public bool IsReady { get; set; } = true;
            public List<string> Sent { get; } = new List<string>();
            public void PublishMessage(Message message) => Sent.Add(message.Data);
        }

        [Fact]
        public void MessagesSurviveANewStoreAndGoOutOldestFirstOnceASenderIsReady()
        {
            for (var i = 1; i <= 3; i++)
            {
                // Spacing the uploads apart in time makes the oldest-first order asserted below
                // distinct.
                f.Queue.Upload(new Message(i.ToString(), "R", Guid.NewGuid()));
                System.Threading.Thread.Sleep(5);
            }
            var sender = new Sender { IsReady = false };
            // A second manager over the same file sees the messages the first one stored.
            var reopened = new MessagesQueueManager(f.StoreFile, 64);
            reopened.SetMessageSender(sender);

            // While the sender is not ready nothing is published and the messages stay stored;
            // once sent, the store is empty.
            reopened.SendStored();
            Assert.Empty(sender.Sent);
            sender.IsReady = true;
            reopened.SendStored();

            Assert.Equal(new[] { "1", "2", "3" }, sender.Sent);
            Assert.Empty(f.Queued());
        }

        [Fact]
        public void ExpiredMessagesAreDropped()
        {
            // The 20 ms pause outlasts Expiration 1 but not 60000, so only "fresh" is published.
            f.Queue.Upload(new Message("old", "R", Guid.NewGuid()) { Expiration = 1 });
            f.Queue.Upload(new Message("fresh", "R", Guid.NewGuid()) { Expiration = 60000 });
            System.Threading.Thread.Sleep(20);
            var sender = new Sender();
            f.Queue.SetMessageSender(sender);

            f.Queue.SendStored();

            Assert.Equal(new[] { "fresh" }, sender.Sent);
        }

        [Fact]
        public void AnOversizeStoreIsRecreatedAndTheQueueGoesOn()
        {
            // Limit 1 on its own file: six 300000-character messages overflow it, so the store is
            // recreated. Fewer than seven messages are then sent, yet "after" still goes out.
            var queue = new MessagesQueueManager(f.StoreFile.Replace(".sdf", "-small.sdf"), 1);
            var big = new string('x', 300000);

            for (var i = 0; i < 6; i++)
                queue.Upload(new Message(big, "R", Guid.NewGuid()));
            queue.Upload(new Message("after", "R", Guid.NewGuid()));
            var sender = new Sender();
            queue.SetMessageSender(sender);
            queue.SendStored();

            Assert.Contains("after", sender.Sent);
            Assert.True(sender.Sent.Count < 7);
            Assert.Contains(f.Front.Output, line => line.Contains("Database will be recreated"));
        }
    }
}

namespace Brarovo.Tests.Transport
{
    using braratroTransport.SyncService.Contracts.Front;
    using braratroTransport.TransportService.Contracts.SyncSystem;
    using Brarovo.Front.Api.Transport.Infrastructure.Notifications;

    [Collection("Front")]
    public class NotifiersServiceTests
    {
        private readonly FrontFixture f = new FrontFixture();

        [Fact]
        public void ReportsSubscribedChangesAndAliveUntilUnsubscribed()
        {
            // Notifications are written into the fixture's queue store, read back below with
            // Queued.
            var notifiers = new NotifiersService(f.Queue);
            // Giving the fixture's delivery order a DeliveryId makes it one of the orders that
            // SkipExternalOrders drops; own has none.
            f.Delivery.DeliveryId = Guid.NewGuid();
            var own = new Brarovo.Front.Api.InMemory.DeliveryOrder { Id = Guid.NewGuid(), Number = 9 };
            try
            {
                // A static flag, reset in finally so later tests see the default.
                DeliveryOrdersUpdateInfo.SkipExternalOrders = true;
                notifiers.SubscribeOnNotifications(new[] { new EventSubscription<FrontSyncEntityType> { EntityType = FrontSyncEntityType.DeliveryOrder } }, TimeSpan.FromMinutes(10));

                f.Front.NotifyChanged(f.Delivery);
                f.Front.NotifyChanged(own);
                f.Front.NotifyChanged(f.TableOrder);
                notifiers.UnsubscribeFromNotifications();
                // Sent after unsubscribing, so it must not be queued; only one
                // DeliveryOrderUpdated, for own, remains.
                f.Front.NotifyChanged(own);
            }
            finally
            {
                DeliveryOrdersUpdateInfo.SkipExternalOrders = false;
            }

            var update = Assert.Single(f.Queued(OutgoingRoutes.DeliveryOrderUpdated));
            Assert.Contains(own.Id.ToString(), update.Data);
            // The update carries the DeliveryOrder entity type as its revision type.
            Assert.Equal((int)FrontSyncEntityType.DeliveryOrder, update.RevisionEntityType);
            Assert.Empty(f.Queued(OutgoingRoutes.TableOrderUpdated));
            // Exactly one TerminalGroupAlive message is stored, carrying the terminal group's id.
            Assert.Contains(f.Front.TerminalGroup.Id.ToString(), Assert.Single(f.Queued(OutgoingRoutes.TerminalGroupAlive)).Data);
        }
    }
}
