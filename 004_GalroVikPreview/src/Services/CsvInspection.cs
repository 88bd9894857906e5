using System.Collections.Frozen;
using System.Collections.Generic;

namespace GalroVik.Preview.Services;

/// <summary>
/// One cell in a rendered, already-parsed snippet row. Text is the cell's display value and
/// <see cref="Tint"/> the colour band of its column (the column ordinal modulo six).
/// </summary>
internal sealed record CsvSnippetCell(
    string Text,
    int Tint,
    bool IsMatch,
    bool IsHeader = false,
    bool IsEven = false);

/// <summary>
/// One rendered row of the snippet, with its cells already parsed.
/// </summary>
internal sealed record CsvSnippetDataRow(
    int RowNumber,
    bool IsEven,
    IReadOnlyList<CsvSnippetCell> Cells,
    bool HasMoreColumns);
