using System.Collections.Generic;

namespace VelviRo.Core.Models;

/// <summary>
/// Result of tokenization. Always valid; failure modes are encoded as flags
/// rather than nullable returns.
/// </summary>
public sealed class SearchQuery
{
    /// <summary>
    /// Internal, so only code in this assembly can build a query and keep the flags consistent with
    /// the clause lists.
    /// </summary>
    internal SearchQuery(
        IReadOnlyList<SearchClause> clauses,
        IReadOnlyList<string> positiveTextNeedles,
        bool isRunnable,
        bool onlyExclusions)
    {
        Clauses = clauses;
        PositiveTextNeedles = positiveTextNeedles;
        IsRunnable = isRunnable;
        // Set by the caller; a query of only negations would match most rows.
        OnlyExclusions = onlyExclusions;
    }

    /// <summary>All positive clauses, cost-ranked ready for the predicate builder.</summary>
    public IReadOnlyList<SearchClause> Clauses { get; }

    /// <summary>
    /// Just the free-text needles (operator and speaker-prefixed needles
    /// filtered out).
    /// </summary>
    public IReadOnlyList<string> PositiveTextNeedles { get; }

    /// <summary>
    /// False when the query should not be run yet.
    /// </summary>
    public bool IsRunnable { get; }

    /// <summary>True when every cost-ranked clause is a Not clause.</summary>
    public bool OnlyExclusions { get; }
}
