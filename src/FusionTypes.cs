/*
 * Declares two immutable positional records: one observation with an expected value and its fusion
 * evidence, and one report of validation counts.
 */
using CESelectionListModel;

namespace CESelectionListBuilder;

/// <summary>
/// Record equality is by value: two observations are equal only when all five fields compare equal.
/// </summary>
public sealed record FusionObservation(string Id, string BertTextHash, string GroupId, string Expected, BertFusionEvidence Evidence);

public sealed record FusionValidationReport(int Documents, int IndependentObservations, int Accepted, int Errors, double ErrorUpperBound, bool Certified, int BaseCorrect, int BertCorrect, int CombinedCorrect, int Improved, int Worsened);
