// Does what a caller of the library does: builds a few orders, runs each operation on them with a
// memory limit small enough to spill, writes and reads a workbook, and calls catalog functions.
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using OrchardCore.DataSources;
using OrchardCore.DataSources.Expressions;
using OrchardCore.DataSources.Files;
using OrchardCore.DataSources.Operations;

// The spill folder and the default workbook share this folder under the system temporary path; a
// first command-line argument replaces only the workbook path.
var temporaryDirectory = Path.Combine(Path.GetTempPath(), "OrchardCore.DataSources.Example");
var path = args.Length > 0 ? args[0] : Path.Combine(temporaryDirectory, "example.xlsx");

// 1 KiB holds only a few rows, so the operations below spill to files.
var options = new DataSpillOptions(Path.Combine(temporaryDirectory, "spill"), memoryLimit: 1024);

// Customer, product, quantity, price, date.
object[][] orders =
[
    ["Alice", "Tea", 3L, 4.50m, new DateTime(2026, 1, 12)],
    ["Bob", "Coffee", 1L, 7.25m, new DateTime(2026, 2, 3)],
    ["Alice", "Cocoa", 2L, 5.00m, new DateTime(2026, 2, 18)],
    ["Carol", "Tea", 5L, 4.50m, new DateTime(2026, 3, 9)],
    ["Bob", "Tea", 4L, 4.50m, new DateTime(2026, 3, 21)],
    ["Alice", "Coffee", 1L, 7.25m, new DateTime(2026, 4, 2)],
];

// Carol is missing, so the left join leaves her city empty.
object[][] customers =
[
    ["Alice", "Lyon"],
    ["Bob", "Paris"],
];

// Compares rows on column 4, the order date, with the flag set, which the title below prints as
// newest first.
var newestFirst = DataSorter.CreateComparer([(4, true)]);
Print("Orders, newest first", await DataSorter.SortAsync(orders.ToAsyncEnumerable(), newestFirst, options).ToListAsync());

// Keys on column 0 with case kept, so each customer keeps one whole order row: Alice, Bob and
// Carol give three rows.
Print("Customers", await DataDistinct.DistinctAsync(orders.ToAsyncEnumerable(), [0], ignoreCase: false, options).ToListAsync());

// The key is column 0; the Count over column -1 counts each order row, and the Sum adds column 2,
// the quantity, as decimals: Alice 3 orders and 3+2+1=6, Bob 2 and 1+4=5, Carol 1 and 5.
var totals = await DataAggregator.AggregateAsync(
    orders.ToAsyncEnumerable(),
    [0],
    [new DataMeasure(DataAggregate.Count, -1), new DataMeasure(DataAggregate.Sum, 2)],
    options).ToListAsync();
// The totals stay in a list because they are printed here and written to the workbook below.
Print("Orders and quantity per customer", totals);

// Matches column 0 of each side; the widths give the number of cells in an order row and in a
// customer row.
Print("Orders with their customer's city", await DataJoin.JoinAsync(
    orders.ToAsyncEnumerable(),
    customers.ToAsyncEnumerable(),
    leftWidth: 5,
    rightWidth: 2,
    [0],
    [0],
    DataJoinType.Left,
    ignoreCase: false,
    options).ToListAsync());

// Month gives the first day of the order's month, which ToText prints as a date without a time of
// day.
Print("Order months", orders.Select(order => new[] { order[0], DataFieldTransforms.Apply(DataFieldTransform.Month, order[4]) }));

// The localizer comes from the resources of the library, and falls back to the texts as written.
var localizerFactory = new ResourceManagerStringLocalizerFactory(Options.Create(new LocalizationOptions()), NullLoggerFactory.Instance);
// The format turns its own texts through this localizer.
var format = new ExcelDataFileFormat(new StringLocalizer<ExcelDataFileFormat>(localizerFactory));

// Each type follows the values in the rows: the quantities are longs, the prices decimals and the
// dates DateTime values.
DataField[] orderFields =
[
    new("Customer", "Customer", DataFieldType.Text, null),
    new("Product", "Product", DataFieldType.Text, null),
    new("Quantity", "Quantity", DataFieldType.Integer, null),
    new("Price", "Price", DataFieldType.Number, null),
    new("Date", "Date", DataFieldType.Date, null),
];

// Quantity is a Number, not an Integer, because Sum yields a decimal.
DataField[] totalFields =
[
    new("Customer", "Customer", DataFieldType.Text, null),
    new("Orders", "Orders", DataFieldType.Integer, null),
    new("Quantity", "Quantity", DataFieldType.Number, null),
];

// GetFullPath matters when the path is a bare file name: GetDirectoryName would then give an empty
// string, which CreateDirectory rejects.
Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
await using (var stream = File.Create(path))
{
    // The counts come back in the order of the sheets, here 6 orders and 3 totals.
    var counts = await format.WriteSheetsAsync(
        stream,
        [
            new DataSheet("Orders", orderFields, new[] { new DataBatch(orderFields, orders) }.ToAsyncEnumerable()),
            new DataSheet("Totals", totalFields, new[] { new DataBatch(totalFields, totals) }.ToAsyncEnumerable()),
        ],
        new DataFileOptions());

    Console.WriteLine($"Wrote {path}: {counts[0]} orders, {counts[1]} totals");
}

await using (var stream = File.OpenRead(path))
{
    // Only the sheet named Totals is read, in batches of up to the default 1000 rows.
    await foreach (var batch in format.ReadAsync(stream, new DataFileOptions { SheetName = "Totals" }))
    {
        // These types are inferred from the cells, so they can differ from the types the sheet was
        // written with.
        Console.WriteLine("Totals sheet: " + string.Join(", ", batch.Fields.Select(field => $"{field.Name} ({field.Type})")));
        Print("Totals read back", batch.Rows);
    }
}

Console.WriteLine();
Console.WriteLine("Functions:");
foreach (var function in ExpressionFunctionCatalog.BuiltIn.Functions)
{
    Console.WriteLine($"  {function.Category}: {function.Name}");
}

// Find ignores case and gives null for an unknown name; UPPER comes from the Upper field
// transform.
var upper = ExpressionFunctionCatalog.BuiltIn.Find("UPPER");
Console.WriteLine($"UPPER(\"alice\") = {upper.Invoke(["alice"])}");

var sum = ExpressionFunctionCatalog.BuiltIn.Find("SUM");
// SUM runs a fresh accumulator over the six quantities, 3+1+2+5+4+1, and gives the decimal 16.
Console.WriteLine($"SUM(quantity) = {DataValues.ToText(sum.Aggregate(orders.Select(order => order[2])))}");

// ToText gives null for a null value, so Print writes the word null in its place.
static void Print(string title, IEnumerable<object[]> rows)
{
    Console.WriteLine();
    Console.WriteLine(title + ":");
    foreach (var row in rows)
    {
        Console.WriteLine("  " + string.Join(", ", row.Select(value => DataValues.ToText(value) ?? "null")));
    }
}
