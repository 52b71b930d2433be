/*
 * Turns document text into chunks with embedding vectors and answers a query with the chunks most
 * like it. RagHelper.ChunkTextChunks merges a page's lines into longer chunks.
 * EmbeddingRAGService.InitializeAsync embeds, in batches through the /api/embed endpoint, every
 * chunk that has no vectors. SearchAsync then embeds the query with the same model and ranks the
 * chunks by cosine similarity, and AddContextAsync appends the best of them to a prompt.
 * InitializeAsync must finish without error before SearchAsync is called, because only then is the
 * chunk list set. SqliteDatabaseHelper stores vectors in a table keyed by text hash and opens a
 * new connection for each call.
 */
using System.Runtime.InteropServices;
using System.Text;
using bosxixi.ScorpioPlayer.Core;
using bosxixi.Toolkit;
using bosxixi.Toolkit14;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using WhisperUI;

namespace PDFAnalyzer.VectorDB;

public class SourceDocument
{
    public string File { get; set; }
    public string Group { get; set; }
    public int Id { get; set; }
}

public class TextChunk
{
    public TextChunk(SourceDocument source)
    {
        Source = source;
    }

    public SourceDocument Source { get; }
    public string Text { get; set; }
    public int Page { get; set; }
    public int TotalPage { get; set; }
    public float[] Vectors { get; set; }

    /// <summary>The cache key of the chunk: a hash of its text.</summary>
    public string TextHashId => new MemoryStream(Encoding.UTF8.GetBytes(Text)).GetMD5String();
}

public class SearchHit
{
    public string Text { get; set; }
}

public record SqlVectorRecord(string Id, float[] Vectors, string Text);

public static class RagHelper
{
    /// <summary>The longest chunk that lines are joined into.</summary>
    public const int ChunkLength = 1000;

    /// <summary>How many chunks a question is handed.</summary>
    public const int TopHits = 3;

    /// <summary>
    /// Joins each run of lines of one document's page into chunks of up to ChunkLength characters, in place.
    /// </summary>
    public static void ChunkTextChunks(List<TextChunk> chunks)
    {
        // Walking backward means RemoveAt(i) never shifts an index still to be visited, and a
        // merged chunk can go on to absorb the chunk before it. For three 400-character lines,
        // index 2 merges into index 1, giving 801 characters with the newline. Index 0 then stays
        // separate, because 400 + 801 is not under 1000.
        for (var i = chunks.Count - 1; i > 0; i--)
        {
            var (a, b) = (chunks[i - 1], chunks[i]);
            // SourceDocument does not override Equals, so this compares references. The strict <
            // test plus the added "\n" keeps a merged text at ChunkLength characters at most.
            if (a.Source == b.Source && a.Page == b.Page && a.Text.Length + b.Text.Length < ChunkLength)
            {
                a.Text += "\n" + b.Text;
                chunks.RemoveAt(i);
            }
        }
    }

    /// <summary>The texts' embeddings from the Ollama host's /api/embed, with the given model.</summary>
    public static async Task<float[][]> EmbedAsync(IEnumerable<string> texts, string model)
    {
        // The body is {"model":..., "input":[...]}. The reply's "embeddings" array is read as one
        // vector per input text.
        var json = await Extension.PostUrlStringAsync($"{AppGlobalSettings.OllamaHost.TrimEnd('/')}/api/embed",
            new { model, input = texts }.ToJSONString(), true);
        return JObject.Parse(json)["embeddings"]!.ToObject<float[][]>()!;
    }

    public static float CosineSimilarity(float[] a, float[] b)
    {
        double dot = 0, na = 0, nb = 0;
        // Only the shared prefix is compared, so extra dimensions are ignored. Sums run in double,
        // so for a=[1,0] and b=[1,1] this gives 1/√2 ≈ 0.707.
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            dot += a[i] * b[i];
            na += a[i] * a[i];
            nb += b[i] * b[i];
        }
        // A zero vector scores 0 instead of dividing by zero.
        return na == 0 || nb == 0 ? 0 : (float)(dot / Math.Sqrt(na * nb));
    }

    /// <summary>
    /// The prompt with the chunks most like it as context, and those chunks; the prompt alone when the
    /// service isn't ready.
    /// </summary>
    public static async Task<(string Prompt, TextChunk[] Hits)> AddContextAsync(IRAGService rag, string prompt, CancellationToken token)
    {
        // With a null service or one that is not ready, the prompt comes back unchanged and the
        // hits are null.
        if (rag?.IsReady != true)
        {
            return (prompt, null);
        }
        var hits = await rag.SearchAsync(prompt, token);
        return ($"{prompt}\n\nSearch results from the attached documents:\n{string.Join("\n---\n", hits.Select(h => h.Text))}", hits);
    }
}

public interface IRAGService : IDisposable
{
    bool IsReady { get; }

    Task InitializeAsync(List<TextChunk> chunks, Action<object, float> progress, CancellationToken token);

    /// <summary>The TopHits chunks most similar to the query.</summary>
    Task<TextChunk[]> SearchAsync(string query, CancellationToken token);
}

public interface IRAGServiceFactory
{
    IRAGService Create();
}

public interface IDatabaseHelper
{
    Task<SqlVectorRecord[]> GetSqlVectorEmbeddingRecordsAsync(string[] textHashIds);

    Task InsertSqlVectorRecordsAsync(IEnumerable<SqlVectorRecord> records, SourceDocument source);
}

public class RAGServiceFactory(ICustomEvent customEvent) : IRAGServiceFactory
{
    public IRAGService Create() => new EmbeddingRAGService(customEvent);
}

