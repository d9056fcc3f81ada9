/*
 * Condenses evaluation results into counts and a pass percentage.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALVINO.Ids {
internal sealed class IdsReviewStatistics {
    public int Checks,Passed,Failed,Unknown,Missing,Prohibited,Elements;
    /// <summary>
    /// Passed share of checks as a percentage, e.g. 6 of 8 gives 75, and 0 with no checks.
    /// </summary>
    public double Score{get{return Checks==0?0:100.0*Passed/Checks;}}
    public static IdsReviewStatistics Calculate(IEnumerable<IdsResult> results) {
        // Passing summaries are dropped unless the specification had no requirements; failing or
        // uncertain summaries still count.
        List<IdsResult> checks=results.Where(r=>r!=null&&r.Outcome!=IdsOutcome.NotApplicable&&(!r.Summary||r.Outcome!=IdsOutcome.Pass||r.SummaryOnlyCheck)).ToList();
        return new IdsReviewStatistics{Checks=checks.Count,Passed=checks.Count(r=>r.Outcome==IdsOutcome.Pass),Failed=checks.Count(r=>r.Outcome==IdsOutcome.Fail),Unknown=checks.Count(r=>r.Outcome==IdsOutcome.Unknown||r.Outcome==IdsOutcome.Ambiguous),Missing=checks.Count(r=>r.Missing),Prohibited=checks.Count(r=>r.Prohibited&&r.Outcome==IdsOutcome.Fail),Elements=checks.Where(r=>r.ElementKey!="").Select(r=>r.ElementKey).Distinct().Count()};
    }
}
}
