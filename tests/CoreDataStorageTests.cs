/*
 * Tests DataStorageService over a temporary SQLite connection factory: schema creation and its
 * version log, migration of a version-one file, zones stored with their sync index, workgroups
 * added or replaced in later batches, and workgroup lookup by identity. Each test builds its own
 * factory, so every test starts from its own database, and the factory is disposed afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using HeadExtension.Core.Services;
using HeadExtension.Core.Services.Storage;
using Xunit;

namespace HeadExtension.Tests
{
    public sealed class CoreDataStorageTests : System.IDisposable
    {
        private readonly TempSqliteConnectionFactory _factory = new();
        private readonly DataStorageService _storage;

        public CoreDataStorageTests()
        {
            _storage = new DataStorageService(_factory);
        }

        public void Dispose() => _factory.Dispose();

        /// <summary>
        /// Every zone uses the same zone and radio ids. Each tuple becomes a workgroup whose URIs
        /// keep the array's order, which the priority tests rely on.
        /// </summary>
        private static Zone MakeZone(int syncIndex, params (int Id, string Label, string[] Uris)[] groups) => new Zone
        {
            ZoneId = "/comms/v0/selectors/1",
            RadioId = "radio",
            Label = "Zone 1",
            SyncIndex = syncIndex,
            Workgroups = groups.Select(g => new Workgroup
            {
                WorkgroupId = g.Id,
                Label = g.Label,
                LastTalker = "",
                Uris = g.Uris.Select(u => new WorkgroupUri { Uri = u }).ToList()
            }).ToList()
        };

        private List<int> Versions()
        {
            // Opens DataV2.db directly, the same file the migration test seeds for the service to
            // find.
            using var conn = _factory.GetConnection("DataV2.db");
            return conn.QueryScalars<int>("SELECT Version FROM VersionLog ORDER BY Version");
        }

        [Fact]
        public void InitializeCreatesTheSchemaOnceAndStoresZonesWithTheirSyncIndex()
        {
            _storage.Initialize();
            // A second Initialize must leave versions 1 and 2 only once each, so running it again
            // adds nothing.
            _storage.Initialize();

            Assert.Equal(new[] { 1, 2 }, Versions());
            // A zone that has not been stored yet reads sync index 0.
            Assert.Equal(0, _storage.GetSyncIndex("radio", "/comms/v0/selectors/1"));

            _storage.SupplementZone(MakeZone(5));
            Assert.Equal(5, _storage.GetSyncIndex("radio", "/comms/v0/selectors/1"));
            // The sync index is stored per radio, so the same zone id under another radio still
            // reads 0.
            Assert.Equal(0, _storage.GetSyncIndex("other radio", "/comms/v0/selectors/1"));
        }

        [Fact]
        public void InitializeMigratesAVersionOneFileKeepingItsZones()
        {
            using (var conn = _factory.GetConnection("DataV2.db"))
            {
                conn.Execute("CREATE TABLE VersionLog (Version INT NOT NULL, PRIMARY KEY (Version))");
                // The version-one Zone table has no sync-index column. Initialize must add version
                // 2 around the rows already present.
                conn.Execute("CREATE TABLE Zone (ZoneId VARCHAR(128) NOT NULL, RadioId VARCHAR(128) NOT NULL, Label VARCHAR(128) NOT NULL, PRIMARY KEY (ZoneId, RadioId))");
                conn.Execute("CREATE TABLE Workgroup (WorkgroupId INT NOT NULL, ZoneId VARCHAR(128) NOT NULL, RadioId VARCHAR(128) NOT NULL, Label VARCHAR(128) NOT NULL, LastTalker VARCHAR(128) NOT NULL, PRIMARY KEY (WorkgroupId, ZoneId, RadioId))");
                conn.Execute("CREATE TABLE WorkgroupUri (WorkgroupId INT NOT NULL, ZoneId VARCHAR(128) NOT NULL, RadioId VARCHAR(128) NOT NULL, Priority INT NOT NULL, Uri VARCHAR(128) NOT NULL, PRIMARY KEY (WorkgroupId, ZoneId, RadioId, Priority))");
                conn.Execute("INSERT INTO VersionLog (Version) VALUES (1)");
                conn.Execute("INSERT INTO Zone (ZoneId, RadioId, Label) VALUES (?, ?, ?)", "/comms/v0/selectors/1", "radio", "Old zone");
                // A workgroup row with no URIs, which must still be readable after the migration.
                conn.Execute("INSERT INTO Workgroup VALUES (?, ?, ?, ?, ?)", 4, "/comms/v0/selectors/1", "radio", "Old group", "");
            }

            _storage.Initialize();

            Assert.Equal(new[] { 1, 2 }, Versions());
            // A zone carried over from version one reads sync index 0.
            Assert.Equal(0, _storage.GetSyncIndex("radio", "/comms/v0/selectors/1"));
            Assert.Equal("Old group", _storage.ReadWorkgroup(4, "/comms/v0/selectors/1", "radio").Label);
        }

        [Fact]
        public void SupplementedWorkgroupsReadBackWithUrisInPriorityOrderAndLaterBatchesAddOrReplace()
        {
            _storage.Initialize();
            _storage.SupplementZone(MakeZone(2, (0, "Alpha", new[] { "sip:a1", "sip:a2" }), (1, "Bravo", new[] { "sip:b" })));
            // The second batch replaces Bravo, including its URIs, and adds Charlie. Alpha, which
            // it does not mention, is kept.
            _storage.SupplementZone(MakeZone(3, (1, "Bravo 2", new[] { "sip:b2" }), (2, "Charlie", new string[0])));

            var groups = _storage.ReadWorkgroups("/comms/v0/selectors/1", "radio").OrderBy(w => w.WorkgroupId).ToList();

            Assert.Equal(new[] { "Alpha", "Bravo 2", "Charlie" }, groups.Select(g => g.Label));
            Assert.Equal(new[] { "sip:a1", "sip:a2" }, groups[0].Uris.Select(u => u.Uri));
            Assert.Equal(new[] { "sip:b2" }, groups[1].Uris.Select(u => u.Uri));
            Assert.Empty(groups[2].Uris);
            // Workgroups are stored per radio, so another radio sees none.
            Assert.Empty(_storage.ReadWorkgroups("/comms/v0/selectors/1", "other radio"));

            var one = _storage.ReadWorkgroup(0, "/comms/v0/selectors/1", "radio");
            Assert.Equal(new[] { "sip:a1", "sip:a2" }, one.Uris.Select(u => u.Uri));
            // An id that was never stored reads back as null.
            Assert.Null(_storage.ReadWorkgroup(9, "/comms/v0/selectors/1", "radio"));
        }

        [Theory]
        [InlineData(new[] { "sip:a2" }, 0)]
        [InlineData(new[] { "sip:none", "sip:shared" }, 1)]
        [InlineData(new[] { "sip:b", "sip:a1" }, 1)]
        [InlineData(new[] { "sip:none" }, null)]
        [InlineData(new string[0], null)]
        public void FindWorkgroupTakesTheFirstMatchingIdentityAndItsBestPriority(string[] identities, int? expected)
        {
            _storage.Initialize();
            // sip:shared is Bravo's first URI but Alpha's third, so Bravo wins on priority.
            _storage.SupplementZone(MakeZone(2, (0, "Alpha", new[] { "sip:a1", "sip:a2", "sip:shared" }), (1, "Bravo", new[] { "sip:shared", "sip:b" })));

            // The identities are tried in order. With [sip:b, sip:a1], sip:b matches Bravo first.
            // With [sip:none, sip:shared], sip:none matches nothing and sip:shared goes to Bravo,
            // where it has the better priority. An empty list or no match gives null.
            var key = _storage.FindWorkgroup("/comms/v0/selectors/1", "radio", identities);

            Assert.Equal(expected, key?.WorkgroupId);
            if (key != null)
            {
                // The key returned carries the zone and radio it was searched under.
                Assert.Equal("/comms/v0/selectors/1", key.ZoneId);
                Assert.Equal("radio", key.RadioId);
            }
        }
    }
}
