/*
 * Flags OCR-read survey coordinates that look like a lost decimal separator or carry an unusual
 * number of decimals, writing messages to each dataset without changing any value. Apply checks
 * easting and northing separately, sets OcrPrecisionAnomalies and RequiresReview, and returns the
 * total count. BlockUncorroboratedPrecision relies on the counts Apply set, so it must run after
 * Apply.
 */
using System.Text.Json;
using MelteRio.GeoSite.Models;
namespace MelteRio.GeoSite.Services;
internal static class OcrCoordinateQuality
{
    /// <summary>Reports suspicious OCR coordinates without modifying them.</summary>
    public static int Apply(IEnumerable<DerroteroDataset> datasets)
    {
        var anomalies = 0;
        void Check(DerroteroDataset table,Func<SurveyPoint,double> read,string axis)
        {
            // Non-finite readings are dropped, and an axis with fewer than three remaining values
            // is not checked.
            var values=table.Points.Select(p=>(Number:p.Number,Value:read(p))).Where(p=>double.IsFinite(p.Value)).ToList();
            if(values.Count<3)return;
            var magnitudes=values.Where(p=>Math.Abs(p.Value)>1E-08).ToList();
            // The reference set is the non-zero values that have a fractional part; only when none
            // has one are all non-zero magnitudes used.
            var fractions=magnitudes.Where(p=>Math.Abs(p.Value-Math.Truncate(p.Value))>1E-07).Select(p=>Math.Abs(p.Value)).Order().ToList();
            var expected=fractions.Count>0?fractions:magnitudes.Select(p=>Math.Abs(p.Value)).Order().ToList();
            if(expected.Count==0)return;
            // Lower median, so four values give index 1. Example: with a median of 2,500,000, a
            // reading of 4,123,456,789 exceeds both 1E8 and 2.5E9 and is flagged.
            var median=expected[(expected.Count-1)/2];
            foreach(var point in values)
                if(Math.Abs(point.Value)>1E8 && Math.Abs(point.Value)>median*1000)
                {table.Errors.Add($"P{point.Number}, {axis}: posible pérdida del separador decimal en «{point.Value.ToString("R",System.Globalization.CultureInfo.InvariantCulture)}». Su magnitud no concuerda con la columna. Contrasta la fila con la imagen; no se corrige automáticamente.");anomalies++;}
            // Most common positive decimal count, with ties going to the smaller count.
            var mode=values.Select(p=>(p.Number,p.Value,Precision:clp(p.Value))).Where(p=>p.Precision>0).GroupBy(p=>p.Precision).OrderByDescending(g=>g.Count()).ThenBy(g=>g.Key).FirstOrDefault();
            // The norm applies only if it covers at least three values and 60% of the axis. For
            // example, with 10 values of which 6 have 3 decimals, a value with 5 decimals warns,
            // while fewer decimals never do.
            if(mode is not null && mode.Count()>=3 && mode.Count()>=values.Count*.6)
                foreach(var item in values.Select(p=>(p.Number,p.Value,Precision:clp(p.Value))).Where(p=>p.Precision>mode.Key))
                {table.Warnings.Add($"P{item.Number}, {axis}: precisión OCR distinta ({item.Precision} decimales frente a {mode.Key} predominantes). Revisa los últimos dígitos; se conserva el número leído.");anomalies++;table.OcrPrecisionAnomalies++;}
        }
        foreach(var table in datasets)
        {
            // Reset so that a repeated Apply does not add to an earlier count.
            table.OcrPrecisionAnomalies=0;
            Check(table,p=>p.EastingMeters,"Este/X");Check(table,p=>p.NorthingMeters,"Norte/Y");
            if(table.Errors.Count>0 || table.Warnings.Count>0) table.RequiresReview=true;
            // Duplicates are removed after counting, so the returned total can exceed the number
            // of distinct messages.
            table.Errors=table.Errors.Distinct().ToList();table.Warnings=table.Warnings.Distinct().ToList();
        }
        return anomalies;
    }
    /// <summary>Rejects irregular precision unless both independent passes read the exact same values.</summary>
    public static void BlockUncorroboratedPrecision(IEnumerable<DerroteroDataset> tables,IReadOnlyList<DerroteroDataset> otherPass)
    {
        foreach(var table in tables.Where(t=>t.IsValid && t.OcrPrecisionAnomalies>0))
            if(!otherPass.Any(other=>other.IsValid && other.Points.Count==table.Points.Count && other.Points.Zip(table.Points).All(pair=>
                pair.First.Number==pair.Second.Number && Math.Abs(pair.First.EastingMeters-pair.Second.EastingMeters)<1E-08 && Math.Abs(pair.First.NorthingMeters-pair.Second.NorthingMeters)<1E-08
                && JsonSerializer.Serialize(pair.First.OutgoingArc)==JsonSerializer.Serialize(pair.Second.OutgoingArc))))
                table.Errors.Add("La precisión OCR irregular no está corroborada por otra lectura independiente. Contrasta los puntos indicados y corrige la fuente o su interpretación manual antes de crear el lindero. No se redondean ni completan dígitos automáticamente.");
    }
    /// <summary>
    /// Counts the digits after the point in the invariant round-trip text of the absolute value, so
    /// 1234.567 gives 3, while integers and exponent forms give 0.
    /// </summary>
    internal static int clp(double value){var text=Math.Abs(value).ToString("R",System.Globalization.CultureInfo.InvariantCulture);var i=text.IndexOf('.');return i>=0 && !text.Contains('E')?text.Length-i-1:0;}
}
