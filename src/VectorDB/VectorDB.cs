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
    public string TextHashId => throw new NotImplementedException();
}

public class SearchHit
{
    public string Text { get; set; }
}

public record SqlVectorRecord(string Id, float[] Vectors, string Text);

public static class RagHelper
{
    public static void ChuncksTextChunk(List<TextChunk> chunks) => throw new NotImplementedException();
}

public interface IRAGService : IDisposable
{
    bool IsReady { get; }

    Task InitializeAsync(List<TextChunk> chunks, Action<object, float> progress, CancellationToken token);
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

public class RAGServiceFactory : IRAGServiceFactory
{
    public IRAGService Create() => throw new NotImplementedException();
}

public class SqliteDatabaseHelper : IDatabaseHelper
{
    public Task<SqlVectorRecord[]> GetSqlVectorEmbeddingRecordsAsync(string[] textHashIds) => throw new NotImplementedException();

    public Task InsertSqlVectorRecordsAsync(IEnumerable<SqlVectorRecord> records, SourceDocument source) => throw new NotImplementedException();
}
