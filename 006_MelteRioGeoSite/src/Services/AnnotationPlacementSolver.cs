/*
 * Chooses one placement per annotation balloon from a list of candidates for each, so that the
 * chosen placements do not collide. Each Candidate bundles a balloon body, its leader segments, an
 * optional arrow box and a cost, and caches a bounding envelope. BestEffort makes a single greedy
 * pass that scores overlaps as penalties and does not reject a choice because of them. TrySolve
 * demands a conflict-free set, judged pair by pair through PairClear. It first runs seeded
 * min-conflicts local search with restarts, then falls back to backtracking with forward checking
 * under visit and time caps.
 */
namespace MelteRio.GeoSite.Services;

// English: The placement of a balloon is chosen against every other balloon at the same
// time. A balloon cannot be fitted with a local rule: the position that looks empty now
// may be the one that forces another balloon through the valve later.
internal static class AnnotationPlacementSolver
{
    /// <summary>
    /// One possible placement of a single annotation, where a lower Cost is preferred by both
    /// solvers. ArrowLength only affects the order in which TrySolve seeds annotations.
    /// </summary>
    internal sealed record Candidate<T>(
        T Target,
        DocumentationLayout.Box Body,
        List<(DocumentationLayout.Point From, DocumentationLayout.Point To)> Leaders,
        double Cost,
        DocumentationLayout.Box? Arrow = null,
        double ArrowLength = 0d)
    {
        /// <summary>
        /// Bounding box of the body, the arrow and both endpoints of every leader, which PairClear
        /// tests first.
        /// </summary>
        internal DocumentationLayout.Box Envelope { get; } =
            EnvelopeOf(Body, Leaders, Arrow);

        private static DocumentationLayout.Box EnvelopeOf(
            DocumentationLayout.Box body,
            List<(DocumentationLayout.Point From, DocumentationLayout.Point To)> leaders,
            DocumentationLayout.Box? arrow)
        {
            // Example: a body from (0,0) to (10,5) and one leader from (10,2) to (20,8) give an
            // envelope from (0,0) to (20,8). With no arrow and no leaders, the envelope equals the
            // body.
            double left = body.Left, right = body.Right, bottom = body.Bottom, top = body.Top;
            if (arrow is { } a)
            {
                left = Math.Min(left, a.Left);
                right = Math.Max(right, a.Right);
                bottom = Math.Min(bottom, a.Bottom);
                top = Math.Max(top, a.Top);
            }
            foreach ((DocumentationLayout.Point from, DocumentationLayout.Point to) in leaders)
            {
                left = Math.Min(left, Math.Min(from.X, to.X));
                right = Math.Max(right, Math.Max(from.X, to.X));
                bottom = Math.Min(bottom, Math.Min(from.Y, to.Y));
                top = Math.Max(top, Math.Max(from.Y, to.Y));
            }
            return new DocumentationLayout.Box(left, bottom, right, top);
        }
    }

    /// <summary>
    /// Walks the domains in the given order and never revisits a choice, so an early annotation can
    /// take a spot a later one needed. The result is in domain order and may still contain
    /// collisions.
    /// </summary>
    internal static List<Candidate<T>> BestEffort<T>(
        IReadOnlyList<List<Candidate<T>>> domains, double gap)
    {
        List<Candidate<T>> chosen = new();
        foreach (List<Candidate<T>> candidates in domains)
        {
            if (candidates.Count == 0)
            {
                throw new InvalidOperationException("Faltan candidatos para una anotación.");
            }
            // On equal totals the first candidate in list order wins, because OrderBy is stable.
            chosen.Add(candidates.OrderBy(c => Penalty(c) + c.Cost).First());
        }
        return chosen;

        // English: The leader is not the balloon. A leader may cross a text envelope or
        // even a balloon when no separate route exists, but the balloon itself remains
        // defended with the larger purpose gap.
        double Penalty(Candidate<T> c)
        {
            // Only already chosen candidates count, and arrows are ignored. Example: a candidate
            // whose gap-expanded body overlaps one chosen body, and one of whose leaders crosses
            // another chosen body, scores 1000 + 100 = 1100 before its own Cost is added.
            return chosen.Sum(other =>
                (c.Body.Expand(gap).Overlaps(other.Body) ? 1000d : 0d) +
                c.Leaders.Count(l => DocumentationLayout.SegmentHitsBox(l.From, l.To, other.Body)) * 100 +
                other.Leaders.Count(l => DocumentationLayout.SegmentHitsBox(l.From, l.To, c.Body)) * 100);
        }
    }

