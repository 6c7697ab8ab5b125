/*
 * Finds a ruled table inside a region of an image file and reads each grid cell separately with
 * Tesseract. The region is scaled by sx and sy into pixels and turned dark or light by luminance.
 * Long horizontal dark runs are scanned, and the most common run extent sets the table bounds.
 * Inside those bounds, pixel rows that are mostly dark become horizontal rules and pixel columns
 * dark across nearly the full height become vertical rules, each merged by Centers. Each cell
 * between adjacent rules is cropped, enlarged and recognized into row text, positioned words and a
 * cell matrix.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using Tesseract;
using Rect = System.Drawing.Rectangle;
using ImageFormat = System.Drawing.Imaging.ImageFormat;

/// <summary>
/// Reads tables whose dark ruling lines define cells. Every grid cell remains in its exact row and
/// column position instead of becoming an ungrouped word.
/// </summary>
static class GridTableReader
{
	/// <summary>
	/// Returns null when the scaled region is under 80 by 40 pixels, when no band of at least 5
	/// matching runs exists, when the rule counts fall outside their ranges, or when row heights
	/// are too uneven.
	/// </summary>
	public static Candidate? Read(TesseractEngine engine, string path, double left, double top, double right, double bottom, double sx, double sy)
	{
		using var image = new Bitmap(path);
		int minX = Math.Max(0, (int)(left * sx)), maxX = Math.Min(image.Width, (int)Math.Ceiling(right * sx));
		int minY = Math.Max(0, (int)(top * sy)), maxY = Math.Min(image.Height, (int)Math.Ceiling(bottom * sy));
		if (maxX - minX < 80 || maxY - minY < 40) return null;
		var pixels = new bool[image.Width * image.Height];
		for (int y = minY; y < maxY; y++)
			for (int x = minX; x < maxX; x++)
			{
				// Weighted luminance on a 0 to 255 scale below 185 counts as dark; pixels outside
				// the region stay false.
				var c = image.GetPixel(x, y); pixels[y * image.Width + x] = c.R * .299 + c.G * .587 + c.B * .114 < 185;
			}
		bool Dark(int x, int y) => pixels[y * image.Width + x];
		// Looks up to 3 pixels above and below, clamped to the region, so a slightly tilted or
		// offset rule still counts at this row.
		bool DarkLine(int x, int y) => Enumerable.Range(Math.Max(minY, y - 3), Math.Min(maxY - 1, y + 3) - Math.Max(minY, y - 3) + 1).Any(k => Dark(x, k));
		var horizontalRuns = new List<(int y, int start, int end)>();
		for (int y = minY; y < maxY; y++)
		{
			int start = -1, last = -1;
			for (int x = minX; x < maxX; x++)
			{
				bool dark = DarkLine(x, y);
				if (dark && start < 0) start = x;
				if (dark) last = x;
				// A run closes after more than 3 light pixels or at the right edge, and is kept
				// only if it spans at least 80 pixels or 18% of the region width, whichever is
				// larger.
				if (start >= 0 && ((!dark && x - last > 3) || x == maxX - 1))
				{
					if (last - start >= Math.Max(80, (maxX - minX) * .18)) horizontalRuns.Add((y, start, last));
					start = -1; last = -1;
				}
			}
		}
		// Runs are bucketed by start and end divided by 20, so starts of 103 and 118 share bucket
		// 5; the fullest bucket with at least 5 runs is taken as the table.
		var band = horizontalRuns.GroupBy(v => (v.start / 20, v.end / 20)).Where(g => g.Count() >= 5).OrderByDescending(g => g.Count()).FirstOrDefault();
		if (band == null) return null;
		// Median start and end of the band give the horizontal bounds with a small margin, so a
		// few longer or shorter runs do not stretch them.
		minX = Math.Max(0, band.Select(v => v.start).Order().ElementAt(band.Count() / 2) - 2);
		maxX = Math.Min(image.Width, band.Select(v => v.end).Order().ElementAt(band.Count() / 2) + 3);
		minY = Math.Max(0, band.Min(v => v.y) - 2);
		maxY = Math.Min(image.Height, band.Max(v => v.y) + 3);
		var rows = new List<int>();
		for (int y = minY; y < maxY; y++)
		{
			int dark = 0;
			for (int x = minX; x < maxX; x++) if (DarkLine(x, y)) dark++;
			// A pixel row is a rule candidate only when more than 70% of its width is dark.
			if (dark > (maxX - minX) * .7) rows.Add(y);
		}
		var horizontals = Centers(rows);
		if (horizontals.Count < 5 || horizontals.Count > 100) return null;
		var heights = horizontals.Zip(horizontals.Skip(1), (a, z) => z - a).Order().ToArray();
		// With a median height of 20, any gap over 60 pixels rejects the grid.
		if (heights[^1] > heights[heights.Length / 2] * 3) return null;
		// Vertical rules are measured only between the first and the last horizontal rule.
		int firstRow = horizontals[0], lastRow = horizontals[^1];
		var columns = new List<int>();
		for (int x = minX; x < maxX; x++)
		{
			int dark = 0;
			for (int y = firstRow; y <= lastRow; y++) if (Enumerable.Range(Math.Max(minX, x - 1), Math.Min(maxX - 1, x + 1) - Math.Max(minX, x - 1) + 1).Any(k => Dark(k, y))) dark++;
			// A column needs a dark pixel within 1 pixel horizontally on more than 88% of the rows
			// between the outer rules.
			if (dark > (lastRow - firstRow) * .88) columns.Add(x);
		}
		var verticals = Centers(columns);
		if (verticals.Count < 5 || verticals.Count > 16) return null;
		// Vertical rules closer than 8 pixels are treated as one.
		for (int i = verticals.Count - 1; i > 0; i--) if (verticals[i] - verticals[i - 1] < 8) verticals.RemoveAt(i);
		var words = new List<Word>(); var lines = new List<string>(); var cellRows = new List<List<string>>();
		for (int r = 0; r < horizontals.Count - 1; r++)
		{
			var row = new List<string>();
			for (int c = 0; c < verticals.Count - 1; c++)
			{
				/*
				cell text never crosses rows or columns.
				each cell interior, inside its ruling lines, is enlarged six times on a white margin before recognizing;
				cells too small to hold text stay blank.
				*/
				int x0 = verticals[c] + 4, y0 = horizontals[r] + 4, cw = verticals[c + 1] - verticals[c] - 8, ch = horizontals[r + 1] - horizontals[r] - 8;
				// Cells left narrower than 5 or shorter than 4 pixels after the 4-pixel insets
				// still add an empty entry, which keeps every row the same width.
				if (cw < 5 || ch < 4) { row.Add(""); continue; }
				using var crop = new Bitmap(cw * 6 + 24, ch * 6 + 24);
				using (var g = Graphics.FromImage(crop))
				{
					g.Clear(Color.White); g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
					g.DrawImage(image, new Rect(12, 12, cw * 6, ch * 6), new Rect(x0, y0, cw, ch), GraphicsUnit.Pixel);
				}
				using var ms = new MemoryStream(); crop.Save(ms, ImageFormat.Png);
				using var pix = Pix.LoadFromMemory(ms.ToArray());
				// Cells of the first row are read as a block; all other cells as a single line.
				using var page = engine.Process(pix, r == 0 ? PageSegMode.SingleBlock : PageSegMode.SingleLine);
				row.Add(page.GetText().Trim());
				using var it = page.GetIterator();
				it.Begin();
				do
				{
					string text = it.GetText(PageIteratorLevel.Word);
					// Box coordinates lose the 12-pixel margin, are divided by the sixfold
					// enlargement, offset by the cell origin and divided by sx and sy to return to
					// the caller's units.
					if (!string.IsNullOrWhiteSpace(text) && it.TryGetBoundingBox(PageIteratorLevel.Word, out var box))
						words.Add(new(text.Trim(), (x0 + (box.X1 - 12) / 6.0) / sx, (y0 + (box.Y1 - 12) / 6.0) / sy, box.Width / (6.0 * sx), box.Height / (6.0 * sy), r));
				} while (it.Next(PageIteratorLevel.Word));
			}
			lines.Add(string.Join(" | ", row)); cellRows.Add(row);
		}
		return new(string.Join("\n", lines), words, "Tesseract · celdas de cuadrícula", "Límites detectados por imagen; columnas sin orden prefijado", cellRows);
	}

	/// <summary>
	/// Groups ascending values whose neighbours differ by at most 2 and returns each group's
	/// rounded mean, so 10, 11, 12, 40 gives 11 and 40.
	/// </summary>
	internal static List<int> Centers(List<int> values)
	{
		var groups = new List<List<int>>();
		foreach (int v in values)
		{
			if (groups.Count == 0 || v - groups[^1][^1] > 2) groups.Add([]);
			groups[^1].Add(v);
		}
		return groups.Select(g => (int)Math.Round(g.Average())).ToList();
	}
}
