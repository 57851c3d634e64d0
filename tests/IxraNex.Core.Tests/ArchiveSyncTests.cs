/*
 * Tests for the SQLite archive of ADN documents and for the sync that fills it. Archive tests call
 * StoreBatch directly and check the per-CNPJ cursor, masked or not, all-or-nothing batches, and
 * how an unreadable or locked file is handled. Sync tests drive AdnSync against FakeAdn, which
 * replays scripted replies in order and records the NSU asked on each call. Delays are recorded
 * rather than awaited, so the pauses between batches and the retries can be checked without
 * waiting.
 */
using IxraNex.Core.Nfse;
using IxraNex.Core.Sync;
using Microsoft.Data.Sqlite;
using static IxraNex.Core.Tests.TestNotes;

namespace IxraNex.Core.Tests;

public sealed class ArchiveSyncTests : IDisposable
{
    /// <summary>
    /// Notes dated here are stored under the period "2025-03", which is what Notes(Firm, 2025, 3)
    /// finds.
    /// </summary>
    private static readonly DateOnly March = new(2025, 3, 1);
    /// <summary>
    /// Firm written with punctuation; the tests show that both forms read and write the same cursor
    /// and notes.
    /// </summary>
    private const string Masked = "11.222.333/0001-81";

    /// <summary>
    /// A fresh temp directory per test instance, so no test sees another test's archive file.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("ixranex-acervo-").FullName;

    private string ArchivePath => Path.Combine(_root, "acervo.sqlite");

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// The content hash is computed from the same XML, so stored and expected Sha256 values match.
    /// </summary>
    private static ArchivedDocument NoteDoc(long nsu, int number)
    {
        var xml = Note(number, March, Firm, FirmName, Customer, CustomerName);
        return new(nsu, ArchivedKind.Note, Key(Firm, number), "2025-03", xml, NfseXml.ContentHash(xml));
    }

    [Fact]
    public void ArchiveStoresBatchWholeOrNotAtAllAndCursorNeverMovesBack()
    {
        // A null recovered path means the existing file opened as it was and nothing was moved
        // aside.
        using (var archive = AdnArchive.OpenOrRecover(ArchivePath, out var recovered))
        {
            Assert.Null(recovered);
            var cancellation = Cancellation(Key(Firm, 1));
            // One note plus one cancellation event for the same access key, committed with cursor
            // 2.
            archive.StoreBatch(Masked, [NoteDoc(1, 1),
                new(2, ArchivedKind.Event, Key(Firm, 1), null, cancellation, NfseXml.ContentHash(cancellation))], 2);

            // Mascarado ou não, o CNPJ é a mesma empresa.
            Assert.Equal(2, archive.GetLastNsu(Firm));
            Assert.Equal(Key(Firm, 1), Assert.Single(archive.Notes(Firm, 2025, 3)).AccessKey);
            Assert.Empty(archive.Notes(Masked, 2025, 4));
            Assert.Equal(2, Assert.Single(archive.Events(Firm)).Nsu);
            // A CNPJ that was never stored reports cursor 0.
            Assert.Equal(0, archive.GetLastNsu(Customer));

            // Uma falha no meio do lote não deixa nada dele, nem move o cursor.
            Assert.Throws<InvalidOperationException>(() => archive.StoreBatch(Firm, [NoteDoc(3, 3), NoteDoc(4, 4) with { Xml = null! }], 4));
            // The null Xml in the second document makes StoreBatch throw after the first one was
            // handled, yet note 3 is absent and the cursor is still 2, so the whole batch was
            // rolled back.
            Assert.Equal(2, archive.GetLastNsu(Masked));
            Assert.Single(archive.AllNotes(Firm));

            // O cursor não volta; um NSU já guardado fica como estava.
            archive.StoreBatch(Firm, [NoteDoc(1, 9)], 1);
            // Passing cursor 1 when the cursor is already 2 leaves it at 2, and NSU 1 keeps its
            // first note: number 9 is not stored.
            Assert.Equal(2, archive.GetLastNsu(Firm));
            Assert.Equal(Key(Firm, 1), Assert.Single(archive.AllNotes(Firm)).AccessKey);
        }

        // Reaberto, o acervo continua o mesmo.
        using (var archive = AdnArchive.OpenOrRecover(ArchivePath, out var recovered))
        {
            Assert.Null(recovered);
            Assert.Equal(2, archive.GetLastNsu(Masked));
        }
    }

