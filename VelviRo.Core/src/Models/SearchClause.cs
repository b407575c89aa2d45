namespace VelviRo.Core.Models;

/// <summary>
/// One clause in a tokenized search query.
/// </summary>
public abstract record SearchClause
{
    /// <summary>
    /// Cost ranking used to order clauses within the AND group. Lower cost runs
    /// first so we can early-exit on a narrowing predicate.
    /// </summary>
    public abstract int CostRank { get; }

    /// <summary>General free-text needle. Matches against the flat blob.</summary>
    public sealed record Text(SearchNeedle Needle)
        : SearchClause
    {
        /// <summary>
        /// Rank 2, the costliest: free text searches the whole flat blob, so it runs after every
        /// narrower clause.
        /// </summary>
        public override int CostRank => 2;
    }

    /// <summary>
    /// Prefixed by "speaker:" / "person:" / "@". Matches against the speaker-only
    /// blob so a transcript word that happens to match the same string in body
    /// prose doesn't false-positive.
    /// </summary>
    public sealed record Speaker(SearchNeedle Needle)
        : SearchClause
    {
        /// <summary>
        /// Rank 1 scans only the short speaker field, so it runs before free text.
        /// </summary>
        public override int CostRank => 1;
    }

    /// <summary>
    /// Prefixed by "recording:" / "meeting:" / "call:" / "session:" / "with:".
    /// Matches against the title-name field, not the body flat, so it
    /// doesn't false-positive on body words.
    /// </summary>
    public sealed record Recording(SearchNeedle Needle)
        : SearchClause
    {
        public override int CostRank => 1;
    }

    /// <summary>
    /// Date-prefix clauses, resolved against the per-conversation integer day
    /// ordinal.
    /// </summary>
    public sealed record DateAfter(int Ordinal) : SearchClause
    {
        /// <summary>
        /// Rank 0 is the cheapest: comparing integers on the day ordinal needs no string scan, so
        /// date filters narrow first.
        /// </summary>
        public override int CostRank => 0;
    }

    public sealed record DateBefore(int Ordinal) : SearchClause
    {
        public override int CostRank => 0;
    }

    /// <summary>
    /// Lo and Hi bound the day's ordinal range; how the bounds compare is left to the matcher.
    /// </summary>
    public sealed record DateOn(int Lo, int Hi) : SearchClause
    {
        public override int CostRank => 0;
    }

    /// <summary>
    /// Excluded counterpart of a positive clause.
    /// </summary>
    public sealed record Not(SearchClause Inner) : SearchClause
    {
        /// <summary>
        /// A negated clause takes the rank of the clause it wraps, so excluding a date stays as
        /// cheap as matching one.
        /// </summary>
        public override int CostRank => Inner.CostRank;
    }
}
