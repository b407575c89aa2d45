namespace VelviRo.Core.Models;

/// <summary>
/// Word-level LCS aligner for overlapping transcription windows.
/// </summary>
public static class TokenAligner
{
    /// <summary>
    /// Returns the merged token sequence and a match score for confidence routing.
    /// </summary>
    /// <param name="window1">Tokens from the earlier (already-transcribed) window.</param>
    /// <param name="window2">Tokens from the later window; the overlap zone is here.</param>
    /// <param name="timestampTolerance">Maximum time difference for a full-score match.</param>
    /// <returns>Aligned token sequence + overlap match score in [0, 2 × min(window1.Count, window2.Count)].</returns>
    public static AlignmentResult Align(
        IReadOnlyList<Token> window1,
        IReadOnlyList<Token> window2,
        double timestampTolerance = 0.5)
    {
        // An empty earlier window yields the later window unchanged with zero score and zero
        // matched pairs; the reverse case below is symmetric.
        if (window1.Count == 0) return new AlignmentResult(window2, 0, 0);
        if (window2.Count == 0) return new AlignmentResult(window1, 0, 0);

        // LCS DP table; scores are +2 (text match within timestamp tolerance),
        // +1 (text match outside tolerance, downweighted), -1 (no match). Overlap
        // alignment: first row/col free, so the alignment start is free on both
        // sides; outer punctuation is stripped so "hello," and "hello" still match.
        int n = window1.Count;
        int m = window2.Count;
        // Row 0 and column 0 stay zero, so an alignment may start anywhere in either window
        // without paying for skipped leading tokens.
        int[,] scores = new int[n + 1, m + 1];
        byte[,] backtrace = new byte[n + 1, m + 1]; // 0=stop, 1=diag(match), 2=up, 3=left

        int maxScore = 0;
        int xMaxScore = 0;
        int yMaxScore = 0;

        for (int i = 1; i <= n; i++)
        {
            string t1 = Canonical(window1[i - 1].Text);
            double s1 = window1[i - 1].StartTime;

            for (int j = 1; j <= m; j++)
            {
                string t2 = Canonical(window2[j - 1].Text);
                double timeDiff = Math.Abs(s1 - window2[j - 1].StartTime);

                int match;
                // Tokens that canonicalize to empty, such as pure punctuation, never count as a
                // match, even against each other.
                if (!string.IsNullOrEmpty(t1) && t1 == t2)
                    match = timeDiff <= timestampTolerance ? 2 : 1;
                else
                    match = -1;

                int diag = scores[i - 1, j - 1] + match;
                int up = scores[i - 1, j] + InsDelPenalty;
                int left = scores[i, j - 1] + InsDelPenalty;

                // Starting from 0 instead of the best move is what makes this a local alignment: a
                // cell whose every move would go negative resets to 0 with a stop marker.
                int best = 0;
                byte bestBacktrace = 0;
                // Ties keep the first move tested, so a diagonal beats up and up beats left at
                // equal scores.
                if (diag > best) { best = diag; bestBacktrace = 1; }
                if (up > best)   { best = up;   bestBacktrace = 2; }
                if (left > best) { best = left; bestBacktrace = 3; }

                scores[i, j] = best;
                backtrace[i, j] = bestBacktrace;

                // Strict greater-than keeps the earliest cell reaching the maximum, scanning row
                // by row.
                if (best > maxScore)
                {
                    maxScore = best;
                    xMaxScore = i;
                    yMaxScore = j;
                }
            }
        }

        // A maximum of zero means no cell ever went positive, so there is no overlap to stitch on.
        if (maxScore <= 0)
        {
            // No overlap — concatenate, window1 first.
            var concatTokens = new List<Token>(window1.Count + window2.Count);
            concatTokens.AddRange(window1);
            concatTokens.AddRange(window2);
            return new AlignmentResult(concatTokens, 0, 0);
        }

        // Backtrace from the best cell, counting matched pairs along the way.
        int x = xMaxScore;
        int y = yMaxScore;
        int matched = 0;
        int xStart = xMaxScore;
        int yStart = yMaxScore;

        // The walk stops at the first stop cell, which is the start of the best local alignment.
        while (x > 0 && y > 0 && backtrace[x, y] != 0)
        {
            switch (backtrace[x, y])
            {
                case 1: // diagonal — aligned pair; only real text matches move the overlap start
                    string t1 = Canonical(window1[x - 1].Text);
                    string t2 = Canonical(window2[y - 1].Text);
                    // A diagonal step can be a -1 mismatch that the alignment bridged; only true
                    // text matches count as pairs or move the start.
                    if (!string.IsNullOrEmpty(t1) && t1 == t2)
                    {
                        matched++;
                        xStart = x;
                        yStart = y;
                    }
                    x--; y--;
                    break;
                case 2: // up — token in window1 not in window2
                    x--;
                    break;
                case 3: // left — token in window2 not in window1
                    y--;
                    break;
                default:
                    x = 0; y = 0;
                    break;
            }
        }
        // The stitch point is one before the first matched pair. For example, a first match at
        // window1 index 3 and window2 index 1 (xStart 4, yStart 2) keeps window1 tokens 0 to 2 and
        // then window2 from index 1 on, so window2 supplies the matched word itself.
        int stitchX = Math.Max(0, xStart - 1);
        int stitchY = Math.Max(0, yStart - 1);

        var merged = new List<Token>(stitchX + (window2.Count - stitchY));
        for (int i = 0; i < stitchX; i++) merged.Add(window1[i]);
        for (int j = stitchY; j < window2.Count; j++) merged.Add(window2[j]);

        return new AlignmentResult(merged, maxScore, matched);
    }

    private const int InsDelPenalty = -1;

    private static readonly char[] OuterPunctuation = " \t\n\r.,!?;:\"'()[]{}".ToCharArray();

    /// <summary>
    /// Only leading and trailing punctuation and whitespace is removed, and case is folded with the
    /// invariant culture, so "Hello," and "hello" compare equal.
    /// </summary>
    internal static string Canonical(string s) => s.Trim(OuterPunctuation).ToLowerInvariant();

    /// <summary>
    /// A recognized word with its timing.
    /// </summary>
    /// <param name="Text">Recognized text.</param>
    /// <param name="StartTime">Word start in seconds.</param>
    /// <param name="EndTime">Word end in seconds.</param>
    /// <param name="Probability">Recognizer probability for the word.</param>
    public readonly record struct Token(string Text, double StartTime, double EndTime, float Probability);

    public readonly record struct AlignmentResult(
        IReadOnlyList<Token> MergedTokens,
        int OverlapMatchScore,
        int MatchedPairs);
}
