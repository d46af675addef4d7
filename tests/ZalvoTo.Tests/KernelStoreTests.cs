/*
 * Checks the SQLite concept store. Upserts must replace a row under its SQL key, and seeding from
 * a folder's concepts.json must fill fields while keeping an embedding already stored.
 */
using ZalvoTo.Kernel.Store;

namespace ZalvoTo.Tests;

public class KernelStoreTests
{
    [Fact]
    public async Task UpsertThenTryGetRoundTrips()
    {
        var path = Path.Combine(Path.GetTempPath(), $"concepts-{Guid.NewGuid():N}.db");
        var store = new SQLiteConceptStore(path);
        await store.InitializeAsync();
        var id = ConceptIdSql.ToSqlKey(0xfedc_ba98_7654_3210UL);

        await store.UpsertAsync(new ConceptConcept { Id = id, Signature = "Demo.Sum()", Body = "{}", Category = "demo" });
        await store.UpsertAsync(new ConceptConcept { Id = id, Signature = "Demo.Sum()", Body = """{"instructions":[]}""", Embedding = new byte[] { 1, 2 } });

        Assert.True(store.TryGet(id, out var row));
        // The second upsert replaces the whole row: body and embedding come from it, and the
        // category it left unset reads back as empty instead of keeping "demo".
        Assert.Equal(("Demo.Sum()", """{"instructions":[]}""", ""), (row.Signature, row.Body, row.Category));
        Assert.Equal(new byte[] { 1, 2 }, row.Embedding);
        // A key that was never upserted is not found.
        Assert.False(store.TryGet(id + 1, out _));
    }

    [Fact]
    public async Task ReseedingKeepsAStoredEmbedding()
    {
        var folder = Directory.CreateTempSubdirectory("concept-sources-").FullName;
        File.WriteAllText(Path.Combine(folder, "concepts.json"), """[{"signature":"Demo.Sum()","category":"demo"},{"signature":"Demo.Twice()"}]""");
        var store = new SQLiteConceptStore(Path.Combine(folder, "concepts.db"));
        await store.InitializeAsync();
        // The row is keyed by ConceptHash.Hash64 of its signature, so the seeder's "Demo.Sum()"
        // entry lands on this pre-stored row.
        var id = ConceptIdSql.ToSqlKey(ZalvoTo.Core.Services.ConceptRuntime.ConceptHash.Hash64("Demo.Sum()"));
        await store.UpsertAsync(new ConceptConcept { Id = id, Signature = "Demo.Sum()", Embedding = new byte[] { 1, 2 } });

        await SQLiteConceptStoreSeeder.EnsureSeededAsync(store, folder);

        Assert.True(store.TryGet(id, out var row));
        Assert.Equal("demo", row.Category);
        // Seeding takes the category from the JSON but leaves the stored embedding in place.
        Assert.Equal(new byte[] { 1, 2 }, row.Embedding);
    }
}