    [Fact]
    public void DamagedArchiveIsSetAsideAndAFreshOneOpens()
    {
        // Seed 7 makes the bytes repeatable between runs; they do not form a SQLite file.
        var garbage = new byte[8192];
        new Random(7).NextBytes(garbage);
        File.WriteAllBytes(ArchivePath, garbage);

        using var archive = AdnArchive.OpenOrRecover(ArchivePath, out var recovered);

        Assert.NotNull(recovered);
        // The damaged file is renamed with a ".corrompido-" suffix, its bytes kept intact, and an
        // empty archive opens at the original path.
        Assert.StartsWith(ArchivePath + ".corrompido-", recovered);
        Assert.Equal(garbage, File.ReadAllBytes(recovered));
        Assert.Equal(0, archive.GetLastNsu(Firm));
        archive.StoreBatch(Firm, [NoteDoc(1, 1)], 1);
        Assert.Equal(1, archive.GetLastNsu(Firm));
    }

    [Fact]
    public void SoundArchiveLockedByAnotherProgramIsNotSetAside()
    {
        // Creates a valid archive and closes it before the lock is taken.
        using (AdnArchive.OpenOrRecover(ArchivePath, out _)) { }
        using var other = new SqliteConnection($"Data Source={ArchivePath};Pooling=False");
        other.Open();
        using (var hold = other.CreateCommand())
        {
            // Exclusive locking mode plus BEGIN EXCLUSIVE keeps the lock for as long as the other
            // connection stays open, which here is the rest of the test.
            hold.CommandText = "PRAGMA locking_mode = EXCLUSIVE; BEGIN EXCLUSIVE;";
            hold.ExecuteNonQuery();
        }

        // A locked but valid file surfaces as SqliteException and is not set aside as damaged.
        Assert.Throws<SqliteException>(() => AdnArchive.OpenOrRecover(ArchivePath, out _));
        Assert.Empty(Directory.GetFiles(_root, "*.corrompido-*"));
    }

    [Fact]
    public async Task SyncDecodesBatchesIntoTheArchiveAndResumesFromItsCursor()
    {
        using var archive = AdnArchive.OpenOrRecover(ArchivePath, out _);
        var note = Note(1, March, Firm, FirmName, Customer, CustomerName);
        // The first reply mixes a note, a cancellation, an item that is not base64 and an item
        // whose XML cannot be read; the second holds an April note in which Firm is the taker.
        var adn = new FakeAdn(
            Ok(Item(1, note), Item(2, Cancellation(Key(Firm, 1))),
                new AdnBatchItem(3, "não é base64!"), Item(4, "<pedido>7</pedido>")),
            Ok(Item(5, Note(2, new DateOnly(2025, 4, 1), Supplier, SupplierName, Firm, FirmName))));
        var delays = new List<TimeSpan>();

        var result = await Sync(adn, archive, delays).SyncAsync(Masked, null, CancellationToken.None);

        Assert.Equal(new SyncResult(5, 5, 2, 2, 0), result);
        // Each call asks from the last NSU already received: 0, then 4, then 5. The third call
        // gets the 204 that ends the run.
        Assert.Equal([0, 4, 5], adn.Asked);
        Assert.Equal(5, archive.GetLastNsu(Firm));
        var stored = Assert.Single(archive.Notes(Firm, 2025, 3));
        Assert.Equal((1L, Key(Firm, 1), note, NfseXml.ContentHash(note)), (stored.Nsu, stored.AccessKey, stored.Xml, stored.Sha256));
        Assert.Equal(Key(Firm, 1), Assert.Single(archive.Events(Firm)).AccessKey);
        var invalid = archive.Invalid(Firm).ToList();
        // Undecodable items are kept as invalid rather than dropped, and the cursor still moves
        // past them to 5.
        Assert.Equal([3, 4], invalid.Select(d => d.Nsu));
        Assert.Equal("<pedido>7</pedido>", invalid[1].Xml);   // o XML ilegível fica guardado como veio
        // Three calls with two pauses: one pause between consecutive calls and no retries.
        Assert.Equal(2, delays.Count);   // só a pausa entre lotes, sem nova tentativa

        // Nova rodada: pede a partir do cursor do acervo.
        adn = new FakeAdn();
        var again = await Sync(adn, archive, delays).SyncAsync(Firm, null, CancellationToken.None);
        Assert.Equal(new SyncResult(5, 0, 0, 0, 5), again);
        Assert.Equal([5], adn.Asked);
    }

