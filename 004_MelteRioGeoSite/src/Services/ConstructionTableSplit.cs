/*
 * Splits a table's point rows into consecutive blocks by the style's split mode and value. Plan
 * first counts points, leaving out a leading initial-coordinate row. It then builds a list of
 * points per block and turns it into row ranges, where the first block also carries that initial
 * row. A split value that cannot be used throws InvalidOperationException with a message meant for
 * the user.
 */
using MelteRio.GeoSite.Models;

namespace MelteRio.GeoSite.Services;

public static class ConstructionTableSplit
{
    public sealed record Block(int FirstRow, int RowCount, int Points);

    public static List<Block> Plan(ConstructionTableService.Table table, ConstructionTableStyle style)
    {
        // Only the first row is checked for the initial flag; it is shown in a block but never
        // counted as a point.
        int initialRows = table.Rows.Count > 0 && table.Rows[0].Initial ? 1 : 0;
        int points = table.Rows.Count - initialRows;
        // With no points, one block covers whatever rows exist (none, or just the initial row).
        if (points <= 0)
            return [new Block(0, table.Rows.Count, 0)];
        List<int> sizes = [];
        // A mode other than Rows, Parts or Custom falls through to one block holding every point.
        if (style.SplitMode == "Rows")
        {
            if (!int.TryParse(style.SplitValue, out int rows) || rows < 1)
                throw new InvalidOperationException("Escribe una cantidad entera de puntos por bloque mayor que cero.");
            int remaining = points;
            // Example: 12 points at 5 rows gives 5, 5, 2; remaining goes negative on the last pass
            // and ends the loop.
            while (remaining > 0)
            {
                sizes.Add(Math.Min(rows, remaining));
                remaining -= rows;
            }
        }
        else if (style.SplitMode == "Parts")
        {
            if (!int.TryParse(style.SplitValue, out int parts) || parts < 1 || parts > points)
                throw new InvalidOperationException($"El número de bloques debe estar entre 1 y {points}.");
            for (int index = 0; index < parts; index++)
                sizes.Add(points / parts + (index < points % parts ? 1 : 0));
        }
        else if (style.SplitMode == "Custom")
        {
            // Slash, comma, semicolon, space and plus all separate counts, and empty pieces are
            // dropped, so "5/7" and "5, 7" read the same.
            foreach (string value in style.SplitValue.Split(['/', ',', ';', ' ', '+'], StringSplitOptions.RemoveEmptyEntries))
            {
                if (!int.TryParse(value, out int count) || count < 1)
                    throw new InvalidOperationException("Cada bloque necesita una cantidad entera positiva, por ejemplo 5/7.");
                sizes.Add(count);
            }
            // Summing as long keeps very large counts from overflowing before they are compared
            // with the exact point total.
            if (sizes.Count == 0 || sizes.Sum(x => (long)x) != points)
                throw new InvalidOperationException($"La división debe sumar {points} puntos. La fila inicial de coordenadas no se cuenta.");
        }
        else
            sizes.Add(points);
        List<Block> blocks = [];
        int position = 0;
        foreach (int count in sizes)
        {
            // Only the first block adds the initial row, so later FirstRow values skip past it:
            // initial row plus 5, 5, 2 gives (0,6,5), (6,5,5), (11,2,2).
            int rowsShown = count + (position == 0 ? initialRows : 0);
            blocks.Add(new Block(position, rowsShown, count));
            position += rowsShown;
        }
        return blocks;
    }
}
