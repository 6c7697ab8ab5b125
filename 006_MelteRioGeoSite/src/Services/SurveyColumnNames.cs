/*
 * Maps free-form column header text to a fixed set of role codes used to recognize survey tables.
 * Key decomposes accented letters and drops their marks, uppercases, removes a bracketed meter
 * unit, and keeps only A–Z and digits. Role compares that key with Spanish and English synonyms
 * and returns an empty string for unknown headers.
 */
using System.Globalization; using System.Linq; using System.Text; using System.Text.RegularExpressions;
namespace MelteRio.GeoSite.Services;

public static class SurveyColumnNames
{
    // CAD/Excel templates commonly suffix dimensions with [M]; this visual
    // label is not part of the semantic column role.
    public static string Key(string text)
    {
        string value = text.Normalize(NormalizationForm.FormD);
        value = Regex.Replace(value, @"\p{Mn}", "");
        // Accents are removed before uppercasing, so "Dist. (m)" becomes "DIST. " and "Norte [M]"
        // becomes "NORTE ".
        value = Regex.Replace(value.ToUpperInvariant(),
            @"[\[(]\s*(?:M|MT|MTS|METRO|METROS)\s*[\])]", "");
        // "Coord. Y" reduces to "COORDY".
        return Regex.Replace(value, "[^A-Z0-9]", "");
    }
    /// <summary>
    /// The whole key must match exactly. "Este X" maps to X, but "Este 1" gets no role, and single
    /// letters N and Y mean Y while E and X mean X.
    /// </summary>
    public static string Role(string text) => Key(text) switch
    {
        "NORTE" or "NORTH" or "NORTHING" or "YNORTE" or "NORTEY"
            or "COORDY" or "COORDENADAY" or "YCOORDINATE" or "COORDENADANORTE" or "N" or "Y" => "Y",
        "XESTE" or "ESTEX" or "COORDX" or "COORDENADAX" or "XCOORDINATE"
            or "ESTE" or "EAST" or "EASTING" or "COORDENADAESTE" or "E" or "X" => "X",
        "PUNTO" or "POINT" or "VERTEX" or "VERTICE" or "PTO" or "ID" or "V" => "V",
        "TRAMO" or "ESTACION" or "LADO" or "SEGMENT" or "EST" => "SIDE",
        "DESDE" or "FROM" or "LADOEST" or "DE" => "FROM",
        "HASTA" or "LADOPV" or "TO" or "PV" => "TO",
        "RUMBO" or "AZIMUT" or "BEARING" or "AZIMUTH" => "BEARING",
        "DISTM" or "DISTANCE" or "LONGITUD" or "LENGTH" or "DISTMT" or "DIST" or "DISTMTS" or "DISTANCIA" => "DIST",
        "ANGLE" or "ANGULO" => "ANGLE",
        "DIR1" or "DIRECCION1" => "DIR1",
        "DIR2" or "DIRECCION2" => "DIR2",
        "DIR" or "DIRECCION" => "DIR",
        "CENTROX" or "CENTEREASTING" => "CX",
        "CENTROY" or "CENTERNORTHING" => "CY",
        "RADIO" or "RADIUS" => "RADIUS",
        "SENTIDO" or "DIRECTION" => "SENSE",
        _ => "",
    };
}
