/*
 * Stores zones, their workgroups and each workgroup's ordered URIs in a local SQLite database, and
 * reads them back. Initialize brings the schema up to date and must run before the other methods,
 * which expect the Zone, Workgroup and WorkgroupUri tables and the SyncIndex column. Every public
 * method takes the same lock and opens its own connection, so calls run one at a time in this
 * instance. Writes go through SupplementZone, which upserts one zone and the workgroups it
 * carries. Reads rebuild workgroups with URIs in stored priority order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HeadExtension.Core.Services.Storage;
using Zone = HeadExtension.Core.Services.Storage.Zone;

namespace HeadExtension.Core.Services
{
    public class DataStorageService : IDataStorageService
    {
        private const string _databaseName = "DataV2.db";
        private readonly ISqliteConnectionFactory _sqliteConnectionFactory;
        /// <summary>
        /// Shared by every public method. ReadZones calls ReadWorkgroups while already holding it,
        /// which works because a C# lock can be re-entered by the thread that holds it.
        /// </summary>
        private readonly object _lock = new object();

        public DataStorageService(ISqliteConnectionFactory sqliteConnectionFactory)
        {
            _sqliteConnectionFactory = sqliteConnectionFactory;
        }

        /// <summary>
        /// Each call returns a new connection that the caller disposes through its using block.
        /// </summary>
        private SQLite.SQLiteConnection GetConnection()
        {
            return _sqliteConnectionFactory.GetConnection(_databaseName);
        }

        /// <summary>
        /// Runs schema steps by version number, recording each finished step in VersionLog, all
        /// inside one transaction that is committed only at the end.
        /// </summary>
        public void Initialize()
        {
            lock (_lock)
            {
                using (var conn = GetConnection())
                {
                    conn.BeginTransaction();

                    conn.Execute(@"CREATE TABLE IF NOT EXISTS VersionLog
               (
                  Version INT NOT NULL,
                  PRIMARY KEY (Version)
               )");

                    // IFNULL turns the MAX of an empty table into 0, so a new database starts at
                    // the first step.
                    var version = conn.ExecuteScalar<int>("SELECT IFNULL(MAX(Version), 0) FROM VersionLog");
                    // The steps are chained rather than exclusive. A version 0 database runs this
                    // step and then the next one in the same call and ends at 2. A version 1
                    // database runs only the next step, and a version 2 database runs neither.
                    if (version == 0)
                    {
                        conn.Execute(@"CREATE TABLE Zone
                  (
                     ZoneId      VARCHAR(128) NOT NULL,
                     RadioId     VARCHAR(128) NOT NULL,
                     Label       VARCHAR(128) NOT NULL,
                     PRIMARY KEY (ZoneId, RadioId)
                  )");
                        conn.Execute(@"CREATE TABLE Workgroup
                  (
                     WorkgroupId INT NOT NULL,
                     ZoneId      VARCHAR(128) NOT NULL,
                     RadioId     VARCHAR(128) NOT NULL,
                     Label       VARCHAR(128) NOT NULL,
                     LastTalker  VARCHAR(128) NOT NULL,
                     PRIMARY KEY (WorkgroupId, ZoneId, RadioId),
                     FOREIGN KEY (ZoneId, RadioId) REFERENCES Zone(ZoneId, RadioId)
                  )");
                        conn.Execute(@"CREATE TABLE WorkgroupUri
                  (
                     WorkgroupId INT NOT NULL,
                     ZoneId      VARCHAR(128) NOT NULL,
                     RadioId     VARCHAR(128) NOT NULL,
                     Priority    INT NOT NULL,
                     Uri         VARCHAR(128) NOT NULL,
                     PRIMARY KEY (WorkgroupId, ZoneId, RadioId, Priority),
                     FOREIGN KEY (WorkgroupId, ZoneId, RadioId) REFERENCES Workgroup(WorkgroupId, ZoneId, RadioId)
                  )");
                        version = 1;
                        conn.Execute("INSERT INTO VersionLog (Version) VALUES (?1)", version);
                    }

                    // Existing zone rows get SyncIndex 0 through the column default.
                    if (version == 1)
                    {
                        conn.Execute(@"
                     ALTER TABLE Zone
                     ADD SyncIndex INT NOT NULL DEFAULT 0
                  ");

                        version = 2;
                        conn.Execute("INSERT INTO VersionLog (Version) VALUES (?1)", version);
                    }

                    conn.Commit();
                }
            }
        }

        public int GetSyncIndex(string radioId, string zoneId)
        {
            lock (_lock)
            {
                using (var conn = GetConnection())
                {
                    conn.BeginTransaction();
                    // The SQL takes zoneId first even though the method takes radioId first. An
                    // unknown zone yields no row, which ExecuteScalar<int> returns as 0, so a sync
                    // for a new zone starts from the beginning.
                    return conn.ExecuteScalar<int>("SELECT SyncIndex FROM Zone WHERE ZoneId = ?1 AND RadioId = ?2",
                        zoneId, radioId);
                }
            }
        }

        /// <summary>
        /// REPLACE inserts or overwrites the zone and each given workgroup by primary key. Stored
        /// workgroups that are not in zone.Workgroups are left as they are, so batches for the same
        /// zone add up.
        /// </summary>
        public void SupplementZone(Zone zone)
        {
            lock (_lock)
            {
                using (var conn = GetConnection())
                {
                    conn.BeginTransaction();

                    conn.Execute("REPLACE INTO Zone (ZoneId, RadioId, Label, SyncIndex) VALUES (?1, ?2, ?3, ?4)",
                        zone.ZoneId,
                        zone.RadioId,
                        zone.Label, zone.SyncIndex);

                    foreach (var workgroup in zone.Workgroups)
                    {
                        conn.Execute(
                            "REPLACE INTO Workgroup (WorkgroupId, ZoneId, RadioId, Label, LastTalker) VALUES (?1, ?2, ?3, ?4, ?5)",
                            workgroup.WorkgroupId, zone.ZoneId, zone.RadioId, workgroup.Label, workgroup.LastTalker);

                        // The workgroup's old URIs are deleted first, so a shorter new list leaves
                        // nothing stale behind and the renumbered priorities do not collide with
                        // existing keys.
                        conn.Execute(
                            "DELETE FROM WorkgroupUri WHERE WorkgroupId = ?1 AND ZoneId = ?2 AND RadioId = ?3",
                            workgroup.WorkgroupId, zone.ZoneId, zone.RadioId);

                        // Priorities start at 1 and follow list order. For URIs [a, b, c] the rows
                        // are 1→a, 2→b, 3→c, and the reads use ORDER BY Priority to restore that
                        // order.
                        var priority = 1;
                        foreach (var uri in workgroup.Uris)
                        {
                            conn.Execute("INSERT INTO WorkgroupUri (WorkgroupId, ZoneId, RadioId, Priority, Uri) VALUES (?1, ?2, ?3, ?4, ?5)",
                                workgroup.WorkgroupId, zone.ZoneId, zone.RadioId, priority, uri.Uri);
                            priority++;
                        }
                    }

                    conn.Commit();
                }
            }
        }

        public IEnumerable<Zone> ReadZones()
        {
            lock (_lock)
            {
                using (var conn = GetConnection())
                {
                    // SyncIndex is not selected, so returned zones hold its default value and not
                    // the stored one.
                    var zones = conn.Query<Zone>("SELECT ZoneId, radioId, Label FROM Zone");
                    foreach (var zone in zones)
                    {
                        // A zone with a null ZoneId or RadioId keeps whatever Workgroups it had
                        // and gets none loaded.
                        if (zone.ZoneId != null && zone.RadioId != null)
                            zone.Workgroups = ReadWorkgroups(zone.ZoneId, zone.RadioId).ToList();
                    }
                    return zones;
                }
            }
        }

        public IEnumerable<Workgroup> ReadWorkgroups(string zoneId, string radioId)
        {
            lock (_lock)
            {
                using (var conn = GetConnection())
                {
                    // Only WorkgroupId, Label and LastTalker are filled. ZoneId and RadioId on the
                    // results stay unset, and each URI object carries only Uri.
                    var workgroups = conn.Query<Workgroup>("SELECT WorkgroupId, Label, LastTalker FROM Workgroup WHERE ZoneId = ?1 AND RadioId = ?2", zoneId, radioId);
                    foreach (var workgroup in workgroups)
                    {
                        workgroup.Uris = conn.Query<WorkgroupUri>("SELECT Uri FROM WorkgroupUri WHERE WorkgroupId = ?1 AND ZoneId = ?2 AND RadioId = ?3 ORDER BY Priority",
                            workgroup.WorkgroupId, zoneId, radioId);
                    }
                    return workgroups;
                }
            }
        }

        /// <summary>
        /// Identities are tried in the order given, and the first one that matches any stored URI
        /// in the zone wins. If two workgroups list it, the one where it has the lowest Priority
        /// number is chosen. An empty sequence or no match returns null.
        /// </summary>
        public WorkgroupCompoundKey FindWorkgroup(string zoneId, string radioId, IEnumerable<string> identities)
        {
            lock (_lock)
            {
                using (var conn = GetConnection())
                {
                    foreach (var identity in identities)
                    {
                        var workgroup = conn.Query<WorkgroupCompoundKey>(
                            "SELECT WorkgroupId, ZoneId, RadioId FROM WorkgroupUri WHERE ZoneId = ?1 AND RadioId = ?2 AND Uri = ?3 ORDER BY Priority LIMIT 1",
                            zoneId, radioId, identity).FirstOrDefault();

                        if (workgroup != null) return workgroup;
                    }
                }
            }

            return null;
        }

        public Workgroup ReadWorkgroup(int workgroupId, string zoneId, string radioId)
        {
            lock (_lock)
            {
                using (var conn = GetConnection())
                {
                    // Returns null when no workgroup has that key. In that case no URI query runs.
                    var workgroup = conn.Query<Workgroup>("SELECT WorkgroupId, Label, LastTalker FROM Workgroup WHERE WorkgroupId = ?1 AND ZoneId = ?2 AND RadioId = ?3", workgroupId, zoneId, radioId).FirstOrDefault();

                    if (workgroup is not null)
                    {
                        workgroup.Uris = conn.Query<WorkgroupUri>(
                            "SELECT Uri FROM WorkgroupUri WHERE WorkgroupId = ?1 AND ZoneId = ?2 AND RadioId = ?3 ORDER BY Priority",
                            workgroupId, zoneId, radioId);
                    }

                    return workgroup;
                }
            }
        }
    }
}
