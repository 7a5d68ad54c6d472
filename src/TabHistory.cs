/*
 * Persists query tabs in a local SQLite database and restores them across sessions and several
 * running instances, with helpers for process-wide mutexes, date grouping, error reporting and
 * command-line parsing. DocumentStore keeps one Document row per tab with an OpenState of 0
 * (closed), 1 (open) or 2 (to be reopened), plus one DocumentVersion row holding the latest
 * contents and connection info. It hands out DocumentSnapshot objects that fetch contents lazily
 * through the store. InstanceManager holds a named mutex per instance id, so the store can skip
 * documents still owned by a live instance. MutexWrapper serialises schema setup between
 * processes.
 */
using System;
using System.Data;
using System.Text;
using System.Threading;
using log4net;
using ZalriLio.SQLiteWrapper;
using ZalriLio.SqlPrompt.Core.Logging;
using ZalriLio.SqlPrompt.TabHistory.Database;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Linq;

namespace ZalriLio.SqlPrompt.TabHistory
{
	public class AllTabsRestoredEventArgs
	{
		/// <summary>
		/// Initialised to an empty list, so callers can add attempts without a null check.
		/// </summary>
		public List<ConnectionAttemptInfo> ConnectionAttempts { get; set; } = new List<ConnectionAttemptInfo>();
	}

	public class ConnectionAttemptInfo
	{
		public bool IsSuccess { get; set; }
		public TimeSpan TimeTaken { get; set; }
		public string Message { get; set; }
	}

	/// <summary>
	/// An in-memory view of one Document row; Rename, ToggleStarredState and the IsOpen setter
	/// change only this object, not the database row.
	/// </summary>
	public sealed class DocumentSnapshot
	{
		/// <summary>
		/// Used by GetContents, so contents are read from the store on each call instead of being
		/// held in the snapshot.
		/// </summary>
		private readonly IDocumentContentsRetriever _contentsRetriever;
		private int _openState;

		/// <summary>
		/// Placeholder contents; GetDocumentsToOpen and FindDocuments leave out closed rows whose
		/// stored contents equal this marker.
		/// </summary>
		public const string LargeDocumentContents = "-- DocumentTooLarge";

		public DocumentSnapshot(IDocumentContentsRetriever contentsRetriever, long documentId, string name, string path, bool isUserChosenPath, DateTime lastClosed, string connectionString, string activeInstance, bool starred, int openState)
		{
			_contentsRetriever = contentsRetriever;

			DocumentId = documentId;
			Name = name;
			Path = path;
			IsUserChosenPath = isUserChosenPath;
			LastClosed = lastClosed;
			ConnectionString = connectionString;
			ActiveInstance = activeInstance;
			Starred = starred;

			_openState = openState;
		}

		public long DocumentId { get; }

		public string Name { get; private set; }
		public string Path { get; private set; }

		public bool IsUserChosenPath { get; }

		public DateTime LastClosed { get; }

		public string ConnectionString { get; }

		public string ActiveInstance { get; }

		public bool Starred { get; private set; }

		/// <summary>
		/// Only state 1 reads as open, so a document in state 2 (to be reopened) reports false; the
		/// setter can only write 0 or 1.
		/// </summary>
		public bool IsOpen
		{
			get => RepresentsOpenState(_openState);
			set => _openState = value ? 1 : 0;
		}

		internal static bool RepresentsOpenState(int state)
		{
			return state == 1;
		}

		public string GetContents()
		{
			return _contentsRetriever.GetContents(DocumentId);
		}

		public void Rename(string name, string path)
		{
			Name = name;
			Path = path;
		}

		public void ToggleStarredState()
		{
			Starred = !Starred;
		}
	}

	/// <summary>
	/// Every method works on the single connection opened in the constructor, so one instance of
	/// this class should not be used from several threads at once.
	/// </summary>
	public class DocumentStore : IDocumentStore, IDocumentContentsRetriever
	{
		/// <summary>
		/// The database path is formatted into the Data Source slot; New=False opens an existing
		/// file rather than asking for a new one.
		/// </summary>
		private const string c_ConnectionStringTemplate = "Data Source={0};Version=3;New=False;Compress=True;";

		private static readonly ILog s_Logger = LogService.GetLogger(typeof(DocumentStore));

		private readonly IInstanceManager _instanceManager;
		private readonly string _instanceId;
		private readonly SQLiteConnectionWrapper _databaseConnection;

