/*
 * Brings the tab history SQLite database from a stored schema version up to version 4 inside one
 * serializable transaction. UpgradeToLatestVersionFrom runs the chained migrations for the
 * starting version, then deletes all but the newest DocumentVersion row of each document, then
 * writes the new version number, and commits only if every step returns. The migrations share one
 * command object. Cleanup failures are logged and swallowed, so only a migration or version-update
 * exception leaves the transaction uncommitted.
 */
using System.Collections.Generic;
using System.Data;
using log4net;
using ZalriLio.SQLiteWrapper;
using ZalriLio.SqlPrompt.TabHistory.Database.Upgrades;

namespace ZalriLio.SqlPrompt.TabHistory.Database
{
    internal sealed class SchemaUpgrader
    {
        private static readonly ILog s_Logger = ZalriLio.SqlPrompt.Core.Logging.LogService.GetLogger(typeof (SchemaUpgrader));


        private const int CurrentSchemaVersion = 4;

        private readonly SQLiteConnectionWrapper _connection;

        public SchemaUpgrader(SQLiteConnectionWrapper connection)
        {
            _connection = connection;
        }

        public void UpgradeToLatestVersionFrom(long fromVersion)
        {
            // A database already at the current version returns here without opening a transaction
            // or running the duplicate cleanup.
            if (fromVersion == CurrentSchemaVersion) return;

            using (var transaction = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                // Migrations must run before UpdateVersionNumber, because the DatabaseVersion
                // table it writes is created by Version2. On a fresh database (version 0) that
                // table does not exist until this step.
                RunSchemaMigration(fromVersion);
                RemoveDuplicateEntries();
                UpdateVersionNumber();

                transaction.Commit();
            }
        }

        private void RunSchemaMigration(long fromVersion)
        {
            var migrations = GetRequiredMigrations(fromVersion);
            using (var command = _connection.CreateCommand())
            {
                foreach (var migration in migrations)
                {
                    migration.Run(command);
                }
            }
        }

        /// <summary>
        /// The checks are cumulative, not else-if. From 0 all four migrations are yielded, from 2
        /// only Version3 and Version4, and from 4 none.
        /// </summary>
        private static IEnumerable<Migration> GetRequiredMigrations(long fromVersion)
        {
            // Migration from 0 (a fresh db)
            if (fromVersion == 0)
            {
                yield return new Version1();
            }

            if (fromVersion <= 1)
            {
                yield return new Version2();
            }

            if (fromVersion <= 2)
            {
                yield return new Version3();
            }

            if (fromVersion <= 3)
            {
                yield return new Version4();
            }
        }

        private void RemoveDuplicateEntries()
        {
            // This removes duplicate DocumentVersion entries.
            // This is an optimisation for the history explorer, as a node is added for each history version
            // of a document. Cleaning up duplicates means this won't happen.

            // Ignore exceptions from this query, as it shouldn't matter if it fails sometimes
            try
            {
                using (var command = _connection.CreateCommand())
                {
                    // For each document only the row with the highest DocumentVersionId survives.
                    // For example, versions 5, 8 and 9 of one document leave only 9. Because of
                    // the inner join, version rows whose DocumentId has no Document row are not
                    // deleted.
                    command.CommandText = @"
DELETE
FROM DocumentVersion
WHERE DocumentVersionID IN
(SELECT dv.DocumentVersionId
    FROM DocumentVersion dv
    INNER JOIN document d ON d.DocumentId = dv.DocumentId
    WHERE dv.DocumentVersionID !=
        (SELECT max(dv2.DocumentVersionID)
        FROM DocumentVersion dv2
        WHERE dv2.DocumentId = dv.DocumentId))";
                    command.ExecuteNonQuery();
                }
            }
            catch (System.Exception e)
            {
                // Ignore exceptions here, it shouldn't really matter if pointless versions are left
                s_Logger.Warn("Failed cleaning up duplicate entries in the tab history database", e);
            }
        }

        private void UpdateVersionNumber()
        {
            using (var command = _connection.CreateCommand())
            {
                // The UPDATE has no WHERE clause, so every row of DatabaseVersion is set. Version2
                // inserts a single row there.
                command.CommandText = $"UPDATE DatabaseVersion SET Version = {CurrentSchemaVersion}";
                command.ExecuteNonQuery();
            }
        }
    }
}
