/*
 * Reads and writes .xlsx workbooks: the writer builds the zip package part by part with XmlWriter,
 * and the reader walks one worksheet through the Open XML SDK. WriteSheetsAsync names the sheets.
 * It then writes the content types, relationships, workbook and stylesheet parts, and streams each
 * sheet's batches into its own worksheet part, counting rows. The order of the stylesheet's cell
 * formats, the constants that index them, and the sheet relationship ids must stay in step across
 * those parts. ReadAsync turns each row into raw values, classifying numbers by the cell's number
 * format. It takes an optional header, infers field types from the first batch and coerces every
 * batch to them.
 */
using System.Buffers;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.Extensions.Localization;
using OrchardCore.Localization;

namespace OrchardCore.DataSources.Files;

/// <summary>
/// The Excel workbook format (<c>.xlsx</c>).
/// </summary>
public sealed class ExcelDataFileFormat : IDataWorkbookFormat
{
    public const string FormatName = "xlsx";

    // The indexes of the cell formats in the stylesheet the writer produces.
    private const string IntegerStyle = "1";
    private const string DateStyle = "2";
    private const string DateTimeStyle = "3";
    private const string HeaderStyle = "4";

    // The maximum length of a cell's text and of a sheet name.
    private const int MaxCellText = 32767;
    private const int MaxSheetName = 31;

    // A worksheet holds at most 1,048,576 rows per the OOXML specification.
    private const int MaxWorksheetRows = 1048576;

    // A worksheet holds at most 16,384 columns ("A" to "XFD") per the OOXML specification.
    private const int MaxWorksheetColumns = 16384;

    /// <summary>
    /// XML namespaces of the hand-written parts; the relationships namespace also prefixes each
    /// relationship's Type value.
    /// </summary>
    private const string SpreadsheetNamespace = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string RelationshipsNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string PackageRelationshipsNamespace = "http://schemas.openxmlformats.org/package/2006/relationships";
    private const string ContentTypesNamespace = "http://schemas.openxmlformats.org/package/2006/content-types";

    private readonly IStringLocalizer S;

    public ExcelDataFileFormat(IStringLocalizer<ExcelDataFileFormat> localizer)
    {
        S = localizer;
    }

    public static LocalizationSource DisplayName { get; }
        = LocalizationSource.Create<ExcelDataFileFormat>("Excel workbook");

    public static string Name => FormatName;

    public static string Extension => ".xlsx";

    public static string ContentType => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

    /// <summary>
    /// Writes a single sheet through WriteSheetsAsync and returns its row count. The sheet is named
    /// from options.SheetName; options may be null here, and the sheet then falls back to the name
    /// Sheet1.
    /// </summary>
    public async Task<long> WriteAsync(
        Stream stream,
        IReadOnlyList<DataField> fields,
        IAsyncEnumerable<DataBatch> batches,
        DataFileOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(fields);
        ArgumentNullException.ThrowIfNull(batches);

        var counts = await WriteSheetsAsync(
            stream,
            [new DataSheet(options?.SheetName, fields, batches)],
            options,
            cancellationToken);

        return counts[0];
    }

    /// <summary>
    /// Validates the whole list before anything is written, so an empty list or a null sheet leaves
    /// the stream untouched. Returns one data row count per sheet, in the order given, not counting
    /// header rows.
    /// </summary>
    public async Task<IReadOnlyList<long>> WriteSheetsAsync(
        Stream stream,
        IReadOnlyList<DataSheet> sheets,
        DataFileOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(sheets);

        if (sheets.Count == 0)
        {
            throw new ArgumentException("A workbook needs at least one sheet.", nameof(sheets));
        }

        if (sheets.Any(sheet => sheet == null))
        {
            throw new ArgumentException("The sheets can't be null.", nameof(sheets));
        }

        options ??= new DataFileOptions();

        // Names are settled up front because workbook.xml, written before any worksheet, lists
        // them all.
        var names = SheetNames(sheets);
        var counts = new long[sheets.Count];

        // An .xlsx file is a zip of XML parts.
        await using (var archive = await ZipArchive.CreateAsync(
            stream,
            ZipArchiveMode.Create,
            leaveOpen: true,
            entryNameEncoding: null,
            cancellationToken))
        {
            // The parts that list sheets use the same index-based paths and rId values as
            // WorksheetPath and RelationshipId, so sheet i is stored in sheetN.xml with N = i + 1.
            await WritePartAsync(archive, "[Content_Types].xml", writer => WriteContentTypesAsync(writer, sheets.Count), cancellationToken);
            await WritePartAsync(archive, "_rels/.rels", WritePackageRelationshipsAsync, cancellationToken);
            await WritePartAsync(archive, "xl/workbook.xml", writer => WriteWorkbookAsync(writer, names), cancellationToken);
            await WritePartAsync(archive, "xl/_rels/workbook.xml.rels", writer => WriteWorkbookRelationshipsAsync(writer, sheets.Count), cancellationToken);
            await WritePartAsync(archive, "xl/styles.xml", WriteStylesheetAsync, cancellationToken);

            for (var i = 0; i < sheets.Count; i++)
            {
                var sheet = sheets[i];
                var name = names[i];
                // WritePartAsync only takes a Func<XmlWriter, Task>, so the worksheet's row count
                // comes back through this captured local.
                var count = 0L;

                await WritePartAsync(
                    archive,
                    WorksheetPath(i),
                    async writer => count = await WriteWorksheetAsync(writer, sheet, name, options, cancellationToken),
                    cancellationToken);

                counts[i] = count;
            }
        }

        // Runs after the archive is disposed, which is when the zip's central directory is
        // written; leaveOpen keeps the caller's stream usable for this flush.
        await stream.FlushAsync(cancellationToken);

        return counts;
    }