		public DocumentStore(IInstanceManager instanceManager, string databasePath, string instanceId)
		{
			_instanceManager = instanceManager;
			_instanceId = instanceId;
			var dataSourceString = string.Format(c_ConnectionStringTemplate, databasePath);
			// DefaultTimeout of 60 is passed to the wrapper, which gives commands time to wait
			// when another process has the database file locked.
			_databaseConnection = new SQLiteConnectionWrapper(dataSourceString) {DefaultTimeout = 60};
			_databaseConnection.Open();

			// A named mutex is shared by every process on the machine, so only one process at a
			// time can check and upgrade the schema; the using declaration releases it when the
			// constructor returns.
			var mutex = new MutexWrapper("ZalriLio.SQLQueryKeeper.DocumentStore.Mutex");
			using var mutexHandle = mutex.Take("DocumentStore ctor");

			InitializeDatabase();
		}

		private void InitializeDatabase()
		{
			var currentDatabaseVersion = GetCurrentDatabaseVersion();

			var schemaUpgrader = new SchemaUpgrader(_databaseConnection);
			schemaUpgrader.UpgradeToLatestVersionFrom(currentDatabaseVersion);
		}

		/// <summary>
		/// Derives the schema version: 0 when there is no Document table, 1 when Document exists
		/// without a DatabaseVersion table, and otherwise the value stored in DatabaseVersion.
		/// SchemaUpgrader takes that number as its starting point.
		/// </summary>
		private long GetCurrentDatabaseVersion()
		{
			using var command = _databaseConnection.CreateCommand();

			// Check whether the Document table exists
			command.CommandText = "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='Document';";
			var documentTableExists = (long)command.ExecuteScalar() == 1;

			// Check whether the database version table exists
			command.CommandText = "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='DatabaseVersion';";
			var versionTableExists = (long)command.ExecuteScalar() == 1;

			if (!documentTableExists)
				return 0;

			if (!versionTableExists)
				return 1;

			command.CommandText = "SELECT Version from DatabaseVersion";
			return (long)command.ExecuteScalar();
		}

		/// <summary>
		/// Looks up a document by exact path; ExecuteScalar returns null when no row matches, which
		/// gives false. A match is also claimed for this instance through MarkDocumentOpen.
		/// </summary>
		public bool TryOpenDocument(string path, out long documentId)
		{
			documentId = 0;
			using (var command = _databaseConnection.CreateCommand())
			{
				command.CommandText = @"SELECT DocumentId from Document where Path=@Path";
				command.Parameters.Add("@Path", DbType.String).Value = path;

				var result = command.ExecuteScalar();
				if (result == null)
				{
					return false;
				}

				documentId = (long)result;
				MarkDocumentOpen(documentId);
				return true;
			}
		}

		/// <summary>
		/// The Document insert and its first DocumentVersion row run in one transaction, so a
		/// failure in either rolls both back and the exception is rethrown. The new row starts open
		/// (state 1), with LastClosed 0 and this instance as owner.
		/// </summary>
		public long CreateDocument(string name, string path, bool isUserChosenPath, string initialContent)
		{
			using (var transaction = _databaseConnection.BeginTransaction())
			{
				long documentId;
				try
				{
					using (var command = _databaseConnection.CreateCommand())
					{
						command.CommandText = @"
INSERT INTO Document (Name, Path, IsUserChosenPath, OpenState, LastClosed, ActiveInstance)
VALUES (@Name,
        @Path,
        @IsUserChosenPath,
        @OpenState,
        0,
        @ActiveInstance)";
						command.Parameters.Add("@Name", DbType.String).Value = name;
						command.Parameters.Add("@Path", DbType.String).Value = path;
						command.Parameters.Add("@IsUserChosenPath", DbType.Boolean).Value = isUserChosenPath;
						command.Parameters.Add("@OpenState", DbType.Boolean).Value = true;
						command.Parameters.Add("@ActiveInstance", DbType.String).Value = _instanceId;
						command.ExecuteNonQuery();

						// last_insert_rowid returns the rowid this connection inserted last, which
						// is the new DocumentId; parameters are cleared because this query takes
						// none.
						command.CommandText = "SELECT last_insert_rowid()";
						command.Parameters.Clear();
						documentId = (long)command.ExecuteScalar();
					}

					SaveDocumentVersion(documentId, SaveReason.InitialOpen, initialContent, connectionInfoString: null);
					transaction.Commit();
				}
				catch (Exception)
				{
					transaction.Rollback();
					throw;
				}

				return documentId;
			}
		}