    /// <summary>
    /// Returns true with candidates whose every pair passes PairClear, or false with an empty list.
    /// Both phases share one stopwatch, so time spent in local search counts toward the 25-second
    /// backtracking limit.
    /// </summary>
    internal static bool TrySolve<T>(
        IReadOnlyList<List<Candidate<T>>> domains, double clearance,
        out List<Candidate<T>> result)
    {
        // An empty domain makes a solution impossible, so local search is skipped and Search
        // rejects it on its first call.
        bool missing = domains.Any(d => d.Count == 0);

        // The fixed seed repeats the random choices between runs on the same input, though the
        // time limits can still stop runs at different points.
        Random random = new(73019);
        int visits = 0;
        System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();

        // English: Local search can wander away from a solution that already exists. It is
        // tried first and bounded by restarts and time, so a deadline never becomes an
        // arbitrary arrangement accepted merely because the search ran out of patience.
        const int restarts = 24;
        for (int restart = 0; !missing && restart < restarts && timer.Elapsed.TotalSeconds < 8d; restart++)
        {
            Candidate<T>[] current = new Candidate<T>[domains.Count];
            // Smallest domains are seeded first, and among equals those whose first candidate has
            // an arrow, so the most constrained annotations claim space before flexible ones.
            List<int> order = Enumerable.Range(0, domains.Count)
                .OrderBy(i => domains[i].Count)
                .ThenBy(i => domains[i][0].ArrowLength > 0d ? 0 : 1)
                .ToList();
            List<int> assigned = new();
            foreach (int i in order)
            {
                int bestConflicts = int.MaxValue;
                List<Candidate<T>> best = new();
                foreach (Candidate<T> candidate in domains[i])
                {
                    int conflicts = assigned.Count(id => !PairClear(candidate, current[id], clearance));
                    if (conflicts < bestConflicts) { bestConflicts = conflicts; best.Clear(); }
                    if (conflicts == bestConflicts) { best.Add(candidate); }
                }
                // The first restart takes the cheapest of the least-conflicting candidates. Later
                // restarts pick at random among the twelve cheapest to start from other
                // arrangements.
                List<Candidate<T>> ordered = best.OrderBy(c => c.Cost).Take(restart == 0 ? 1 : 12).ToList();
                current[i] = ordered[random.Next(ordered.Count)];
                assigned.Add(i);
            }

            // Holds the move at which each annotation last changed; the value -100 makes every
            // annotation eligible at the start.
            int[] recent = Enumerable.Repeat(-100, domains.Count).ToArray();
            int bestScore = int.MaxValue;
            int stale = 0;
            for (int move = 0; move < 700 && timer.Elapsed.TotalSeconds < 8d; move++)
            {
                // Every pair is recounted on each move, so a move costs quadratic time in the
                // number of annotations. The array counts holds each annotation's collisions, and
                // score holds the number of colliding pairs.
                int[] counts = new int[domains.Count];
                int score = 0;
                for (int a = 0; a < current.Length; a++)
                {
                    for (int b = a + 1; b < current.Length; b++)
                    {
                        if (PairClear(current[a], current[b], clearance)) { continue; }
                        counts[a]++; counts[b]++; score++;
                    }
                }
                if (score == 0)
                {
                    result = current.ToList();
                    GeoSiteLog.Write("JOINT_LAYOUT_SEARCH",
                        $"Variables={domains.Count}; candidatos={domains.Sum(d => d.Count)}; " +
                        $"reparación={restart}/{move}; segundos={timer.Elapsed.TotalSeconds:F3}; solución=True");
                    return true;
                }
                // bestScore resets on each restart. After 131 moves in a row without a new best,
                // this restart is abandoned.
                if (score < bestScore) { bestScore = score; stale = 0; } else if (++stale > 130) { break; }
                // An annotation changed in the last two moves is skipped so the search does not
                // undo its own step, unless every conflicted annotation is that recent. Example:
                // an annotation changed at move 5 becomes eligible again at move 8.
                List<int> conflicted = Enumerable.Range(0, counts.Length)
                    .Where(i => counts[i] > 0 && move - recent[i] > 2).ToList();
                if (conflicted.Count == 0) { conflicted = Enumerable.Range(0, counts.Length).Where(i => counts[i] > 0).ToList(); }
                int changed = conflicted[random.Next(conflicted.Count)];
                int bestChanged = int.MaxValue;
                List<Candidate<T>> options = new();
                foreach (Candidate<T> candidate in domains[changed])
                {
                    // Only alternatives to the current candidate count. If the domain holds just
                    // one candidate, options stays empty, nothing changes and the move is spent.
                    if (ReferenceEquals(candidate, current[changed])) { continue; }
                    int conflicts = 0;
                    for (int i = 0; i < current.Length; i++)
                    {
                        if (i == changed || PairClear(candidate, current[i], clearance)) { continue; }
                        conflicts++;
                        // Stops counting once this candidate is already worse than the best found,
                        // since it can no longer tie.
                        if (conflicts > bestChanged) { break; }
                    }
                    if (conflicts < bestChanged) { bestChanged = conflicts; options.Clear(); }
                    if (conflicts == bestChanged) { options.Add(candidate); }
                }
                if (options.Count > 0)
                {
                    List<Candidate<T>> pick = options.OrderBy(c => c.Cost).Take(12).ToList();
                    current[changed] = pick[random.Next(pick.Count)];
                    recent[changed] = move;
                }
            }
        }

        // English: When local search finds nothing, an exhaustive backtracking search with
        // forward checking decides whether a clear arrangement exists at all.
        Dictionary<int, List<Candidate<T>>> pending = domains.Select((values, id) => (values, id))
            .ToDictionary(p => p.id, p => p.values);
        // Search fills this list in the order annotations are branched on, not in domain order;
        // each candidate still carries its Target.
        List<Candidate<T>> chosen = new();
        bool ok = Search(pending);
        result = ok ? chosen.ToList() : new List<Candidate<T>>();
        GeoSiteLog.Write("JOINT_LAYOUT_SEARCH",
            $"Variables={domains.Count}; candidatos={domains.Sum(d => d.Count)}; visitas={visits}; " +
            $"segundos={timer.Elapsed.TotalSeconds:F3}; solución={ok}");
        return ok;

        // pending maps each annotation index to its candidates that are still clear of every
        // choice made so far. Reaching an empty map therefore means all chosen pairs are clear.
        bool Search(Dictionary<int, List<Candidate<T>>> pending)
        {
            if (pending.Count == 0) { return true; }
            // After 250,000 calls, or 25 seconds since TrySolve started, the search ends as a
            // failure.
            if (++visits > 250_000 || timer.Elapsed.TotalSeconds > 25) { return false; }
            if (pending.Any(p => p.Value.Count == 0)) { return false; }

            // English: MRV: the variable with the fewest remaining candidates is branched on
            // first, and its candidates are tried in cost order.
            KeyValuePair<int, List<Candidate<T>>> next = pending.MinBy(p => p.Value.Count);
            int id = next.Key;
            List<KeyValuePair<int, List<Candidate<T>>>> others = pending
                .Where(p => p.Key != id)
                .OrderBy(p => p.Value.Count)
                .ToList();
            List<Candidate<T>> ordered = next.Value
                .OrderBy(c => c.Cost)
                .ToList();
            // Candidates are taken in blocks of twelve by cost; within a block, those that
            // prune the other domains least are tried first.
            for (int start = 0; start < ordered.Count; start += 12)
            {
                List<(Candidate<T> Candidate, Dictionary<int, List<Candidate<T>>> Pending, double Score)> options = new();
                foreach (Candidate<T> candidate in ordered.Skip(start).Take(12))
                {
                    // Forward checking: builds the filtered domains the recursion would see if
                    // this candidate were chosen.
                    Dictionary<int, List<Candidate<T>>> remaining = new();
                    bool viable = true;
                    double score = 0d;
                    foreach (KeyValuePair<int, List<Candidate<T>>> p in others)
                    {
                        List<Candidate<T>> values = new();
                        foreach (Candidate<T> other in p.Value)
                        {
                            if (PairClear(candidate, other, clearance)) { values.Add(other); }
                        }
                        // A candidate that leaves another annotation with no option is dropped
                        // without recursing.
                        if (values.Count == 0) { viable = false; break; }
                        remaining.Add(p.Key, values);
                        // Adds the fraction of that domain removed. Keeping 4 of 10 adds 0.6, so
                        // lower totals leave more room for the rest.
                        score += 1d - (double)values.Count / p.Value.Count;
                    }
                    if (!viable) { continue; }
                    options.Add((candidate, remaining, score));
                }
                foreach ((Candidate<T> candidate, Dictionary<int, List<Candidate<T>>> remaining, double _) in
                    options.OrderBy(p => p.Score).ThenBy(p => p.Candidate.Cost))
                {
                    // The choice is pushed before recursing and popped on failure, which keeps
                    // chosen matching the current path.
                    chosen.Add(candidate);
                    if (Search(remaining)) { return true; }
                    chosen.RemoveAt(chosen.Count - 1);
                    // Checked after each failed branch, so a timeout unwinds at once instead of
                    // trying further siblings.
                    if (timer.Elapsed.TotalSeconds > 25) { return false; }
                }
                if (timer.Elapsed.TotalSeconds > 25) { return false; }
            }
            return false;
        }
    }

