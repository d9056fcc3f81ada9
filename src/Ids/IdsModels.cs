/*
 * Declares check outcomes and the cardinalities an IDS facet can require.
 */
namespace VALVINO.Ids {
internal enum IdsOutcome {Pass,Fail,Unknown,Ambiguous,NotApplicable}
internal enum IdsCardinality {Required,Optional,Prohibited}
}