		/// <summary>
		/// Each document keeps a single DocumentVersion row that is overwritten, not a growing
		/// history. A null connectionInfoString keeps the stored connection info, and when both
		/// contents and connection info match what is stored the method returns without writing, so
		/// DateSaved and SaveReason change only on a real change.
		/// </summary>
		public void SaveDocumentVersion(long documentId, SaveReason saveReason, string contents, string connectionInfoString)
		{
			using var command = _databaseConnection.CreateCommand();
			command.CommandText = @"
SELECT Contents,
    ConnectionInfo
FROM DocumentVersion
WHERE documentId = @DocumentId";
			command.Parameters.Add("@DocumentId", DbType.Int64).Value = documentId;
			using (IDataReader reader = command.ExecuteReader())
			{
				var oldContentsExists = reader.Read();
				if (oldContentsExists)
				{
					var oldContents = reader.GetString(reader.GetOrdinal("Contents"));
					var oldConnectionInfoString = reader.GetValue(reader.GetOrdinal("ConnectionInfo")) != DBNull.Value
						? reader.GetString(reader.GetOrdinal("ConnectionInfo"))
						: null;

					connectionInfoString = connectionInfoString ?? oldConnectionInfoString;

					if (oldContents != null && oldContents == contents && oldConnectionInfoString == connectionInfoString)
					{
						return;
					}
				}
				// The reader is closed before the same command is reused for the write.
				reader.Dispose();
				if (oldContentsExists)
				{
					command.CommandText = @"
UPDATE DocumentVersion
SET DateSaved = @DateSaved,
    SaveReason = @SaveReason,
    Contents = @Contents,
    ConnectionInfo = @ConnectionInfo
WHERE DocumentId = @DocumentId";
				}
				else
				{
					command.CommandText = @"
INSERT INTO DocumentVersion (DocumentId, DateSaved, SaveReason, Contents, ConnectionInfo)
VALUES (@DocumentId,
        @DateSaved,
        @SaveReason,
        @Contents,
        @ConnectionInfo)";
				}
				command.Parameters.Add("@DocumentId", DbType.Int64).Value = documentId;
				// DateSaved is stored as a UTC Windows file time, the same format LastClosed uses.
				command.Parameters.Add("@DateSaved", DbType.Int64).Value = DateTime.UtcNow.ToFileTimeUtc();
				command.Parameters.Add("@SaveReason", DbType.String).Value = saveReason.ToString();
				command.Parameters.Add("@Contents", DbType.String).Value = contents;
				command.Parameters.Add("@ConnectionInfo", DbType.String).Value = connectionInfoString;
				command.ExecuteNonQuery();
			}
		}

		public void MarkAsStarred(long documentId)
		{
			SetStarredState(documentId, starred: true);
		}

		public void MarkAsUnstarred(long documentId)
		{
			SetStarredState(documentId, starred: false);
		}