    [Fact]
    public async Task SyncRetriesTransientErrorsButStopsAtRepeatedNsuOrRefusal()
    {
        using var archive = AdnArchive.OpenOrRecover(ArchivePath, out _);
        var delays = new List<TimeSpan>();

        // 429 e 5xx: tenta de novo, com espera crescente, e segue.
        var adn = new FakeAdn(Status(429), Status(503), Ok(Item(1, Note(1, March, Firm, FirmName, Customer, CustomerName))));
        var result = await Sync(adn, archive, delays).SyncAsync(Firm, null, CancellationToken.None);
        Assert.Equal(1, result.LastNsu);
        Assert.Equal([0, 0, 0, 1], adn.Asked);
        Assert.InRange(delays[0].TotalSeconds, 15 * 0.85, 15 * 1.15);
        Assert.InRange(delays[1].TotalSeconds, 30 * 0.85, 30 * 1.15);

        // Um NSU repetido recusa o lote inteiro: nada é guardado e o cursor fica.
        foreach (var items in new[] { new[] { Item(1, Cancellation(Key(Firm, 1))) },
                     [Item(2, Cancellation(Key(Firm, 1))), Item(2, Note(2, March, Firm, FirmName, Customer, CustomerName))] })
        {
            // Both cases are refused: NSU 1 is not beyond the cursor, and NSU 2 appears twice in
            // one batch.
            var repeated = new FakeAdn(Ok(items));
            await Assert.ThrowsAsync<AdnPermanentException>(() => Sync(repeated, archive, delays).SyncAsync(Firm, null, CancellationToken.None));
            Assert.Equal(1, archive.GetLastNsu(Firm));
            Assert.Empty(archive.Events(Firm));
        }

        // Um 4xx para na hora, sem nova tentativa.
        delays.Clear();
        // The 200 is never reached because a 403 stops the run after one call.
        var refused = new FakeAdn(Status(403), Status(200));
        await Assert.ThrowsAsync<AdnPermanentException>(() => Sync(refused, archive, delays).SyncAsync(Firm, null, CancellationToken.None));
        Assert.Equal([1], refused.Asked);
        Assert.Empty(delays);

        // Esgotadas as tentativas, o erro é temporário.
        var down = new FakeAdn(Status(500), Status(502), Status(504));
        // With three attempts per batch and three 5xx replies, the error is raised as temporary
        // after the third call.
        var sync = new AdnSync(down, archive, new SyncPolicy(AttemptsPerBatch: 3), (d, _) => { delays.Add(d); return Task.CompletedTask; });
        await Assert.ThrowsAsync<AdnTemporaryException>(() => sync.SyncAsync(Firm, null, CancellationToken.None));
        Assert.Equal(3, down.Asked.Count);
        Assert.Equal(1, archive.GetLastNsu(Firm));
    }

    /// <summary>
    /// The delay delegate only records the duration and returns a completed task, so the tests
    /// never actually wait.
    /// </summary>
    private static AdnSync Sync(IAdnTransport adn, AdnArchive archive, List<TimeSpan> delays) =>
        new(adn, archive, delay: (d, _) => { delays.Add(d); return Task.CompletedTask; });

    internal static AdnBatchResponse Ok(params AdnBatchItem[] items) => new(200, items);

    private static AdnBatchResponse Status(int status) => new(status, []);
}

/// O ADN de mentira: responde em ordem e, acabadas as respostas, 204 (nada novo).
internal sealed class FakeAdn(params AdnBatchResponse[] replies) : IAdnTransport
{
    public List<long> Asked { get; } = [];

    public Task<AdnBatchResponse> GetBatchAsync(long nsu, CancellationToken cancellation)
    {
        Asked.Add(nsu);
        // After the Add, Asked.Count is the 1-based number of the call, so call k gets
        // replies[k-1]; once the script is used up, every call gets 204 with no items.
        return Task.FromResult(Asked.Count <= replies.Length ? replies[Asked.Count - 1] : new AdnBatchResponse(204, []));
    }
}
