/*
 * Round-trips rows through ExcelDataFileFormat in a MemoryStream: WriteAsync or WriteSheetsAsync
 * fills the stream, then the Read helper rewinds it and collects every batch ReadAsync yields. The
 * format's localizer is built by hand from a resource-manager factory with default options and a
 * null logger, so no service container is needed. The tests cover cell types, sheet naming, and
 * batched reads with and without a header row.
 */
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using OrchardCore.DataSources.Files;

namespace OrchardCore.DataSources.Tests;

public sealed class ExcelDataFileFormatTests
{
    private readonly ExcelDataFileFormat _format = new(new StringLocalizer<ExcelDataFileFormat>(
        new ResourceManagerStringLocalizerFactory(Options.Create(new LocalizationOptions()), NullLoggerFactory.Instance)));

    [Fact]
    public async Task WritesTypedRowsAndReadsThemBackWithTheirTypes()
    {
        DataField[] fields =
        [
            new("name", "Name", DataFieldType.Text, null),
            new("age", "Age", DataFieldType.Integer, null),
            new("score", "Score", DataFieldType.Number, null),
            new("active", "Active", DataFieldType.Boolean, null),
            new("born", "Born", DataFieldType.Date, null),
            new("seen", "Seen", DataFieldType.DateTime, null),
        ];
        object[][] rows =
        [
            ["Ann", 42L, 1.5m, true, new DateTime(1990, 5, 1), new DateTime(2026, 1, 2, 3, 4, 5)],
            ["Bob", null, 2m, false, new DateTime(1991, 6, 2), new DateTime(2026, 2, 3, 4, 5, 6)],
        ];
        using var stream = new MemoryStream();

        // UseDisplayNames writes the second constructor value, such as "Name", as the header, and
        // reading with default options makes those headers the field names.
        var count = await _format.WriteAsync(stream, fields, Batches(fields, rows), new DataFileOptions { UseDisplayNames = true });
        var batches = await Read(stream, new DataFileOptions());

        Assert.Equal(2, count);
        var batch = Assert.Single(batches);
        Assert.Equal(["Name", "Age", "Score", "Active", "Born", "Seen"], batch.Fields.Select(field => field.Name));
        // Field types are read from the cells and must match the declared ones; the null age in
        // the second row comes back as null.
        Assert.Equal(fields.Select(field => field.Type), batch.Fields.Select(field => field.Type));
        Assert.Equal(rows, batch.Rows);
    }

    [Fact]
    public async Task WritesSeveralSheetsUnderNamesAWorkbookAccepts()
    {
        DataField[] fields = [new("value", "value", DataFieldType.Integer, null)];
        // Four sheets, the one at index i holding i + 1 rows, so each row count shows which sheet
        // was read.
        string[] names = ["Data", "data", "a/b:c?", null];
        var sheets = names.Select((name, index) => new DataSheet(
            name,
            fields,
            Batches(fields, Enumerable.Range(0, index + 1).Select(value => new object[] { (long)value }).ToArray()))).ToArray();
        using var stream = new MemoryStream();

        var counts = await _format.WriteSheetsAsync(stream, sheets, null);

        Assert.Equal([1L, 2L, 3L, 4L], counts);
        // Names clash ignoring case, so "data" becomes "data (2)"; each of "/", ":" and "?"
        // becomes "_"; a null name takes "Sheet" plus its position.
        string[] written = ["Data", "data (2)", "a_b_c_", "Sheet4"];
        for (var index = 0; index < written.Length; index++)
        {
            var batch = Assert.Single(await Read(stream, new DataFileOptions { SheetName = written[index] }));
            Assert.Equal(index + 1, batch.Rows.Count);
        }

        // An empty sheet list is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => _format.WriteSheetsAsync(new MemoryStream(), [], null));
    }

    [Fact]
    public async Task ReadsInBatchesWithOrWithoutAHeaderAndRefusesAMissingSheet()
    {
        DataField[] fields = [new("id", "id", DataFieldType.Integer, null), new("code", "code", DataFieldType.Text, null)];
        var rows = Enumerable.Range(1, 5).Select(id => new object[] { (long)id, "c" + id }).ToArray();
        using var stream = new MemoryStream();
        await _format.WriteAsync(stream, fields, Batches(fields, rows), new DataFileOptions { HasHeaderRow = false, SheetName = "Codes" });

        // With no header the first row is data and the columns are named Column1 and Column2;
        // BatchSize 2 over five rows yields batches of 2, 2 and 1.
        var batches = await Read(stream, new DataFileOptions { HasHeaderRow = false, BatchSize = 2 });

        Assert.Equal([2, 2, 1], batches.Select(batch => batch.Rows.Count));
        Assert.Equal(["Column1", "Column2"], batches[0].Fields.Select(field => field.Name));
        Assert.Equal(rows, batches.SelectMany(batch => batch.Rows));
        await Assert.ThrowsAsync<InvalidDataException>(() => Read(stream, new DataFileOptions { SheetName = "Missing" }));
    }

    private static IAsyncEnumerable<DataBatch> Batches(IReadOnlyList<DataField> fields, object[][] rows)
        => new[] { new DataBatch(fields, rows) }.ToAsyncEnumerable();

    private async Task<List<DataBatch>> Read(MemoryStream stream, DataFileOptions options)
    {
        // Writing leaves the position at the end, so each read rewinds first; one stream is read
        // several times.
        stream.Position = 0;
        return await _format.ReadAsync(stream, options).ToListAsync();
    }
}
