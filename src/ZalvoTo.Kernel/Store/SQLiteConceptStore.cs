/*
 * Persists concept rows in a single SQLite table, opening a new connection for every public call
 * instead of holding one. InitializeAsync must run first: it creates the file, directory, table
 * and index, and adds any columns an older table lacks. Writes go through an ON CONFLICT(id)
 * upsert that replaces every column of an existing row. Reads map rows back through ReadRow, which
 * depends on the fixed column order of the SELECT lists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace ZalvoTo.Kernel.Store;

/// <summary>
/// Simplest viable SQLite store for mind_concepts.
///
/// Notes:
/// - We store ConceptId as INTEGER (signed) by reinterpreting the 64-bit value.
/// </summary>
public sealed class SQLiteConceptStore : IConceptStore
{
    /// <summary>
    /// This path is checked as non-blank in the constructor and used as the DataSource of every
    /// connection the store opens.
    /// </summary>
    private readonly string _dbPath;

    public SQLiteConceptStore(string dbPath)
    {
        if (string.IsNullOrWhiteSpace(dbPath))
        {
            throw new ArgumentException("dbPath is empty", nameof(dbPath));
        }

        _dbPath = dbPath;
    }

    public string DatabasePath => _dbPath;

    /// <summary>
    /// The default path points at mind_concepts.db beside the application binaries. The constructor
    /// does not apply it; callers have to pass it in explicitly.
    /// </summary>
    public static string DefaultDatabasePath
    {
        get
        {
            return Path.Combine(AppContext.BaseDirectory, "mind_concepts.db");
        }
    }

    /// <summary>
    /// Each call returns a new unopened connection, which the caller must open and dispose.
    /// ReadOnly mode fails to open a file that does not exist yet, so reads depend on
    /// InitializeAsync having created it. Shared cache lets connections to the same file in this
    /// process share one page cache.
    /// </summary>
    private SqliteConnection CreateConnection(bool readOnly = false)
    {
        var csb = new SqliteConnectionStringBuilder
        {
            DataSource = _dbPath,
            Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        };

        return new SqliteConnection(csb.ToString());
    }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        var dir = Path.GetDirectoryName(_dbPath);
        // GetDirectoryName returns an empty string for a bare file name such as
        // "mind_concepts.db", so no directory is created in that case.
        if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);

        await using var conn = CreateConnection();
        await conn.OpenAsync(cancellationToken);

        // WAL mode is stored in the database file and so outlasts this connection. The synchronous
        // and temp_store settings are per-connection in SQLite and only affect this initialization
        // connection.
        await ExecNonQueryAsync(conn, "PRAGMA journal_mode=WAL;", cancellationToken);
        await ExecNonQueryAsync(conn, "PRAGMA synchronous=NORMAL;", cancellationToken);
        await ExecNonQueryAsync(conn, "PRAGMA temp_store=MEMORY;", cancellationToken);

        // CREATE TABLE IF NOT EXISTS leaves an existing table unchanged. A table created with
        // fewer columns keeps its old shape, which is why the column checks below follow.
        var createSql = @"
CREATE TABLE IF NOT EXISTS tbl_concepts (
  id        INTEGER PRIMARY KEY,
  signature TEXT NOT NULL,
  body      TEXT NULL,
  category  TEXT NULL,
    concept_type TEXT NULL,
    created_utc TEXT NULL,
    updated_utc TEXT NULL,
      description TEXT NULL,
    embedding BLOB NULL,
    embedding_model TEXT NULL,
    embedding_updated_utc TEXT NULL
);
CREATE INDEX IF NOT EXISTS idx_tbl_concepts_category ON tbl_concepts(category);
";
        await ExecNonQueryAsync(conn, createSql, cancellationToken);

        // On a freshly created table each check finds its column and returns without altering
        // anything. On an older table only the missing columns are appended.
        await EnsureColumnExistsAsync(conn, "tbl_concepts", "concept_type", "TEXT NULL", cancellationToken);
        await EnsureColumnExistsAsync(conn, "tbl_concepts", "created_utc", "TEXT NULL", cancellationToken);
        await EnsureColumnExistsAsync(conn, "tbl_concepts", "updated_utc", "TEXT NULL", cancellationToken);
        await EnsureColumnExistsAsync(conn, "tbl_concepts", "description", "TEXT NULL", cancellationToken);
        await EnsureColumnExistsAsync(conn, "tbl_concepts", "embedding", "BLOB NULL", cancellationToken);
        await EnsureColumnExistsAsync(conn, "tbl_concepts", "embedding_model", "TEXT NULL", cancellationToken);
        await EnsureColumnExistsAsync(conn, "tbl_concepts", "embedding_updated_utc", "TEXT NULL", cancellationToken);
    }

    /// <summary>
    /// The lookup is synchronous and uses the signed key as stored. On a miss it returns false with
    /// a blank ConceptConcept, so the out value is never null.
    /// </summary>
    public bool TryGet(long id, out ConceptConcept result)
    {
        using var conn = CreateConnection(readOnly: true);
        conn.Open();

        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, signature, body, category, concept_type, created_utc, updated_utc, description, embedding, embedding_model, embedding_updated_utc FROM tbl_concepts WHERE id = $id LIMIT 1;";
        cmd.Parameters.AddWithValue("$id", id);

        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
        {
            result = new ConceptConcept();
            return false;
        }

        result = ReadRow(reader);
        return true;
    }

    public async Task UpsertAsync(ConceptConcept concept, CancellationToken cancellationToken = default)
    {
        if (concept == null) throw new ArgumentNullException(nameof(concept));

        await using var conn = CreateConnection(readOnly: false);
        await conn.OpenAsync(cancellationToken);

        // The transaction is disposed without Commit if the upsert throws or cancellation is
        // signalled after it, and disposal rolls the write back.
        using var tx = conn.BeginTransaction();
        await UpsertInternalAsync(conn, tx, concept, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        tx.Commit();
    }

    /// <summary>
    /// The whole batch runs in one transaction with one command whose parameters are rebound for
    /// each row. An empty list returns before any connection opens, and null entries are skipped.
    /// Cancellation inside the loop throws before Commit, so rows already written by this call are
    /// rolled back. A repeated id in the list is applied twice, and the later row wins.
    /// </summary>
    public async Task UpsertManyAsync(IReadOnlyList<ConceptConcept> concepts, CancellationToken cancellationToken = default)
    {
        if (concepts == null) throw new ArgumentNullException(nameof(concepts));
        if (concepts.Count == 0) return;

        await using var conn = CreateConnection(readOnly: false);
        await conn.OpenAsync(cancellationToken);

        using var tx = conn.BeginTransaction();

        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // The conflict branch overwrites every column with the incoming value, nulls included.
        // Upserting a concept whose Embedding is null therefore erases an embedding already stored
        // for that id.
        cmd.CommandText = @"
INSERT INTO tbl_concepts (id, signature, body, category, concept_type, created_utc, updated_utc, description, embedding, embedding_model, embedding_updated_utc)
VALUES ($id, $signature, $body, $category, $concept_type, $created_utc, $updated_utc, $description, $embedding, $embedding_model, $embedding_updated_utc)
ON CONFLICT(id) DO UPDATE SET
  signature=excluded.signature,
  body=excluded.body,
  category=excluded.category,
    concept_type=excluded.concept_type,
    created_utc=excluded.created_utc,
    updated_utc=excluded.updated_utc,
    description=excluded.description,
    embedding=excluded.embedding,
    embedding_model=excluded.embedding_model,
    embedding_updated_utc=excluded.embedding_updated_utc;
";

        // The parameters are created once without values. Their values are assigned per row below,
        // so the same statement serves the whole batch.
        var pId = cmd.CreateParameter(); pId.ParameterName = "$id"; cmd.Parameters.Add(pId);
        var pSig = cmd.CreateParameter(); pSig.ParameterName = "$signature"; cmd.Parameters.Add(pSig);
        var pBody = cmd.CreateParameter(); pBody.ParameterName = "$body"; cmd.Parameters.Add(pBody);
        var pCat = cmd.CreateParameter(); pCat.ParameterName = "$category"; cmd.Parameters.Add(pCat);
        var pType = cmd.CreateParameter(); pType.ParameterName = "$concept_type"; cmd.Parameters.Add(pType);
        var pCreated = cmd.CreateParameter(); pCreated.ParameterName = "$created_utc"; cmd.Parameters.Add(pCreated);
        var pUpdated = cmd.CreateParameter(); pUpdated.ParameterName = "$updated_utc"; cmd.Parameters.Add(pUpdated);
        var pDesc = cmd.CreateParameter(); pDesc.ParameterName = "$description"; cmd.Parameters.Add(pDesc);
        var pEmb = cmd.CreateParameter(); pEmb.ParameterName = "$embedding"; cmd.Parameters.Add(pEmb);
        var pEmbModel = cmd.CreateParameter(); pEmbModel.ParameterName = "$embedding_model"; cmd.Parameters.Add(pEmbModel);
        var pEmbUpdated = cmd.CreateParameter(); pEmbUpdated.ParameterName = "$embedding_updated_utc"; cmd.Parameters.Add(pEmbUpdated);

        foreach (var c in concepts)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (c == null) continue;

            pId.Value = c.Id;
            // The signature column is NOT NULL, so a null Signature is stored as an empty string.
            // A null Category is stored as NULL, which ReadRow later reads back as "".
            pSig.Value = c.Signature ?? string.Empty;
            pBody.Value = (object?)c.Body ?? DBNull.Value;
            pCat.Value = (object?)c.Category ?? DBNull.Value;
            pType.Value = (object?)c.ConceptType ?? DBNull.Value;
            pCreated.Value = (object?)c.CreatedUtc ?? DBNull.Value;
            pUpdated.Value = (object?)c.UpdatedUtc ?? DBNull.Value;
            pDesc.Value = (object?)c.Description ?? DBNull.Value;
            pEmb.Value = (object?)c.Embedding ?? DBNull.Value;
            pEmbModel.Value = (object?)c.EmbeddingModel ?? DBNull.Value;
            pEmbUpdated.Value = (object?)c.EmbeddingUpdatedUtc ?? DBNull.Value;

            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }

        cancellationToken.ThrowIfCancellationRequested();
        tx.Commit();
    }

    /// <summary>
    /// All rows are loaded into memory at once. SQLite sorts NULL categories before any text when
    /// ordering ascending.
    /// </summary>
    public async Task<IReadOnlyList<ConceptConcept>> ListAllAsync(CancellationToken cancellationToken = default)
    {
        var list = new List<ConceptConcept>();

        await using var conn = CreateConnection(readOnly: true);
        await conn.OpenAsync(cancellationToken);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, signature, body, category, concept_type, created_utc, updated_utc, description, embedding, embedding_model, embedding_updated_utc FROM tbl_concepts ORDER BY category, signature;";

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            list.Add(ReadRow(reader));
        }

        return list;
    }

    /// <summary>
    /// Ordinals 0 to 10 must match the column order in the SELECT lists of TryGet and ListAllAsync,
    /// so adding a column means changing both queries and this mapping together. NULL signature or
    /// category becomes "", every other NULL stays null, and the BLOB is read through the indexer
    /// as a byte array.
    /// </summary>
    private static ConceptConcept ReadRow(SqliteDataReader reader)
    {
        return new ConceptConcept
        {
            Id = reader.GetInt64(0),
            Signature = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
            Body = reader.IsDBNull(2) ? null : reader.GetString(2),
            Category = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),

            ConceptType = reader.IsDBNull(4) ? null : reader.GetString(4),
            CreatedUtc = reader.IsDBNull(5) ? null : reader.GetString(5),
            UpdatedUtc = reader.IsDBNull(6) ? null : reader.GetString(6),
            Description = reader.IsDBNull(7) ? null : reader.GetString(7),
            Embedding = reader.IsDBNull(8) ? null : (byte[])reader[8],
            EmbeddingModel = reader.IsDBNull(9) ? null : reader.GetString(9),
            EmbeddingUpdatedUtc = reader.IsDBNull(10) ? null : reader.GetString(10)
        };
    }

    private static async Task ExecNonQueryAsync(SqliteConnection conn, string sql, CancellationToken cancellationToken)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// This repeats the SQL text of UpsertManyAsync, so any change to the column set has to be made
    /// in both places. The command is enlisted in the caller's transaction, and committing is left
    /// to the caller.
    /// </summary>
    private static async Task UpsertInternalAsync(SqliteConnection conn, SqliteTransaction tx, ConceptConcept c, CancellationToken cancellationToken)
    {
        await using var cmd = conn.CreateCommand();

        cmd.Transaction = tx;
        cmd.CommandText = @"
INSERT INTO tbl_concepts (id, signature, body, category, concept_type, created_utc, updated_utc, description, embedding, embedding_model, embedding_updated_utc)
VALUES ($id, $signature, $body, $category, $concept_type, $created_utc, $updated_utc, $description, $embedding, $embedding_model, $embedding_updated_utc)
ON CONFLICT(id) DO UPDATE SET
  signature=excluded.signature,
  body=excluded.body,
  category=excluded.category,
    concept_type=excluded.concept_type,
    created_utc=excluded.created_utc,
    updated_utc=excluded.updated_utc,
    description=excluded.description,
    embedding=excluded.embedding,
    embedding_model=excluded.embedding_model,
    embedding_updated_utc=excluded.embedding_updated_utc;
";

        cmd.Parameters.AddWithValue("$id", c.Id);
        cmd.Parameters.AddWithValue("$signature", c.Signature ?? string.Empty);
        cmd.Parameters.AddWithValue("$body", (object?)c.Body ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$category", (object?)c.Category ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$concept_type", (object?)c.ConceptType ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$created_utc", (object?)c.CreatedUtc ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$updated_utc", (object?)c.UpdatedUtc ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$description", (object?)c.Description ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$embedding", (object?)c.Embedding ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$embedding_model", (object?)c.EmbeddingModel ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$embedding_updated_utc", (object?)c.EmbeddingUpdatedUtc ?? DBNull.Value);

        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    private static async Task EnsureColumnExistsAsync(SqliteConnection conn, string tableName, string columnName, string columnSqlType, CancellationToken cancellationToken)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = $"PRAGMA table_info({tableName});";

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            // columns: cid, name, type, notnull, dflt_value, pk
            if (!reader.IsDBNull(1) && string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        // This line is reached only when no row matched. ADD COLUMN appends the column at the end
        // of the table and gives existing rows NULL.
        var alter = $"ALTER TABLE {tableName} ADD COLUMN {columnName} {columnSqlType};";
        await ExecNonQueryAsync(conn, alter, cancellationToken);
    }
}
