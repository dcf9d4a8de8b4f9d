/*
 * Runs GroupsProvider and EndpointsAdder over a real DataStorageService backed by temp SQLite
 * files, while FakeRadio scripts the batched endpoint replies. A zone change fetches batches from
 * the stored sync index, saves each batch and announces its groups. A sync cut short by an empty
 * reply resumes on the next zone change, CurrentGroupSynced follows only a complete zone, and
 * nothing is fetched without selector info or a radio id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HeadExtension.Core.Models;
using HeadExtension.Core.Services;
using Xunit;

namespace HeadExtension.Tests
{
    public sealed class CoreGroupsProviderTests : System.IDisposable
    {
        private readonly TempSqliteConnectionFactory _factory = new();
        private readonly FakeRadio _radio = new() { SelectorInfo = new FakeCommsSelectorInfo { SelectorCount = 5 }, CurrentGroupIndex = 3 };
        private readonly DataStorageService _storage;
        private readonly GroupsProvider _provider;

        public CoreGroupsProviderTests()
        {
            _storage = new DataStorageService(_factory);
            var adder = new EndpointsAdder(_storage, _radio, Serilog.Core.Logger.None);
            _provider = new GroupsProvider(_radio, _storage, Serilog.Core.Logger.None, adder);
        }

        public void Dispose() => _factory.Dispose();

        /// <summary>
        /// One Endpoint for each index, with identity "sip:g{i}" and name "Group {i}", all in the
        /// fake radio's current zone and radio.
        /// </summary>
        private Endpoints Batch(params int[] indexes) => new Endpoints(_radio.CurrentZoneId, "Zone 1", _radio.CurrentRadioId,
            indexes.Select(i => new Endpoint(new List<string> { $"sip:g{i}" }, $"Group {i}", i)).ToList(), 5);

        [Fact]
        public void SyncStoresEachBatchAndAFailedSyncResumesWhereItStopped()
        {
            var synced = 0;
            _provider.CurrentGroupSynced += (_, _) => synced++;
            var supplemented = new List<string>();
            _provider.ZoneWorkgroupsSupplementEvent += (_, e) => supplemented.AddRange(e.Data.Select(g => g.Name));

            // First sync: one batch arrives, then the radio stops answering.
            _radio.OnGetEndpointsBatched = (_, start) => Task.FromResult(start == 0 ? (Batch(0, 1), 2) : ((Endpoints)null, start));
            _radio.RaiseCurrentZoneChanged();

            Assert.Equal(new[] { 0, 2 }, _radio.BatchStarts);
            Assert.Equal(2, _storage.GetSyncIndex(_radio.CurrentRadioId, _radio.CurrentZoneId));
            Assert.Equal(new[] { "Group 0", "Group 1" }, supplemented);
            // No CurrentGroupSynced, because the zone stopped short of completion.
            Assert.Equal(0, synced);

            // Next zone change: the sync goes on from index 2 to the end.
            _radio.OnGetEndpointsBatched = (_, start) => Task.FromResult((Batch(2, 3, 4), 5));
            _radio.RaiseCurrentZoneChanged();

            // The new fetch starts at the stored index 2, not 0, and needs only one call to reach
            // 5.
            Assert.Equal(new[] { 0, 2, 2 }, _radio.BatchStarts);
            Assert.Equal(5, _storage.GetSyncIndex(_radio.CurrentRadioId, _radio.CurrentZoneId));
            Assert.Equal(1, synced);
            var groups = _provider.GetGroups(_radio.CurrentZoneId, _radio.CurrentRadioId);
            // Sorted before comparing, because the order in which storage returns rows is not what
            // is being tested.
            Assert.Equal(new[] { "Group 0", "Group 1", "Group 2", "Group 3", "Group 4" }, groups.Select(g => g.Name).OrderBy(n => n));

            // A completed zone is not fetched again.
            _radio.RaiseCurrentZoneChanged();
            // Still three calls: a zone whose stored index has reached the end is not fetched
            // again.
            Assert.Equal(3, _radio.BatchStarts.Count);

            var byIdentity = _provider.GetGroup(_radio.CurrentZoneId, _radio.CurrentRadioId, new[] { "sip:g4" });
            // The GroupId comes from the index given to the Endpoint in Batch, 4 for "sip:g4".
            Assert.Equal(4, byIdentity.GroupId);
            Assert.Equal(new[] { "sip:g4" }, byIdentity.Identities);
        }

        [Fact]
        public void NoSyncWithoutASelectorOrARadio()
        {
            // The hook would succeed, so an empty BatchStarts shows that no fetch was even
            // attempted.
            _radio.OnGetEndpointsBatched = (_, start) => Task.FromResult((Batch(0), 1));

            _radio.SelectorInfo = null;
            _radio.RaiseCurrentZoneChanged();
            _radio.SelectorInfo = new FakeCommsSelectorInfo { SelectorCount = 5 };
            _radio.CurrentRadioId = null;
            _radio.RaiseCurrentZoneChanged();

            Assert.Empty(_radio.BatchStarts);
        }
    }
}