    /// <summary>
    /// Streams one worksheet as batches of at most BatchSize rows, with a minimum of 1. Field names
    /// and types are settled from the header and the first full batch, or from all rows when fewer
    /// arrive, and later batches reuse them.
    /// </summary>
    public async IAsyncEnumerable<DataBatch> ReadAsync(
        Stream stream,
        DataFileOptions options,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);

        options ??= new DataFileOptions();
        var batchSize = Math.Max(1, options.BatchSize);

        // As this is an iterator, nothing is opened until enumeration starts; the document and
        // reader are disposed when enumeration ends.
        using var document = SpreadsheetDocument.Open(stream, isEditable: false);

        if (document.WorkbookPart is not WorkbookPart workbookPart)
        {
            throw new InvalidDataException(S["The file is not an Excel workbook."]);
        }

        var sheets = workbookPart.Workbook.Sheets?.Elements<Sheet>().ToList() ?? [];
        // With no sheet name the first sheet in workbook order is read; otherwise the trimmed name
        // is matched without regard to case.
        var sheet = string.IsNullOrWhiteSpace(options.SheetName)
            ? sheets.FirstOrDefault()
            : sheets.FirstOrDefault(item => string.Equals(item.Name?.Value, options.SheetName.Trim(), StringComparison.OrdinalIgnoreCase));

        // A workbook without sheets, or without a sheet of the given name, ends here; in the first
        // case with no name given, the message shows an empty name.
        var relationshipId = sheet?.Id?.Value;
        if (relationshipId == null)
        {
            throw new InvalidDataException(S["The workbook has no worksheet named '{0}'.", options.SheetName ?? string.Empty]);
        }

        var worksheetPart = (WorksheetPart)workbookPart.GetPartById(relationshipId);

        // Cells refer to shared strings by position, so the table is loaded whole into an array;
        // InnerText joins the text of an item's rich-text runs.
        var sharedStrings = workbookPart.SharedStringTablePart?.SharedStringTable?
            .Elements<SharedStringItem>().Select(item => item.InnerText).ToArray() ?? [];

        // One StyleKind per cell format, indexed by a cell's s attribute.
        var styles = ReadStyleKinds(workbookPart.WorkbookStylesPart?.Stylesheet);

        IReadOnlyList<DataField> fields = null;
        List<string> header = null;
        var rows = new List<object[]>(batchSize);
        var emitted = false;

        // OpenXmlReader walks the worksheet XML forward, so only the current row is loaded as an
        // element instead of the whole sheet.
        using var reader = OpenXmlReader.Create(worksheetPart);

        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Only row start elements matter; the cells are read from the loaded row.
            if (reader.ElementType != typeof(Row) || !reader.IsStartElement)
            {
                continue;
            }

            // A row counts as empty when every cell reads as null: missing, empty text, an error,
            // or an unparsable date. Such a row is skipped before it could become the header.
            var values = ReadRow((Row)reader.LoadCurrentElement(), sharedStrings, styles);
            if (values.All(value => value == null))
            {
                // A fully empty row.
                continue;
            }

            // The first non-empty row becomes the header; its values are turned to text, and empty
            // cells give null names.
            if (header == null && options.HasHeaderRow)
            {
                header = values.Select(value => value == null ? null : DataValues.ToText(value)).ToList();
                continue;
            }

            rows.Add(values);

            if (rows.Count < batchSize)
            {
                continue;
            }

