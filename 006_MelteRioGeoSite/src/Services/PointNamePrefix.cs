/*
 * Prepends a user prefix to the non-blank point names in columns 0, 1 and 6 of a nine-column
 * vertex table, editing the rows in place.
 */
using System.Data;
namespace MelteRio.GeoSite.Services;
public static class PointNamePrefix
{
    public static void Apply(DataTable arrival,string prefix)
    {
        if(string.IsNullOrWhiteSpace(prefix) || prefix.Length>20 || prefix.Any(char.IsControl))throw new InvalidOperationException("Introduce un prefijo de 1 a 20 caracteres.");
        if(arrival.Columns.Count!=9 || arrival.Rows.Count<2)throw new InvalidOperationException("Confirma primero una tabla de vértices.");
        // Lengths are checked over the distinct names before any row changes, so a failure leaves
        // the table untouched.
        var proposed=arrival.Rows.Cast<DataRow>().SelectMany(r=>new[]{0,1,6}.Select(c=>r[c].ToString()??""))
            .Where(s=>!string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.Ordinal).ToList();
        if(proposed.Any(s=>(prefix+s).Length>80))throw new InvalidOperationException("El nombre del punto con el prefijo no puede superar 80 caracteres.");
        // Blank cells stay blank, and each call adds the prefix again.
        foreach(DataRow row in arrival.Rows)foreach(var column in new[]{0,1,6})
            if(!string.IsNullOrWhiteSpace(row[column].ToString()))row[column]=prefix+row[column];
    }
}