    // English: The envelopes avoid the pairwise work when they are separated. Otherwise
    // every visible primitive is kept: balloon-balloon, balloon-leader, leader-leader,
    // arrow-arrow, and arrow-balloon or arrow-leader.
    private static bool PairClear<T>(Candidate<T> a, Candidate<T> b, double clearance)
    {
        if (!a.Envelope.Expand(clearance).Overlaps(b.Envelope)) { return true; }
        if (a.Body.Expand(clearance).Overlaps(b.Body)) { return false; }
        // Arrow against body keeps the clearance, while arrow against arrow rejects only an actual
        // overlap.
        if (a.Arrow is { } arrowA &&
            (arrowA.Expand(clearance).Overlaps(b.Body) || b.Arrow is { } arrowB && arrowA.Overlaps(arrowB)))
        {
            return false;
        }
        if (b.Arrow is { } arrow && arrow.Expand(clearance).Overlaps(a.Body)) { return false; }

        // Leaders must keep clearance from the other balloon's body, but only need to avoid
        // touching its arrow box.
        DocumentationLayout.Box bodyA = a.Body.Expand(clearance);
        DocumentationLayout.Box bodyB = b.Body.Expand(clearance);
        foreach ((DocumentationLayout.Point from, DocumentationLayout.Point to) in a.Leaders)
        {
            if (!DocumentationLayout.SegmentHitsBox(from, to, bodyB) &&
                !(b.Arrow is { } targetB && DocumentationLayout.SegmentHitsBox(from, to, targetB)))
            {
                continue;
            }
            return false;
        }
        foreach ((DocumentationLayout.Point from, DocumentationLayout.Point to) in b.Leaders)
        {
            if (!DocumentationLayout.SegmentHitsBox(from, to, bodyA) &&
                !(a.Arrow is { } targetA && DocumentationLayout.SegmentHitsBox(from, to, targetA)))
            {
                continue;
            }
            return false;
        }
        // Leader against leader rejects only a crossing, tested with the segments in both orders,
        // so leaders that run close without crossing are allowed.
        foreach ((DocumentationLayout.Point fromA, DocumentationLayout.Point toA) in a.Leaders)
        {
            foreach ((DocumentationLayout.Point fromB, DocumentationLayout.Point toB) in b.Leaders)
            {
                if (DocumentationLayout.SegmentsCross(fromA, toA, fromB, toB) ||
                    DocumentationLayout.SegmentsCross(fromB, toB, fromA, toA))
                {
                    return false;
                }
            }
        }
        return true;
    }
}