/// <summary>
/// Embeds the chunks that have no vectors yet through the backend's embedding endpoint, and finds the
/// chunks nearest a query by cosine similarity.
/// </summary>
public class EmbeddingRAGService(ICustomEvent customEvent) : IRAGService
{
    /// <summary>
    /// Each request to the embedding endpoint carries at most this many texts.
    /// </summary>
    private const int BatchSize = 32;
    private List<TextChunk> _chunks;

    public bool IsReady => _chunks is not null;

    public async Task InitializeAsync(List<TextChunk> chunks, Action<object, float> progress, CancellationToken token)
    {
        try
        {
            // Chunks whose vectors are null or empty are embedded; chunks that already carry
            // vectors keep them.
            var todo = chunks.Where(c => c.Vectors.IsEmptyItems()).ToArray();
            for (var i = 0; i < todo.Length; i += BatchSize)
            {
                token.ThrowIfCancellationRequested();
                // Progress is reported before each batch, so 70 pending chunks give 0, about 0.457
                // and 0.914, then 1 below. With nothing pending, only 1 is reported.
                progress(this, (float)i / todo.Length);
                var batch = todo.Skip(i).Take(BatchSize).ToArray();
                var vectors = await RagHelper.EmbedAsync(batch.Select(c => c.Text), NativeResource.embedding_gguf);
                for (var j = 0; j < batch.Length; j++)
                {
                    // The reply is assumed to keep the order of the batch's texts.
                    batch[j].Vectors = vectors[j];
                }
            }
            progress(this, 1f);
            // The list is set only after every batch has succeeded. On an error or a cancellation,
            // the catch records it and the task completes normally. _chunks then keeps its
            // previous value, so IsReady is the only sign of failure.
            _chunks = chunks;
        }
        catch (Exception e)
        {
            customEvent.TrackError(e);
        }
    }

    public async Task<TextChunk[]> SearchAsync(string query, CancellationToken token)
    {
        var vector = (await RagHelper.EmbedAsync([query], NativeResource.embedding_gguf))[0];
        // OrderByDescending is stable, so equal scores keep list order. With fewer chunks than
        // TopHits, all of them are returned.
        return _chunks.OrderByDescending(c => RagHelper.CosineSimilarity(vector, c.Vectors)).Take(RagHelper.TopHits).ToArray();
    }

    /// <summary>
    /// Clearing the list makes IsReady false, and InitializeAsync can fill it again.
    /// </summary>
    public void Dispose() => _chunks = null;
}

/// <summary>
/// Caches chunk embeddings in one SQLite file, vectors.db, in the app's data folder (beside the settings file).
/// </summary>
public class SqliteDatabaseHelper : IDatabaseHelper
{
    private static SqliteConnection Open()
    {
        // The database sits in the folder of the settings file, and that folder is created if it
        // is missing.
        var file = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(AppGlobalSettings.SettingsFile))!, "vectors.db");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file }.ToString());
        connection.Open();
        using var create = connection.CreateCommand();
        // id is the primary key, so each text hash holds at most one row.
        create.CommandText = "CREATE TABLE IF NOT EXISTS vectors (id TEXT PRIMARY KEY, vectors BLOB NOT NULL, text TEXT, file TEXT, grp TEXT, doc INTEGER)";
        create.ExecuteNonQuery();
        return connection;
    }

    public async Task<SqlVectorRecord[]> GetSqlVectorEmbeddingRecordsAsync(string[] textHashIds)
    {
        using var connection = Open();
        using var select = connection.CreateCommand();
        select.CommandText = "SELECT vectors, text FROM vectors WHERE id = $id";
        var id = select.Parameters.Add("$id", SqliteType.Text);
        var records = new List<SqlVectorRecord>();
        // Each distinct hash is queried once. Hashes with no row are left out, so the result can
        // be shorter than the input.
        foreach (var hash in textHashIds.Distinct())
        {
            id.Value = hash;
            using var reader = await select.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                // The blob is read back as floats in the machine's byte order, the same layout the
                // insert writes.
                records.Add(new SqlVectorRecord(hash, MemoryMarshal.Cast<byte, float>((byte[])reader[0]).ToArray(), reader.GetString(1)));
            }
        }
        return records.ToArray();
    }

    public async Task InsertSqlVectorRecordsAsync(IEnumerable<SqlVectorRecord> records, SourceDocument source)
    {
        using var connection = Open();
        // All rows commit together. If an insert throws, disposing the uncommitted transaction
        // rolls it back.
        using var transaction = connection.BeginTransaction();
        using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        // A row whose id already exists is replaced.
        insert.CommandText = "INSERT OR REPLACE INTO vectors (id, vectors, text, file, grp, doc) VALUES ($id, $vectors, $text, $file, $grp, $doc)";
        foreach (var record in records)
        {
            // The parameters are cleared and rebuilt for each record, so none carries over from
            // the previous row.
            insert.Parameters.Clear();
            insert.Parameters.AddWithValue("$id", record.Id);
            insert.Parameters.AddWithValue("$vectors", MemoryMarshal.AsBytes(record.Vectors.AsSpan()).ToArray());
            insert.Parameters.AddWithValue("$text", record.Text);
            insert.Parameters.AddWithValue("$file", source.File);
            // A null Group is stored as SQL NULL.
            insert.Parameters.AddWithValue("$grp", (object)source.Group ?? DBNull.Value);
            insert.Parameters.AddWithValue("$doc", source.Id);
            await insert.ExecuteNonQueryAsync();
        }
        transaction.Commit();
    }
}