		public void RenameDocument(long documentId, string newName, string newPath, bool userChosenPath = true)
		{
			using (var command = _databaseConnection.CreateCommand())
			{
				command.CommandText = "UPDATE Document SET Name=@Name, Path=@Path, IsUserChosenPath=@IsUserChosenPath WHERE DocumentId=@DocumentId";
				command.Parameters.Add("@Name", DbType.String).Value = newName;
				command.Parameters.Add("@Path", DbType.String).Value = newPath;
				command.Parameters.Add("@IsUserChosenPath", DbType.Boolean).Value = userChosenPath;
				command.Parameters.Add("@DocumentId", DbType.Int64).Value = documentId;
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Version rows are deleted before the Document row, both in one transaction.
		/// </summary>
		public void RemoveDocument(long documentId)
		{
			using (var transaction = _databaseConnection.BeginTransaction())
			{
				using (var command = _databaseConnection.CreateCommand())
				{
					command.CommandText = @"DELETE FROM DocumentVersion WHERE DocumentId=@DocumentId";
					command.Parameters.Add("@DocumentId", DbType.Int64).Value = documentId;
					command.ExecuteNonQuery();

					command.CommandText = @"DELETE FROM Document WHERE DocumentId=@DocumentId";
					command.ExecuteNonQuery();
				}

				transaction.Commit();
			}
		}

		/// <summary>
		/// Uses the given document's LastClosed as the cutoff. Every closed or to-reopen, unstarred
		/// document closed strictly earlier is deleted, then DocumentVersion rows left without a
		/// Document are removed. Open and starred documents survive, as does the reference
		/// document, since its own LastClosed is not less than itself.
		/// </summary>
		public void RemoveDocumentsOlderThan(long documentId)
		{
			using (var transaction = _databaseConnection.BeginTransaction())
			{
				using (var command = _databaseConnection.CreateCommand())
				{
					command.Parameters.Add("@DocumentId", DbType.Int64).Value = documentId;
					command.CommandText = @"SELECT d.LastClosed FROM document d WHERE DocumentID=@DocumentId";
					var deleteDate = command.ExecuteScalar();
					command.Parameters.Add("@DeleteDate", DbType.Int64).Value = deleteDate;
					command.CommandText = @"DELETE FROM Document WHERE OpenState != 1 AND LastClosed < @DeleteDate AND Starred == 0";
					command.ExecuteNonQuery();

					command.CommandText = @"DELETE FROM DocumentVersion WHERE NOT EXISTS(SELECT 1 FROM Document d WHERE d.DocumentId = DocumentVersion.DocumentId)";
					command.ExecuteNonQuery();
				}

				transaction.Commit();
			}

			// SQLite cannot VACUUM inside a transaction, so it runs after the commit; a failure
			// only costs disk space and is logged, not thrown.
			try
			{
				using (var command = _databaseConnection.CreateCommand())
				{
					command.CommandText = "vacuum";
					command.ExecuteNonQuery();
				}
			}
			catch (Exception ex)
			{
				s_Logger.Warn("Failed running vacuum command to free unused space", ex);
			}
		}

		internal long GetDocumentVersionsCount()
		{
			using (var command = _databaseConnection.CreateCommand())
			{
				command.CommandText = @"SELECT COUNT(1) FROM DocumentVersion";
				return (long)command.ExecuteScalar();
			}
		}

		/// <summary>
		/// Returns documents in state 1 or 2 with non-empty, non-placeholder contents, leaving out
		/// any whose owning instance still holds its mutex. Rows with no owner are always returned.
		/// The method is lazy, so the query and the instance checks run only while the result is
		/// enumerated.
		/// </summary>
		public IEnumerable<DocumentSnapshot> GetDocumentsToOpen()
		{
			// Several documents can share an owner, so each instance id is checked only once per
			// enumeration.
			var instanceIsRunningCache = new Dictionary<string, bool>();
			var documents = QueryGetDocumentSnapshots($@"
SELECT d.DocumentId,
       d.Name,
       d.Path,
       d.IsUserchosenPath,
       d.OpenState,
       d.ActiveInstance,
       d.LastClosed,
       d.Starred,
       dv.ConnectionInfo
FROM document d
JOIN documentversion dv ON d.documentId = dv.documentId
WHERE (d.OpenState = 1
       OR d.OpenState = 2) 
       AND dv.Contents != ''
       AND dv.Contents != '{DocumentSnapshot.LargeDocumentContents}'");

			foreach (var document in documents)
			{
				if (document.ActiveInstance == null)
				{
					yield return document;
					continue;
				}

				if (!instanceIsRunningCache.ContainsKey(document.ActiveInstance))
				{
					instanceIsRunningCache[document.ActiveInstance] = _instanceManager.IsInstanceRunning(document.ActiveInstance);
				}

				if (instanceIsRunningCache[document.ActiveInstance]) continue;
				yield return document;
			}
		}

		/// <summary>
		/// Iterator: the command and reader stay open until enumeration finishes or the enumerator
		/// is disposed, so callers should not leave a partial enumeration pending while running
		/// other commands.
		/// </summary>
		private IEnumerable<DocumentSnapshot> QueryGetDocumentSnapshots(string query, params SQLiteParameterWrapper[] parameters)
		{
			using (var command = _databaseConnection.CreateCommand())
			{
				command.CommandText = query;

				foreach (var parameter in parameters)
				{
					command.Parameters.Add(parameter);
				}

				using (var documentReader = command.ExecuteReader())
				{
					while (documentReader.Read())
					{
						yield return DocumentSnapshotFromReader(documentReader);
					}
				}
			}
		}

		/// <summary>
		/// Expects every column that both GetDocumentsToOpen and FindDocuments select. Nullable
		/// ConnectionInfo and ActiveInstance become null.
		/// </summary>
		private DocumentSnapshot DocumentSnapshotFromReader(IDataReader documentReader)
		{
			var documentId = documentReader.GetInt32(documentReader.GetOrdinal("DocumentId"));
			var name = documentReader.GetString(documentReader.GetOrdinal("Name"));
			var path = documentReader.GetString(documentReader.GetOrdinal("Path"));
			var isUserChosenPath = documentReader.GetBoolean(documentReader.GetOrdinal("IsUserChosenPath"));
			var openState = documentReader.GetInt32(documentReader.GetOrdinal("OpenState"));
			var lastClosedTicks = documentReader.GetInt64(documentReader.GetOrdinal("LastClosed"));
			// A LastClosed of 0 (never closed, as set by CreateDocument) or a currently open
			// document is given the current time; otherwise the stored file time is converted back
			// to UTC.
			var lastClosed = lastClosedTicks == 0 || DocumentSnapshot.RepresentsOpenState(openState)
				? DateTime.UtcNow
				: DateTime.FromFileTimeUtc(lastClosedTicks);
			var connectionString = documentReader.GetValue(documentReader.GetOrdinal("ConnectionInfo")) != DBNull.Value
				? documentReader.GetString(documentReader.GetOrdinal("ConnectionInfo"))
				: null;
			var activeInstance = documentReader.GetValue(documentReader.GetOrdinal("ActiveInstance")) != DBNull.Value
				? documentReader.GetString(documentReader.GetOrdinal("ActiveInstance"))
				: null;
			var starred = documentReader.GetBoolean(documentReader.GetOrdinal("Starred"));

			return new DocumentSnapshot(this, documentId, name, path, isUserChosenPath, lastClosed, connectionString, activeInstance, starred, openState);
		}

		/// <summary>
		/// State 0 with a fresh LastClosed; clearing ActiveInstance releases the document so no
		/// instance owns it.
		/// </summary>
		public void MarkDocumentClosed(long documentId)
		{
			using (var command = _databaseConnection.CreateCommand())
			{
				command.CommandText = "UPDATE Document SET OpenState=0, LastClosed=@LastClosed, ActiveInstance=NULL WHERE DocumentId=@DocumentId";
				command.Parameters.Add("@DocumentId", DbType.Int64).Value = documentId;
				command.Parameters.Add("@LastClosed", DbType.Int64).Value = DateTime.UtcNow.ToFileTimeUtc();
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Same as MarkDocumentClosed but sets state 2, which GetDocumentsToOpen picks up on the
		/// next start.
		/// </summary>
		public void MarkDocumentToReopen(long documentId)
		{
			using (var command = _databaseConnection.CreateCommand())
			{
				command.CommandText = "UPDATE Document SET OpenState=2, LastClosed=@LastClosed, ActiveInstance=NULL WHERE DocumentId=@DocumentId";
				command.Parameters.Add("@DocumentId", DbType.Int64).Value = documentId;
				command.Parameters.Add("@LastClosed", DbType.Int64).Value = DateTime.UtcNow.ToFileTimeUtc();
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Claims the document for this instance; LastClosed is left unchanged.
		/// </summary>
		public void MarkDocumentOpen(long documentId)
		{
			using (var command = _databaseConnection.CreateCommand())
			{
				command.CommandText = "UPDATE Document SET OpenState=1, ActiveInstance=@ActiveInstance WHERE DocumentId=@DocumentId";
				command.Parameters.Add("@DocumentId", DbType.Int64).Value = documentId;
				command.Parameters.Add("@ActiveInstance", DbType.String).Value = _instanceId;
				command.ExecuteNonQuery();
			}
		}

		private void SetStarredState(long documentId, bool starred)
		{
			using (var command = _databaseConnection.CreateCommand())
			{
				command.CommandText = "UPDATE Document SET Starred=@Starred WHERE DocumentId=@DocumentId";
				command.Parameters.Add("@DocumentId", DbType.Int64).Value = documentId;
				command.Parameters.Add("@Starred", DbType.String).Value = starred ? 1 : 0;
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Closes every document that is not already closed, stamping all of them with the same
		/// LastClosed.
		/// </summary>
		public void MarkAllDocumentsClosed()
		{
			using (var command = _databaseConnection.CreateCommand())
			{
				command.CommandText = "UPDATE Document SET OpenState=0, LastClosed=@LastClosed WHERE OpenState!=0";
				command.Parameters.Add("@LastClosed", DbType.Int64).Value = DateTime.UtcNow.ToFileTimeUtc();
				command.ExecuteNonQuery();
			}
		}

		public void Dispose()
		{
			try
			{
				_databaseConnection.Dispose();
			}
			catch
			{
				// Not much we can do.
			}
		}

		/// <summary>
		/// Returns this instance's open documents plus closed or to-reopen documents with real
		/// contents. A non-empty search text is matched as a substring, case rules being SQLite's
		/// LIKE defaults, against contents or name. Results are lazy and ordered open first (newest
		/// save first), then the rest by most recent close.
		/// </summary>
		public IEnumerable<DocumentSnapshot> FindDocuments(string toFind = "")
		{
			var queryBuilder = new StringBuilder();

			queryBuilder.AppendFormat(@"SELECT d.DocumentId,
       d.Name,
       d.Path,
       d.IsUserchosenPath,
       d.OpenState,
       d.LastClosed,
       d.ActiveInstance,
       d.Starred,
       dv.ConnectionInfo
FROM document d
JOIN documentversion dv ON d.documentId = dv.documentId
WHERE ((d.OpenState = 1
        AND d.ActiveInstance=@ActiveInstance)
       OR ((d.OpenState = 0
            OR d.OpenState = 2)
           AND (dv.Contents IS NOT NULL
                AND dv.Contents != ''
                AND dv.Contents != '{0}')))", DocumentSnapshot.LargeDocumentContents);

			var parameters = new List<SQLiteParameterWrapper> { new SQLiteParameterWrapper("@ActiveInstance", _instanceId) };

			if (!string.IsNullOrEmpty(toFind))
			{
				// The backslash is declared as the LIKE escape character so the escaped wildcards
				// from SanitizeStringForLike are matched literally.
				queryBuilder.Append(" AND (dv.contents LIKE @ToFind ESCAPE '\\' OR d.Name LIKE @ToFind ESCAPE '\\')");
				parameters.Add(new SQLiteParameterWrapper("@ToFind", "%" + SanitizeStringForLike(toFind) + "%"));
			}

			// OpenState = 1 yields 1 or 0, so sorting it descending puts open documents ahead of
			// the rest.
			queryBuilder.Append(" ORDER BY OpenState = 1 DESC, CASE OpenState WHEN 1 THEN DateSaved ELSE LastClosed END DESC");

			return QueryGetDocumentSnapshots(queryBuilder.ToString(), parameters.ToArray());
		}

		/// <summary>
		/// Escapes the backslash first so the escapes added for % and _ are not doubled; for
		/// example 50%_a\b becomes 50\%\_a\\b, then is wrapped as %50\%\_a\\b%.
		/// </summary>
		private string SanitizeStringForLike(string toFind)
		{
			return toFind.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
		}

		public string GetContents(long documentId)
		{
			using (var command = _databaseConnection.CreateCommand())
			{
				command.CommandText = @"SELECT Contents FROM DocumentVersion WHERE DocumentId = @DocumentId";
				command.Parameters.Add("@DocumentId", DbType.Int64).Value = documentId;
				return (string)command.ExecuteScalar();
			}
		}

		/// <summary>
		/// The as cast gives null both when there is no row and when ConnectionInfo is NULL.
		/// </summary>
		public string GetConnectionString(long documentId)
		{
			using (var command = _databaseConnection.CreateCommand())
			{
				command.CommandText = @"SELECT ConnectionInfo FROM DocumentVersion WHERE documentId = @DocumentId";
				command.Parameters.Add("@DocumentId", DbType.Int64).Value = documentId;
				return command.ExecuteScalar() as string;
			}
		}
	}

	public sealed class DoNothingPasswordPopulator : IPasswordPopulator
	{
		public void PopulatePassword(ZalrilioUIConnectionInfo connectionInfo)
		{
			// do nothing - we don't want to persist passwords
		}
	}

	/// <summary>
	/// In test mode exceptions are rethrown so tests see them; otherwise they are shown to the user
	/// and swallowed. The flag is static and has no reset, so it stays on for the rest of the
	/// process once set.
	/// </summary>
	public static class ErrorReporting
	{
		private static bool s_TestMode;

		public static void DoWithErrorReporting(Action action)
		{
			try
			{
				action.Invoke();
			}
			catch (Exception ex)
			{
				if (!s_TestMode)
					ZalriLio.SQLPrompt.UsageReporting.ErrorReporting.ErrorReporter.ShowError(ex);
				else
					throw;
			}
		}

		public static void SetTestMode()
		{
			s_TestMode = true;
		}
	}

	/// <summary>
	/// Groups a date into a display bucket relative to the fixed time given to the constructor;
	/// checks run in order and the first match wins.
	/// </summary>
	public sealed class HistoricDateTimeBucketer
	{
		private readonly DateTime _now;
		public const string Today = "Today";
		public const string Yesterday = "Yesterday";
		public const string ThisWeek = "This Week";
		public const string LastWeek = "Last Week";
		public const string TwoWeeksAgo = "Two Weeks Ago";
		public const string ThisMonth = "This Month";
		public const string LastMonth = "Last Month";
		public const string Older = "Older";

		public HistoricDateTimeBucketer(DateTime now)
		{
			_now = now;
		}

		public string CalculateBucket(DateTime dateTime)
		{
			// Only the date parts are compared, so an item from 23:59 the night before is one day
			// old, not a few minutes old.
			var deltaDays = _now.Date - dateTime.Date;

			if (dateTime.Date == _now.Date)
			{
				return Today;
			}
			if (deltaDays == TimeSpan.FromDays(1))
			{
				return Yesterday;
			}
			var currentWeekOfYear = GetWeekOfYear(_now);
			var itemWeekOfYear = GetWeekOfYear(dateTime);
			// The week number and day-difference tests must both pass; for example, an item three
			// days old with the same week number as now is This Week.
			if (currentWeekOfYear == itemWeekOfYear && deltaDays < TimeSpan.FromDays(7))
			{
				return ThisWeek;
			}
			if (currentWeekOfYear - itemWeekOfYear == 1 && deltaDays < TimeSpan.FromDays(14))
			{
				return LastWeek;
			}
			if (currentWeekOfYear - itemWeekOfYear == 2 && deltaDays < TimeSpan.FromDays(21))
			{
				return TwoWeeksAgo;
			}
			if (_now.Month == dateTime.Month && deltaDays < TimeSpan.FromDays(31))
			{
				return ThisMonth;
			}
			// GetMonthDifference counts calendar months across years: now in January of one year
			// and an item in December of the year before gives (1)*12 + 1 - 12 = 1, so it is Last
			// Month when under 62 days old.
			if (GetMonthDifference(_now, dateTime) == 1 && deltaDays < TimeSpan.FromDays(62))
			{
				return LastMonth;
			}
			return Older;
		}

		private static int GetWeekOfYear(DateTime date)
		{
			// Weeks start on Monday, and week 1 is the first week with at least four days in the
			// new year.
			return CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(date, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
		}

		private static int GetMonthDifference(DateTime date1, DateTime date2)
		{
			return (date1.Year - date2.Year) * 12 + date1.Month - date2.Month;
		}
	}

	/// <summary>
	/// Marks this instance as running by holding a named mutex built from its id; other instances
	/// test the same name to see whether it is alive.
	/// </summary>
	public class InstanceManager : IDisposable, IInstanceManager
	{
		private const string InstanceMutexPrefix = "ZalriLio.SQLQueryKeeper.InstanceManager.Mutex-";

		private readonly Mutex _mutex;

		public InstanceManager(string instanceId)
		{
			// Passing true asks for ownership when the mutex is created, so the name stays held
			// for as long as this object lives and its thread does not exit.
			_mutex = new Mutex(true, InstanceMutexPrefix + instanceId);
		}

		/// <summary>
		/// ReleaseMutex throws when the calling thread does not own the mutex; the catch absorbs
		/// that.
		/// </summary>
		public void Dispose()
		{
			try
			{
				_mutex.ReleaseMutex();
			}
			catch
			{
				// Not much we can do.
			}
		}

		/// <summary>
		/// A zero-timeout wait that succeeds means no process holds the name, so it is released at
		/// once and the instance counts as not running. An AbandonedMutexException means the owner
		/// exited without releasing, which grants ownership here, so it is released and also
		/// treated as not running.
		/// </summary>
		public bool IsInstanceRunning(string otherInstanceId)
		{
			var mutex = new Mutex(false, InstanceMutexPrefix + otherInstanceId);
			try
			{
				var isMutexAvailable = mutex.WaitOne(0, false);
				if (isMutexAvailable)
				{
					mutex.ReleaseMutex();
					return false;
				}

				return true;
			}
			catch (AbandonedMutexException)
			{
				mutex.ReleaseMutex();
				return false;
			}
		}
	}

	/// <summary>
	/// Named mutex whose Take blocks until the lock is held and returns a handle that releases it
	/// on Dispose.
	/// </summary>
	public class MutexWrapper
	{
		private static readonly TimeSpan s_MutexWaitTime = TimeSpan.FromSeconds(1);

		private static readonly ILog s_Logger = LogService.GetLogger(typeof(MutexWrapper));
		private readonly Mutex _mutex;
		/// <summary>
		/// Together with the one-second wait, lock attempts give up after about 60 seconds.
		/// </summary>
		private const int c_TimesToWait = 60;

		public MutexWrapper(string mutexName)
		{
			_mutex = new Mutex(false, mutexName);
		}

		public IDisposable Take(string description)
		{
			return new MutexHandle(_mutex, description);
		}

		private class MutexHandle : IDisposable
		{
			private readonly Mutex _mutex;
			private readonly string _operationIdentifier;

			public MutexHandle(Mutex mutex, string description)
			{
				// A GUID is appended so the take and release log lines of one operation can be
				// matched up.
				_operationIdentifier = description + Guid.NewGuid().ToString("D");
				s_Logger.InfoFormat("Taking mutex for {0}", _operationIdentifier);
				_mutex = mutex;
				try
				{
					var locked = false;

					for (var i = 0; i < c_TimesToWait; i++)
					{
						// Each failed one-second wait is logged before trying again; a success
						// returns straight away with the lock held.
						locked = _mutex.WaitOne(s_MutexWaitTime);
						if (locked)
						{
							return;
						}

						s_Logger.WarnFormat("Failed to get mutex after waiting {0} second", i+1);
					}

					if (!locked)
					{
						// we could not acquire the lock with the defined default timeout
						throw new TimeoutException("Unable to acquire mutex in acceptable time");
					}
				}
				catch (AbandonedMutexException)
				{
					// We received the mutex, but the other owner has not released it correctly
				}
			}

			/// <summary>
			/// Must be called on the thread that took the mutex, since a mutex is owned by a
			/// thread.
			/// </summary>
			public void Dispose()
			{
				s_Logger.InfoFormat("Releasing mutex for {0}", _operationIdentifier);
				_mutex.ReleaseMutex();
			}
		}
	}

	public sealed class ZalrilioUIConnectionGroupInfo : List<ZalrilioUIConnectionInfo>
	{
		public string Name { get; set; }
	}

	public sealed class ZalrilioUIConnectionInfo
	{
		public long Id { get; set; }

		public string ApplicationName { get; set; }

		public string OtherParams { get; set; }

		public Guid ServerType { get; set; }

		public string ServerName { get; set; }

		public string DisplayName { get; set; }

		public int AuthenticationType { get; set; }

		public string UserName { get; set; }

		public string Password { get; set; }

		public bool PersistPassword { get; set; }

		/// <summary>
		/// AddAdvancedOption overwrites an existing value under the same name, so each name appears
		/// once in AdvancedOptions.
		/// </summary>
		private readonly Dictionary<string, string> _advancedOptions = new Dictionary<string, string>();

		public void AddAdvancedOption(string name, string value)
		{
			_advancedOptions[name] = value;
		}

		public IEnumerable<(string name, string value)> AdvancedOptions
			=> _advancedOptions.Select(kvp => (kvp.Key, kvp.Value));

		public bool HasAdvancedOptions()
		{
			return _advancedOptions.Any();
		}
	}

	/// <summary>
	/// Collects the positional arguments of a command line, dropping switches and the values that
	/// follow switches listed in _keysWithValues.
	/// </summary>
	public class SsmsCommandLineParser
	{
		private readonly string _commandLineArgs;

		/// <summary>
		/// Switch names are matched ignoring case, so -S and -s both consume the next argument as
		/// their value.
		/// </summary>
		private HashSet<string> _keysWithValues = new HashSet<string>(new []{ "s", "d", "u", "log", "p" }, StringComparer.InvariantCultureIgnoreCase);

		public SsmsCommandLineParser(string commandLine)
		{
			_commandLineArgs = commandLine ?? string.Empty;
			// Commas are valid delimiters for separating a command line user instance name and file name 
			// you can read a bit more about the quirks of command line arguments at https://blogs.msdn.microsoft.com/oldnewthing/20101210-00/?p=12133
			_commandLineArgs = _commandLineArgs.Replace(",", " ");
		}

		public IEnumerable<string> GetQueryFileNames()
		{
			var queryFileNames = new List<string>();

			// Splits on whitespace, except a space within double quotes is not a splitter.
			var commandLineArgs = Regex.Matches(_commandLineArgs, @"[\""].+?[\""]|[^ ]+")
									   .Cast<Match>()
									   .Select(m => m.Value)
									   .ToList();

			// Order of priorities for command line arguments
			// https://docs.microsoft.com/en-us/sql/tools/sql-server-management-studio/sql-server-management-studio-ssms
			// We only care about file names that are not used in key-value pairs

			for (var i = 0; i < commandLineArgs.Count; i++)
			{
				var arg = commandLineArgs[i];
				// Any token starting with - or / is a switch and is never returned, whether or not
				// it takes a value.
				if (arg.StartsWith("-") || arg.StartsWith("/"))
				{
					// This is a key, check whether it's a key-value pair
					var key = arg.Substring(1);

					if (_keysWithValues.Contains(key))
					{
						// When a value switch is the last token, this moves past the end and the
						// loop just stops.
						i++; // Skip the value for this key
						continue;
					}
				}
				else
				{
					queryFileNames.Add(arg);
				}
			}

			return queryFileNames;
		}

		/// <summary>
		/// True when at least one file name is present; the command line is parsed again on each
		/// call.
		/// </summary>
		public bool WasOpenedWithSpecificQuery()
		{
			return GetQueryFileNames().Any();
		}
	}
}
