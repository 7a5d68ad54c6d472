using System.Collections.Generic;
using ZalriLio.SQLiteWrapper;

namespace ZalriLio.SqlPrompt.TabHistory.Database.Upgrades
{
    // Inherited in order to Run an Sql migration in one step against the database.
    // Used to cleanly encapsulate all the work of updating the database schema without
    // everything in one huge class

    internal abstract class Migration
    {
        /// <summary>
        /// Set by each subclass constructor and run in array order. If it is left null, Run does
        /// nothing.
        /// </summary>
        protected IEnumerable<string> Queries;

        /// <summary>
        /// The caller's command is reused, and each query replaces its CommandText. Errors
        /// propagate, so the upgrade transaction is not committed.
        /// </summary>
        public void Run(SQLiteCommandWrapper command)
        {
            if (Queries == null) return;

            foreach (var query in Queries)
            {
                command.CommandText = query;
                command.ExecuteNonQuery();
            }
        }

    }

    /// <summary>
    /// Creates the Document and DocumentVersion tables for a fresh database.
    /// </summary>
    internal sealed class Version1 : Migration
    {
        //this is the original schema 
        public Version1()
        {
            Queries = new[]
            {
                @"CREATE TABLE Document ( DocumentId INTEGER PRIMARY KEY, Name TEXT, Path TEXT, IsUserChosenPath BOOLEAN,  IsOpen BOOLEAN, LastClosed INTEGER );",
                @"CREATE TABLE DocumentVersion ( DocumentVersionId INTEGER PRIMARY KEY, DocumentId INTEGER REFERENCES Document(DocumentId), DateSaved INTEGER, SaveReason TEXT, Contents TEXT )"
            };
        }
    }

    internal sealed class Version2 : Migration
    {
        public Version2()
        {
            // Each INSERT ... SELECT 0 EXCEPT SELECT 0 FROM X adds a single 0 row only when the
            // table has no row with 0. DatabaseVersion's row is later overwritten by
            // UpdateVersionNumber.
            Queries = new[]
            {
                @"ALTER TABLE DocumentVersion ADD COLUMN ConnectionInfo TEXT",
                @"CREATE TABLE VacuumLog ( LastVacuum integer )",
                @"INSERT INTO vacuumlog (LastVacuum) SELECT 0 EXCEPT SELECT 0 FROM VacuumLog",
                @"CREATE TABLE Configuration (name nvarchar(255) primary key, value nvarchar(255) )",
                @"CREATE INDEX RecentlyClosed ON Document (IsOpen, LastClosed)",
                @"CREATE INDEX MostRecentVersion ON DocumentVersion (DocumentId, DocumentVersionId)",
                @"CREATE TABLE DatabaseVersion ( Version integer )",
                @"INSERT INTO DatabaseVersion (Version) SELECT 0 EXCEPT SELECT 0 FROM DatabaseVersion"
            };
        }
    }

    internal sealed class Version3 : Migration
    {
        // This update is needed to properly filter the tabs to be restored when multiple SSMS instances are open
        public Version3()
        {
            // OpenState is copied from IsOpen, so existing open flags carry over.
            Queries = new[]
            {
                @"ALTER TABLE Document ADD COLUMN ActiveInstance VARCHAR(40);",
                @"ALTER TABLE Document ADD COLUMN OpenState INTEGER",
                @"UPDATE Document SET OpenState = IsOpen",
            };
        }
    }

    internal sealed class Version4 : Migration
    {
        // This update is needed to be able to tag a tab as starred
        public Version4()
        {
            // With DEFAULT 0, existing rows read as unstarred.
            Queries = new[]
            {
                @"ALTER TABLE Document ADD COLUMN Starred BOOLEAN DEFAULT 0",
            };
        }
    }
}
