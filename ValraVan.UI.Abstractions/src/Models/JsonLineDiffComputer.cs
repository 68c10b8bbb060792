/*
 * Splits both texts into lines, fills an LCS length table backward, then walks it forward emitting
 * one row per line marked Same, LeftOnly or RightOnly.
 */
using System;
using System.Collections.Generic;

namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Computes a line-by-line diff between two pre-formatted JSON texts
/// using a naive LCS (longest common subsequence) pass.
/// </summary>
public static class JsonLineDiffComputer
{
    public static IReadOnlyList<JsonDiffRow> Compute(string? left, string? right)
    {
        // CRLF becomes LF so line endings don't cause mismatches; null or empty text still yields
        // one empty line.
        string[] leftLines = (left ?? string.Empty).Replace("\r\n", "\n").Split('\n');
        string[] rightLines = (right ?? string.Empty).Replace("\r\n", "\n").Split('\n');

        var n = leftLines.Length;
        var m = rightLines.Length;
        // Entry [i, j] holds the LCS length of the suffixes starting at those lines; the extra row
        // and column stay zero.
        var table = new int[n + 1, m + 1];
        for (var i = n - 1; i >= 0; i--)
        for (var j = m - 1; j >= 0; j--)
        {
            table[i, j] = leftLines[i] == rightLines[j]
                ? table[i + 1, j + 1] + 1
                : Math.Max(table[i + 1, j], table[i, j + 1]);
        }

        var rows = new List<JsonDiffRow>(n + m);
        var leftIndex = 0;
        var rightIndex = 0;
        while (leftIndex < n && rightIndex < m)
        {
            if (leftLines[leftIndex] == rightLines[rightIndex])
            {
                rows.Add(new JsonDiffRow(leftLines[leftIndex], rightLines[rightIndex], JsonDiffMarker.Same));
                leftIndex++;
                rightIndex++;
            }
            else if (table[leftIndex + 1, rightIndex] >= table[leftIndex, rightIndex + 1])
            {
                rows.Add(new JsonDiffRow(leftLines[leftIndex], null, JsonDiffMarker.LeftOnly));
                leftIndex++;
            }
            else
            {
                rows.Add(new JsonDiffRow(null, rightLines[rightIndex], JsonDiffMarker.RightOnly));
                rightIndex++;
            }
        }

        // Once one side runs out, the other side's leftover lines follow as one-sided rows.
        while (leftIndex < n)
        {
            rows.Add(new JsonDiffRow(leftLines[leftIndex++], null, JsonDiffMarker.LeftOnly));
        }

        while (rightIndex < m)
        {
            rows.Add(new JsonDiffRow(null, rightLines[rightIndex++], JsonDiffMarker.RightOnly));
        }

        return rows;
    }
}
