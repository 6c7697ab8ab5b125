/*
 * Positional records for a recognized text candidate and a rectangular region.
 */
using System.Collections.Generic;

// Internal application models

internal record Candidate(string Text, List<Word> Words, string Engine, string Preprocessing, List<List<string>>? Cells = null);

/// <summary>
/// Stored as a corner position plus a size, not as right and bottom edges.
/// </summary>
internal record Region(double Left, double Top, double Width, double Height);
