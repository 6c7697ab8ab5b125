/*
 * Reads a binary Excel workbook with ExcelDataReader and writes each sheet's name and rows as JSON
 * to the output file, with ok set to true. Size, row and cell limits throw InvalidDataException
 * before any output is written.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using ExcelDataReader;

static class LegacySpreadsheetReader
{
	public static void Read(string path, string output)
	{
		if (!File.Exists(path)) throw new InvalidDataException("No se encuentra el libro de Excel.");
		if (new FileInfo(path).Length > 100L * 1024 * 1024) throw new InvalidDataException("El libro supera 100 MB. Divide sus hojas para leerlo.");
		// Binary workbooks can use legacy code pages, which .NET only decodes after this provider
		// is registered.
		Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
		using var reader = ExcelReaderFactory.CreateBinaryReader(stream);
		// the binary reader retains the workbook's real sheet order; never re-sort it alphabetically.
		var sheets = new List<object>(); int cells = 0, rows = 0;
		do
		{
			var table = new List<List<string>>();
			while (reader.Read())
			{
				// The row and cell counters run across all sheets, so the limits apply to the
				// whole workbook.
				if (++rows > 200_000) throw new InvalidDataException("El libro supera 200 000 filas. Divide las hojas para leerlo.");
				var values = new List<string>();
				for (int i = 0; i < reader.FieldCount; i++)
				{
					if (++cells > 2_000_000) throw new InvalidDataException("El libro supera dos millones de celdas. Divide las hojas para leerlo.");
					object? value = reader.GetValue(i);
					// Numbers use round-trip invariant formatting so the text does not depend on
					// the machine's culture; null cells become empty strings.
					values.Add(value is double d ? d.ToString("R", CultureInfo.InvariantCulture) : value is float f ? f.ToString("R", CultureInfo.InvariantCulture) : value is System.IFormattable fmt ? fmt.ToString(null, CultureInfo.InvariantCulture) ?? "" : value?.ToString() ?? "");
				}
				while (values.Count > 0 && values[^1].Length == 0) values.RemoveAt(values.Count - 1);
				table.Add(values);
			}
			sheets.Add(new { Name = reader.Name, Rows = table });
		} while (reader.NextResult());
		File.WriteAllText(output, JsonSerializer.Serialize(new { Sheets = sheets, ok = true }));
	}
}