            // Fields are fixed by the first full batch. A column that is numeric in the first
            // batchSize rows keeps the number type, and values in later batches are coerced to it
            // by DataValues.Coerce.
            fields ??= InferFields(header, rows);
            yield return new DataBatch(fields, Coerce(fields, rows));
            emitted = true;
            rows = new List<object[]>(batchSize);
        }

        // With no data rows at all, one empty batch is still yielded carrying the header's fields,
        // or none, so a sheet with only a header still reports its columns.
        if (rows.Count > 0 || !emitted)
        {
            fields ??= InferFields(header, rows);
            yield return new DataBatch(fields, Coerce(fields, rows));
        }
    }

    /// <summary>
    /// The column count comes from the header when there is one, so longer data rows are cut to it;
    /// without a header it is the widest row read. Each column's type comes from the kinds of its
    /// non-null values: a column holding 3L and 2.5m passes Integer and Number to
    /// DataFileValues.InferType.
    /// </summary>
    private static DataField[] InferFields(List<string> header, List<object[]> rows)
    {
        var count = header?.Count ?? (rows.Count == 0 ? 0 : rows.Max(row => row.Length));

        var names = DataFileValues.UniqueNames(Enumerable.Range(0, count).Select(index => header?[index]));

        return names.Select((name, index) => new DataField(
            name,
            name,
            DataFileValues.InferType(rows
                .Where(row => index < row.Length && row[index] != null)
                .Select(row => TypeOf(row[index]))),
            null)).ToArray();
    }

    /// <summary>
    /// Every output row has exactly fields.Count slots: short rows are padded with null and extra
    /// cells dropped. An ExcelDate is unwrapped to its DateTime before coercion.
    /// </summary>
    private static List<object[]> Coerce(IReadOnlyList<DataField> fields, List<object[]> rows)
    {
        var batch = new List<object[]>(rows.Count);

        foreach (var row in rows)
        {
            var values = new object[fields.Count];
            for (var i = 0; i < values.Length && i < row.Length; i++)
            {
                values[i] = row[i] switch
                {
                    null => null,
                    ExcelDate date => DataValues.Coerce(date.Value, fields[i].Type),
                    var value => DataValues.Coerce(value, fields[i].Type),
                };
            }

            batch.Add(values);
        }

        return batch;
    }

    /// <summary>
    /// Maps a raw cell value to the field type it suggests; strings and anything unrecognized count
    /// as Text.
    /// </summary>
    private static DataFieldType TypeOf(object value) => value switch
    {
        ExcelDate date => date.HasTime ? DataFieldType.DateTime : DataFieldType.Date,
        long => DataFieldType.Integer,
        decimal => DataFieldType.Number,
        bool => DataFieldType.Boolean,
        _ => DataFieldType.Text,
    };

    /// <summary>
    /// Returns the row's values by zero-based column, ending at the last cell element present:
    /// cells "A1" and "C1" give [a, null, c].
    /// </summary>
    private static object[] ReadRow(Row row, string[] sharedStrings, IReadOnlyList<StyleKind> styles)
    {
        var values = new List<object>();

        // Cell references can be sparse "AB3" style; pad the gaps with empty cells.
        var index = 0;

        foreach (var cell in row.Elements<Cell>())
        {
            // A cell without a usable reference goes right after the previous one, which is how
            // the writer's cells, which carry no reference, are placed.
            var column = ColumnIndex(cell.CellReference?.Value) ?? index;

            while (values.Count < column)
            {
                values.Add(null);
            }

            values.Add(ReadCell(cell, sharedStrings, styles));

            index = column + 1;
        }

        return values.ToArray();
    }

    /// <summary>
    /// Decodes one cell by its t attribute first, and untyped or numeric cells by their number
    /// format. Empty strings become null, so an empty text cell and a missing cell look the same.
    /// </summary>
    private static object ReadCell(Cell cell, string[] sharedStrings, IReadOnlyList<StyleKind> styles)
    {
        var text = cell.CellValue?.Text;
        var type = cell.DataType?.Value;

        if (type == CellValues.InlineString)
        {
            return EmptyToNull(cell.InlineString?.InnerText);
        }

        if (type == CellValues.SharedString)
        {
            // An index that doesn't parse or falls outside the shared string table gives null
            // instead of an exception.
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index)
                && index >= 0 && index < sharedStrings.Length
                    ? EmptyToNull(sharedStrings[index]) : null;
        }

        if (type == CellValues.String)
        {
            return EmptyToNull(text);
        }

        if (type == CellValues.Boolean)
        {
            // Accepts 1 as well as the word true in any case; anything else, 0 included, is false.
            return text == "1" || string.Equals(text, bool.TrueString, StringComparison.OrdinalIgnoreCase);
        }

        // Error cells and cells with no value text read as empty.
        if (type == CellValues.Error || string.IsNullOrEmpty(text))
        {
            return null;
        }

        // A t="d" cell holds ISO 8601 text instead of a serial; a nonzero time of day marks it as
        // a date-time.
        if (type == CellValues.Date)
        {
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                ? new ExcelDate(date, HasTime: date.TimeOfDay != TimeSpan.Zero) : null;
        }

        // A date or a number. Numbers in a worksheet can carry a custom number
        // format, which is why the format of the cell matters.
        var style = cell.StyleIndex?.Value is { } styleIndex && styleIndex < (uint)styles.Count
            ? styles[(int)styleIndex] : StyleKind.General;

        // Style indexes past the end of the format list fell back to General above.
        switch (style)
        {
            case StyleKind.Date:
            case StyleKind.DateTime:
                // Date-styled cells hold OLE Automation serials: the whole part counts days and
                // the fraction is the time of day.
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial))
                {
                    return null;
                }

                DateTime date;
                try
                {
                    // FromOADate throws ArgumentException for serials outside the range DateTime
                    // can hold; such a cell reads as empty.
                    date = DateTime.FromOADate(serial);
                }
                catch (ArgumentException)
                {
                    return null;
                }

                // The time flag comes from the format, not the value, so a whole serial under a
                // date-time format still counts as a date-time.
                return new ExcelDate(date, HasTime: style == StyleKind.DateTime);

            default:
                // Untyped text that isn't a number is kept as a string.
                if (!decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                {
                    return text;
                }

                // Under an integer format only a whole value within long's range becomes long: 42
                // gives 42L, while 42.5 stays decimal.
                if (style == StyleKind.Integer
                    && decimal.Truncate(number) == number
                    && number >= long.MinValue && number <= long.MaxValue)
                {
                    return (long)number;
                }

                return number;
        }
    }

    // The zero-based column of a reference: "AB3" is 27; the number is not part of the column.
    private static int? ColumnIndex(string reference)
    {
        if (string.IsNullOrEmpty(reference))
        {
            return null;
        }

        // Base 26 with no zero digit: for "AB3", A gives 1, B gives 1 * 26 + 2 = 28, the digit
        // ends the loop, and 28 - 1 = 27 is returned.
        var column = 0;
        var letters = 0;

        foreach (var letter in reference)
        {
            if (!char.IsLetter(letter))
            {
                break;
            }

            column = column * 26 + (char.ToUpperInvariant(letter) - 'A' + 1);
            letters++;

            // Stops once past column XFD, so a long run of letters can't overflow int; the caller
            // then places the cell sequentially.
            if (column > MaxWorksheetColumns)
            {
                return null;
            }
        }

        // A reference that starts with a digit has no column.
        return letters == 0 ? null : column - 1;
    }

    /// <summary>
    /// Maps each cellXfs entry, in order, to a StyleKind so a cell's s attribute indexes straight
    /// into the result. A missing numFmtId counts as 0, which is General. Custom codes are looked
    /// up by their numFmtId.
    /// </summary>
    private static StyleKind[] ReadStyleKinds(Stylesheet stylesheet)
    {
        if (stylesheet?.CellFormats == null)
        {
            return [];
        }

        var customFormats = stylesheet.NumberingFormats?.Elements<NumberingFormat>()
            .Where(format => format.NumberFormatId?.Value != null && format.FormatCode?.Value != null)
            .ToDictionary(format => format.NumberFormatId.Value, format => format.FormatCode?.Value ?? string.Empty)
            ?? [];

        return stylesheet.CellFormats.Elements<CellFormat>()
            .Select(format => KindOf(format.NumberFormatId?.Value ?? 0, customFormats))
            .ToArray();
    }

    // http://www.ecma-international.org/publications/standards/Ecma-376.htm, sections
    // 18.8.30 and 18.8.31: the built-in formats of number 14 to 22 and 45 to 47, and
    // the custom formats, which are recognized by their codes.
    private static StyleKind KindOf(uint numberFormatId, Dictionary<uint, string> customFormats)
    {
        // Built-ins 1 and 3 are the whole-number codes 0 and #,##0, the same codes the custom
        // check at the end accepts.
        if (numberFormatId is 1 or 3)
        {
            return StyleKind.Integer;
        }

        if (numberFormatId is >= 14 and <= 17)
        {
            return StyleKind.Date;
        }

        // Built-ins 18 to 21 and 45 to 47 show only a time; they still read as DateTime, keeping
        // the fraction as the time of day.
        if (numberFormatId is >= 18 and <= 22 or >= 45 and <= 47)
        {
            return StyleKind.DateTime;
        }

        // An id that is neither built-in here nor found among the custom formats, or one whose
        // code is empty, is General.
        if (!customFormats.TryGetValue(numberFormatId, out var format) || string.IsNullOrEmpty(format))
        {
            return StyleKind.General;
        }

        // Strip the quoted text and the conditions between square brackets, then judge
        // by the tokens left. A format like "dd.mm.yyyy\ h:mm" is a date, one like
        // "[Red]0.00€" is a plain number.
        var code = new StringBuilder();
        var quoted = false;
        var bracketed = false;

        foreach (var character in format)
        {
            // Quoted literals may hold any letters, so they're skipped. Brackets toggle only
            // outside quotes, which drops colors and conditions such as [Red] or [<100].
            if (character == '"')
            {
                quoted = !quoted;
            }
            else if (!quoted && character == '[')
            {
                bracketed = true;
            }
            else if (!quoted && character == ']')
            {
                bracketed = false;
            }
            else if (!quoted && !bracketed)
            {
                code.Append(char.ToLowerInvariant(character));
            }
        }

        var pattern = code.ToString();
        // && binds tighter than ||, so m counts as a date token only when no h or s is present:
        // "mm:ss" reads as a time, while "mmm" reads as a date.
        var hasDate = pattern.Contains('y') || pattern.Contains('d') || pattern.Contains('m') && !pattern.Contains('h') && !pattern.Contains('s');
        var hasTime = pattern.Contains('h') || pattern.Contains('s');

        if (hasDate || hasTime)
        {
            return hasTime ? StyleKind.DateTime : StyleKind.Date;
        }

        // Only the exact codes 0 and #,##0 are integers; "0.00" and anything with a suffix stay
        // General.
        return pattern is "0" or "#,##0" ? StyleKind.Integer : StyleKind.General;
    }

    /// <summary>
    /// Tells ReadCell how to read a numeric cell. General reads as decimal, Integer reads as long
    /// when whole, and Date and DateTime read as serial dates.
    /// </summary>
    private enum StyleKind
    {
        General,
        Integer,
        Date,
        DateTime,
    }

    /// <summary>
    /// A date read from a cell, with a flag for whether it shows a time; TypeOf uses the flag, and
    /// Coerce unwraps Value.
    /// </summary>
    private sealed record ExcelDate(DateTime Value, bool HasTime);

    // The writer builds the parts of the package by hand and streams the rows into
    // the worksheet parts.

    private static async Task WritePartAsync(ZipArchive archive, string path, Func<XmlWriter, Task> write, CancellationToken cancellationToken)
    {
        // Each part is its own zip entry. The callback writes only the root element, while the XML
        // declaration and the document end are added around it.
        var entry = archive.CreateEntry(path, CompressionLevel.Optimal);
        await using var entryStream = await entry.OpenAsync(cancellationToken);
        // Writes UTF-8 without a byte order mark. CloseOutput false leaves the entry stream to its
        // own await using. Entitize writes carriage returns in text as character references, so
        // readers that normalize line ends keep them.
        var writer = XmlWriter.Create(entryStream, new XmlWriterSettings
        {
            Async = true,
            Encoding = new UTF8Encoding(false),
            CloseOutput = false,
            NewLineHandling = NewLineHandling.Entitize,
        });
        await using (writer)
        {
            // Passing true writes standalone="yes" in the declaration.
            await writer.WriteStartDocumentAsync(true);
            await write(writer);
            await writer.WriteEndDocumentAsync();
            await writer.FlushAsync();
        }
    }

    /// <summary>
    /// Index 0 gives sheet1.xml; the content types, the workbook relationships and the writer loop
    /// all use this numbering.
    /// </summary>
    private static string WorksheetPath(int index) =>
        "xl/worksheets/sheet" + (index + 1).ToString(CultureInfo.InvariantCulture) + ".xml";

    /// <summary>
    /// rId1 to rIdN go to the sheets in order, and the styles relationship takes the next one,
    /// rId(N+1), so the ids never collide.
    /// </summary>
    private static string RelationshipId(int index) =>
        "rId" + (index + 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Declares a content type for each part: defaults for .rels and .xml, and overrides for the
    /// workbook, the styles and each worksheet. Override part names carry a leading slash.
    /// </summary>
    private static async Task WriteContentTypesAsync(XmlWriter writer, int sheetCount)
    {
        await writer.WriteStartElementAsync(null, "Types", ContentTypesNamespace);

        await WriteContentTypeAsync(writer, "Default", "Extension", "rels", "application/vnd.openxmlformats-package.relationships+xml");
        await WriteContentTypeAsync(writer, "Default", "Extension", "xml", "application/xml");
        await WriteContentTypeAsync(writer, "Override", "PartName", "/xl/workbook.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml");
        await WriteContentTypeAsync(writer, "Override", "PartName", "/xl/styles.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml");

        for (var i = 0; i < sheetCount; i++)
        {
            await WriteContentTypeAsync(writer, "Override", "PartName", "/" + WorksheetPath(i),
                "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml");
        }

        await writer.WriteEndElementAsync();
    }

    private static async Task WriteContentTypeAsync(XmlWriter writer, string element, string attribute, string value, string contentType)
    {
        await writer.WriteStartElementAsync(null, element, ContentTypesNamespace);
        await writer.WriteAttributeStringAsync(null, attribute, null, value);
        await writer.WriteAttributeStringAsync(null, "ContentType", null, contentType);
        await writer.WriteEndElementAsync();
    }

    /// <summary>
    /// The package-level relationship tells readers where the workbook part is.
    /// </summary>
    private static async Task WritePackageRelationshipsAsync(XmlWriter writer)
    {
        await writer.WriteStartElementAsync(null, "Relationships", PackageRelationshipsNamespace);
        await WriteRelationshipAsync(writer, "rId1", "officeDocument", "xl/workbook.xml");
        await writer.WriteEndElementAsync();
    }

    /// <summary>
    /// Targets are relative to xl/, where workbook.xml sits, and the ids match the r:id values
    /// WriteWorkbookAsync writes.
    /// </summary>
    private static async Task WriteWorkbookRelationshipsAsync(XmlWriter writer, int sheetCount)
    {
        await writer.WriteStartElementAsync(null, "Relationships", PackageRelationshipsNamespace);

        for (var i = 0; i < sheetCount; i++)
        {
            await WriteRelationshipAsync(writer, RelationshipId(i), "worksheet", "worksheets/sheet" + (i + 1).ToString(CultureInfo.InvariantCulture) + ".xml");
        }

        await WriteRelationshipAsync(writer, RelationshipId(sheetCount), "styles", "styles.xml");
        await writer.WriteEndElementAsync();
    }

    private static async Task WriteRelationshipAsync(XmlWriter writer, string id, string type, string target)
    {
        await writer.WriteStartElementAsync(null, "Relationship", PackageRelationshipsNamespace);
        await writer.WriteAttributeStringAsync(null, "Id", null, id);
        await writer.WriteAttributeStringAsync(null, "Type", null, RelationshipsNamespace + "/" + type);
        await writer.WriteAttributeStringAsync(null, "Target", null, target);
        await writer.WriteEndElementAsync();
    }

    /// <summary>
    /// Lists the sheets in order with 1-based sheetId values. Each r:id links its sheet through
    /// workbook.xml.rels to its worksheet part, and the xmlns:r declaration on the root lets those
    /// attributes use the r prefix.
    /// </summary>
    private static async Task WriteWorkbookAsync(XmlWriter writer, string[] names)
    {
        await writer.WriteStartElementAsync(null, "workbook", SpreadsheetNamespace);
        await writer.WriteAttributeStringAsync("xmlns", "r", null, RelationshipsNamespace);
        await writer.WriteStartElementAsync(null, "sheets", SpreadsheetNamespace);

        for (var i = 0; i < names.Length; i++)
        {
            await writer.WriteStartElementAsync(null, "sheet", SpreadsheetNamespace);
            await writer.WriteAttributeStringAsync(null, "name", null, names[i]);
            await writer.WriteAttributeStringAsync(null, "sheetId", null, (i + 1).ToString(CultureInfo.InvariantCulture));
            await writer.WriteAttributeStringAsync("r", "id", RelationshipsNamespace, RelationshipId(i));
            await writer.WriteEndElementAsync();
        }

        await writer.WriteEndElementAsync();
        await writer.WriteEndElementAsync();
    }

    /// <summary>
    /// Writes a fixed stylesheet. IntegerStyle, DateStyle, DateTimeStyle and HeaderStyle index the
    /// cellXfs entries by position, so reordering them changes the format of every written cell.
    /// </summary>
    private static async Task WriteStylesheetAsync(XmlWriter writer)
    {
        await writer.WriteStartElementAsync(null, "styleSheet", SpreadsheetNamespace);

        // Two fonts, two fills and a single empty border.
        await writer.WriteStartElementAsync(null, "fonts", SpreadsheetNamespace);
        await writer.WriteAttributeStringAsync(null, "count", null, "2");
        await WriteFontAsync(writer, bold: false);
        await WriteFontAsync(writer, bold: true);
        await writer.WriteEndElementAsync();

        await writer.WriteStartElementAsync(null, "fills", SpreadsheetNamespace);
        await writer.WriteAttributeStringAsync(null, "count", null, "2");
        foreach (var pattern in new[] { "none", "gray125" })
        {
            await writer.WriteStartElementAsync(null, "fill", SpreadsheetNamespace);
            await writer.WriteStartElementAsync(null, "patternFill", SpreadsheetNamespace);
            await writer.WriteAttributeStringAsync(null, "patternType", null, pattern);
            await writer.WriteEndElementAsync();
            await writer.WriteEndElementAsync();
        }
        await writer.WriteEndElementAsync();

        await writer.WriteStartElementAsync(null, "borders", SpreadsheetNamespace);
        await writer.WriteAttributeStringAsync(null, "count", null, "1");
        await writer.WriteStartElementAsync(null, "border", SpreadsheetNamespace);
        foreach (var edge in new[] { "left", "right", "top", "bottom", "diagonal" })
        {
            await writer.WriteStartElementAsync(null, edge, SpreadsheetNamespace);
            await writer.WriteEndElementAsync();
        }
        await writer.WriteEndElementAsync();
        await writer.WriteEndElementAsync();

        // One base cell style and one cell format per kind of cell. A date is a serial
        // number with a built-in date number format.
        await writer.WriteStartElementAsync(null, "cellStyleXfs", SpreadsheetNamespace);
        await writer.WriteAttributeStringAsync(null, "count", null, "1");
        await WriteCellFormatAsync(writer, "0", "0", isStyleFormat: true);
        await writer.WriteEndElementAsync();

        await writer.WriteStartElementAsync(null, "cellXfs", SpreadsheetNamespace);
        // When read back, KindOf maps format 1 to Integer, 14 to Date and 22 to DateTime, so
        // written integers, dates and date-times return with their types; Number cells carry no
        // style and read back as decimal.
        await writer.WriteAttributeStringAsync(null, "count", null, "5");
        await WriteCellFormatAsync(writer, "0", "0");   // general
        await WriteCellFormatAsync(writer, "1", "0");   // integer (IntegerStyle)
        await WriteCellFormatAsync(writer, "14", "0");  // date (DateStyle)
        await WriteCellFormatAsync(writer, "22", "0");  // date and time (DateTimeStyle)
        await WriteCellFormatAsync(writer, "0", "1");   // bold header (HeaderStyle)
        await writer.WriteEndElementAsync();

        await writer.WriteStartElementAsync(null, "cellStyles", SpreadsheetNamespace);
        await writer.WriteAttributeStringAsync(null, "count", null, "1");
        await writer.WriteStartElementAsync(null, "cellStyle", SpreadsheetNamespace);
        await writer.WriteAttributeStringAsync(null, "name", null, "Normal");
        await writer.WriteAttributeStringAsync(null, "xfId", null, "0");
        await writer.WriteAttributeStringAsync(null, "builtinId", null, "0");
        await writer.WriteEndElementAsync();
        await writer.WriteEndElementAsync();

        await writer.WriteEndElementAsync();
    }

    /// <summary>
    /// Font 0 is the regular font and font 1 the bold one that the header format uses.
    /// </summary>
    private static async Task WriteFontAsync(XmlWriter writer, bool bold)
    {
        await writer.WriteStartElementAsync(null, "font", SpreadsheetNamespace);
        if (bold)
        {
            await writer.WriteStartElementAsync(null, "b", SpreadsheetNamespace);
            await writer.WriteEndElementAsync();
        }
        await writer.WriteStartElementAsync(null, "sz", SpreadsheetNamespace);
        await writer.WriteAttributeStringAsync(null, "val", null, "11");
        await writer.WriteEndElementAsync();
        await writer.WriteStartElementAsync(null, "name", SpreadsheetNamespace);
        await writer.WriteAttributeStringAsync(null, "val", null, "Calibri");
        await writer.WriteEndElementAsync();
        await writer.WriteStartElementAsync(null, "family", SpreadsheetNamespace);
        await writer.WriteAttributeStringAsync(null, "val", null, "2");
        await writer.WriteEndElementAsync();
        await writer.WriteEndElementAsync();
    }

    /// <summary>
    /// With isStyleFormat the entry goes into cellStyleXfs and gets no xfId. Cell formats point at
    /// base style 0 and set the apply flags only where they differ from it.
    /// </summary>
    private static async Task WriteCellFormatAsync(XmlWriter writer, string numberFormatId, string fontId, bool isStyleFormat = false)
    {
        await writer.WriteStartElementAsync(null, "xf", SpreadsheetNamespace);
        await writer.WriteAttributeStringAsync(null, "numFmtId", null, numberFormatId);
        await writer.WriteAttributeStringAsync(null, "fontId", null, fontId);
        await writer.WriteAttributeStringAsync(null, "fillId", null, "0");
        await writer.WriteAttributeStringAsync(null, "borderId", null, "0");
        if (!isStyleFormat)
        {
            await writer.WriteAttributeStringAsync(null, "xfId", null, "0");
            if (numberFormatId != "0")
            {
                await writer.WriteAttributeStringAsync(null, "applyNumberFormat", null, "1");
            }
            if (fontId != "0")
            {
                await writer.WriteAttributeStringAsync(null, "applyFont", null, "1");
            }
        }
        await writer.WriteEndElementAsync();
    }

    /// <summary>
    /// Writes the header row, if any, then one row per data row with exactly one cell per field,
    /// and returns the number of data rows. Cells carry no r reference, so a null becomes an empty
    /// c element that keeps the later cells in their columns.
    /// </summary>
    private async Task<long> WriteWorksheetAsync(XmlWriter writer, DataSheet sheet, string sheetName, DataFileOptions options, CancellationToken cancellationToken)
    {
        // A header takes one of the worksheet's rows, so with a header 1,048,575 data rows fit.
        var maxRows = MaxWorksheetRows - (options.HasHeaderRow ? 1 : 0);

        var fields = sheet.Fields;
        var types = new DataFieldType[fields.Count];
        for (var i = 0; i < fields.Count; i++)
        {
            types[i] = fields[i].Type;
        }

        await writer.WriteStartElementAsync(null, "worksheet", SpreadsheetNamespace);
        await writer.WriteStartElementAsync(null, "sheetData", SpreadsheetNamespace);

        if (options.HasHeaderRow)
        {
            await writer.WriteStartElementAsync(null, "row", SpreadsheetNamespace);
            foreach (var field in fields)
            {
                // Display names are used only when asked for and non-empty.
                var name = options.UseDisplayNames && !string.IsNullOrEmpty(field.DisplayName) ? field.DisplayName : field.Name;
                await WriteTextCellAsync(writer, name, HeaderStyle);
            }
            await writer.WriteEndElementAsync();
        }

        var count = 0L;

        await foreach (var batch in sheet.Batches.WithCancellation(cancellationToken))
        {
            foreach (var row in batch.Rows)
            {
                // Checked before writing, so the first row past the limit throws and nothing
                // beyond the limit is written.
                if (count == maxRows)
                {
                    throw new InvalidOperationException(S["The worksheet '{0}' can hold {1} rows at most. Write the rows to a CSV file, or split them into several worksheets.", sheetName, maxRows]);
                }

                await writer.WriteStartElementAsync(null, "row", SpreadsheetNamespace);

                for (var column = 0; column < types.Length; column++)
                {
                    // Cells past the field count are dropped, and missing ones are written empty.
                    await WriteCellAsync(writer, column < row.Length ? row[column] : null, types[column]);
                }

                await writer.WriteEndElementAsync();

                count++;
            }
        }

        await writer.WriteEndElementAsync();
        await writer.WriteEndElementAsync();

        return count;
    }

    /// <summary>
    /// Each typed case applies only when DataValues.Coerce yields the matching type. Otherwise the
    /// value falls through to a text cell, so a string that doesn't coerce in an Integer column is
    /// still written, as text.
    /// </summary>
    private static Task WriteCellAsync(XmlWriter writer, object value, DataFieldType type)
    {
        if (value == null)
        {
            return WriteEmptyCellAsync(writer, null);
        }

        switch (type)
        {
            // Numbers, booleans and dates are written as values; dates as serial numbers
            // with a date style.
            case DataFieldType.Integer when DataValues.Coerce(value, type) is long integer:
                return WriteValueCellAsync(writer, IntegerStyle, null, integer.ToString(CultureInfo.InvariantCulture));

            case DataFieldType.Number when DataValues.Coerce(value, type) is decimal number:
                return WriteValueCellAsync(writer, null, null, number.ToString(CultureInfo.InvariantCulture));

            case DataFieldType.Boolean when DataValues.Coerce(value, type) is bool boolean:
                return WriteValueCellAsync(writer, null, "b", boolean ? "1" : "0");

            case DataFieldType.Date when DataValues.Coerce(value, type) is DateTime date:
                // The "R" format keeps the serial's full precision, so the time of day reads back
                // unchanged.
                return WriteValueCellAsync(writer, DateStyle, null, date.ToOADate().ToString("R", CultureInfo.InvariantCulture));

            case DataFieldType.DateTime when DataValues.Coerce(value, type) is DateTime dateTime:
                return WriteValueCellAsync(writer, DateTimeStyle, null, dateTime.ToOADate().ToString("R", CultureInfo.InvariantCulture));
        }

        // Text, and the values that don't coerce to the field's type.
        return WriteTextCellAsync(writer, DataFileValues.ToText(value, type), null);
    }

    private static async Task WriteValueCellAsync(XmlWriter writer, string style, string cellType, string value)
    {
        await WriteStartCellAsync(writer, style, cellType);
        await writer.WriteStartElementAsync(null, "v", SpreadsheetNamespace);
        await writer.WriteStringAsync(value);
        await writer.WriteEndElementAsync();
        await writer.WriteEndElementAsync();
    }

    // Text is written as an "inlineStr" cell, so the workbook doesn't need a shared
    // string part.
    private static async Task WriteTextCellAsync(XmlWriter writer, string text, string style)
    {
        // Cleaning can empty the text, for example when it held only control characters, so the
        // emptiness check comes after it.
        text = string.IsNullOrEmpty(text) ? null : CellText(text);

        if (string.IsNullOrEmpty(text))
        {
            // An empty cell keeps its style, so a blank header name is still a bold cell.
            await WriteEmptyCellAsync(writer, style);
            return;
        }

        await WriteStartCellAsync(writer, style, "inlineStr");
        await writer.WriteStartElementAsync(null, "is", SpreadsheetNamespace);
        await writer.WriteStartElementAsync(null, "t", SpreadsheetNamespace);
        // Without xml:space="preserve", readers may strip leading or trailing spaces from the t
        // element.
        if (char.IsWhiteSpace(text[0]) || char.IsWhiteSpace(text[^1]))
        {
            await writer.WriteAttributeStringAsync("xml", "space", null, "preserve");
        }
        await writer.WriteStringAsync(text);
        await writer.WriteEndElementAsync();
        await writer.WriteEndElementAsync();
        await writer.WriteEndElementAsync();
    }

    private static async Task WriteEmptyCellAsync(XmlWriter writer, string style)
    {
        await WriteStartCellAsync(writer, style, null);
        await writer.WriteEndElementAsync();
    }

    /// <summary>
    /// No r attribute is written; a cell's column is its position in the row.
    /// </summary>
    private static async Task WriteStartCellAsync(XmlWriter writer, string style, string cellType)
    {
        await writer.WriteStartElementAsync(null, "c", SpreadsheetNamespace);
        if (style != null)
        {
            await writer.WriteAttributeStringAsync(null, "s", null, style);
        }
        if (cellType != null)
        {
            await writer.WriteAttributeStringAsync(null, "t", null, cellType);
        }
    }

    // XML 1.0 doesn't allow most control characters, and the writer rejects them;
    // they're dropped, and the text is cut to the length a cell holds.
    private static string CellText(string text) => Truncate(RemoveInvalidXmlCharacters(text), MaxCellText);

    /// <summary>
    /// Copies only when a character has to go: the builder starts at the first invalid character,
    /// with everything before it, and the input string is returned when nothing was dropped. A
    /// valid surrogate pair is kept whole, and a lone surrogate is dropped.
    /// </summary>
    private static string RemoveInvalidXmlCharacters(string text)
    {
        StringBuilder valid = null;

        for (var index = 0; index < text.Length; index++)
        {
            var character = text[index];

            if (XmlConvert.IsXmlChar(character))
            {
                valid?.Append(character);
                continue;
            }

            // IsXmlSurrogatePair takes the low surrogate first, so text[index + 1] is the low half
            // and character the high half.
            if (index + 1 < text.Length && XmlConvert.IsXmlSurrogatePair(text[index + 1], character))
            {
                valid?.Append(character).Append(text[index + 1]);
                index++;
                continue;
            }

            valid ??= new StringBuilder(text.Length).Append(text, 0, index);
        }

        return valid?.ToString() ?? text;
    }

    /// <summary>
    /// Cuts to at most length UTF-16 units, or one fewer when the cut would split a pair: with
    /// length 31 and a high surrogate at index 30, 30 characters are kept.
    /// </summary>
    private static string Truncate(string value, int length)
    {
        if (value.Length <= length)
        {
            return value;
        }

        // Don't cut a pair of surrogates in half.
        if (char.IsHighSurrogate(value[length - 1]))
        {
            length--;
        }

        return value[..length];
    }

    /// <summary>
    /// Names repeated without regard to case get " (2)", " (3)" and so on: "Data" and "data" become
    /// "Data" and "data (2)". The base name is cut so that name and suffix fit in 31 characters.
    /// </summary>
    private static string[] SheetNames(IReadOnlyList<DataSheet> sheets)
    {
        var names = new string[sheets.Count];
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var index = 0; index < sheets.Count; index++)
        {
            var name = CleanSheetName(sheets[index].Name);

            // A blank name, or one emptied by cleaning, falls back to its 1-based position, which
            // can itself collide and get a suffix.
            if (string.IsNullOrEmpty(name))
            {
                name = "Sheet" + (index + 1).ToString(CultureInfo.InvariantCulture);
            }

            var unique = name;
            var suffix = 2;

            while (!used.Add(unique))
            {
                var extension = " (" + suffix.ToString(CultureInfo.InvariantCulture) + ")";
                unique = TrimSheetName(Truncate(name, MaxSheetName - extension.Length)) + extension;
                suffix++;
            }

            names[index] = unique;
        }

        return names;
    }

    /// <summary>
    /// Returns null for blank input. Otherwise drops characters XML can't hold and replaces each
    /// character in _invalidSheetNameCharacters with an underscore. Spaces and apostrophes are
    /// trimmed at both ends, and trimming again after the cut removes any that the cut exposed,
    /// which can leave an empty string.
    /// </summary>
    private static string CleanSheetName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        name = RemoveInvalidXmlCharacters(name);

        if (name.AsSpan().ContainsAny(_invalidSheetNameCharacters))
        {
            var characters = name.ToCharArray();

            for (var i = 0; i < characters.Length; i++)
            {
                if (_invalidSheetNameCharacters.Contains(characters[i]))
                {
                    characters[i] = '_';
                }
            }

            name = new string(characters);
        }

        return TrimSheetName(Truncate(TrimSheetName(name), MaxSheetName));
    }

    /// <summary>
    /// Trims spaces, then apostrophes, then spaces again, so "' Sales '" becomes "Sales".
    /// </summary>
    private static string TrimSheetName(string name) => name.Trim().Trim('\'').Trim();

    private static string EmptyToNull(string value) => string.IsNullOrEmpty(value) ? null : value;

    /// <summary>
    /// SearchValues makes ContainsAny a fast scan, and a name without these characters is not
    /// copied.
    /// </summary>
    private static readonly SearchValues<char> _invalidSheetNameCharacters = SearchValues.Create(@":\/?*[]".AsSpan());
}
