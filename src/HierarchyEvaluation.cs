/*
 * Extends an existing evaluation report with a hierarchy comparison. For each prediction method
 * the model offers, every dataset row's text is predicted, and the top parent label drives
 * work-process recognition over the row's pages. Selection-list and work-process accuracy are then
 * aggregated per method. Results for SVM, plus OCSVM when the model has a hybrid part, are written
 * under hierarchyComparison in the report JSON, which is read and rewritten in place.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CESelectionListModel;

namespace CESelectionListBuilder;

internal static class HierarchyEvaluation {
    public static void Append(string modelFolder, DatasetSnapshot snapshot, string reportPath, CancellationToken ct) {
        // Nothing is added when no row carries a work-process key, so the report is left
        // untouched.
        if (!snapshot.Rows.Any(r => !string.IsNullOrEmpty(r.WorkProcessKey))) return;
        using var model = new ModelSnapshot(modelFolder);
        var methods = model.Hybrid == null ? new[] { PredictionMethod.Svm } : new[] { PredictionMethod.Svm, PredictionMethod.Ocsvm };
        var comparison = new Dictionary<string, object>();
        foreach (var method in methods) {
            var rows = new List<Row>(); var work = new List<WorkProcessComparison>(); foreach (var row in snapshot.Rows) {
                ct.ThrowIfCancellationRequested(); var text = Encoding.UTF8.GetString(File.ReadAllBytes(row.TextPath));
                var pages = row.PageLengths == null ? null : row.ReadPages(text);
                var prediction = model.Predict(text, extractionProfile: row.ExtractionProfile ?? "", method: method, pageTexts: pages);
                // An Unmatched decision or an empty top-three maps the parent to the unknown
                // label, which counts as correct only when the expected label is also unknown.
                var parent = prediction.DecisionStatus == "Unmatched" ? DatasetStore.UnknownLabel : prediction.TopThree.FirstOrDefault() ?? DatasetStore.UnknownLabel;
                // Rows stored without page lengths get no pages, so they are recorded with status
                // PageBoundariesUnavailable instead of being recognized.
                var recognition = pages == null ? new("PageBoundariesUnavailable", []) : model.WorkProcesses.Recognize(parent, pages);
                rows.Add(new Row(row.Label, parent, prediction.TopThree, row.WorkProcessKey!, recognition));
                if (pages != null && !string.IsNullOrWhiteSpace(row.WorkProcessKey)) work.Add(WorkProcessEvaluation.Compare(model, parent, row.Label, row.WorkProcessKey!, pages));
            }
            var hierarchyRows = rows.Where(r => !string.IsNullOrEmpty(r.WorkLabel)).ToArray();
            var workCorrectRows = hierarchyRows.Where(r => r.ParentCorrect).ToArray();
            var perClass = rows.Select(r => r.Expected).Concat(rows.Select(r => r.Predicted)).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).Select(label => {
                // Precision divides by the predicted count and recall by the actual count; F1
                // written as 2tp/(act+pred) is their harmonic mean, e.g. tp 3, act 4, pred 5 gives
                // 6/9 ≈ 0.667.
                int tp = rows.Count(r => r.Expected == label && r.Predicted == label), act = rows.Count(r => r.Expected == label), pred = rows.Count(r => r.Predicted == label);
                return new { label, actual = act, truePositive = tp, precision = Ratio(tp, pred), recall = Ratio(tp, act), f1 = Ratio(2 * tp, act + pred) };
            }).ToArray();
            comparison[method.ToString().ToLowerInvariant()] = new {
                summary = WorkProcessEvaluation.Summary(work), formRows = rows.Count,
                selectionListTop1 = Ratio(rows.Count(r => r.ParentCorrect), rows.Count),
                selectionListTop3 = Ratio(rows.Count(r => r.Top.Contains(r.Expected) || r.Expected == DatasetStore.UnknownLabel && r.ParentCorrect), rows.Count),
                macroF1 = perClass.Length == 0 ? 0 : perClass.Average(r => r.f1), perClass,
                workProcess = new {
                    workRows = hierarchyRows.Length,
                    workResolution = Ratio(hierarchyRows.Count(r => r.Work.Status == "Resolved"), hierarchyRows.Length),
                    correctedWorkRows = workCorrectRows.Length,
                    correctedWorkResolution = workCorrectRows.Length == 0 ? (double?)null : Ratio(workCorrectRows.Count(r => r.Work.Status == "Resolved"), workCorrectRows.Length),
                    correctedWorkExactTop1 = workCorrectRows.Length == 0 ? (double?)null : Ratio(workCorrectRows.Count(r => r.WorkCorrect), workCorrectRows.Length),
                    work2Top1 = Ratio(workCorrectRows.Count(r => r.WorkCorrect), hierarchyRows.Length),
                    pageBoundariesUnavailable = hierarchyRows.Count(r => r.Work.Status == "PageBoundariesUnavailable"),
                    selectionCorrected = false
                }
            };
        }
        // The existing report is parsed, and only the hierarchyComparison key is replaced before
        // the report is written back.
        var report = JsonNode.Parse(File.ReadAllText(reportPath))!.AsObject(); report["hierarchyComparison"] = JsonSerializer.SerializeToNode(new {
            datasetId = snapshot.DatasetId,
            methods = comparison,
            note = "Same documents and SVM weights for both methods. Unresolved work processes count as incorrect. No work-process statistical release."
        }, ModelJson.Options); File.WriteAllText(reportPath, report.ToJsonString(ModelJson.Options));
    }
    /// <summary>
    /// A zero denominator yields 0 rather than NaN.
    /// </summary>
    private static double Ratio(int n, int d) => d == 0 ? 0 : (double)n / d;
    private sealed record Row(string Expected, string Predicted, string[] Top, string WorkLabel, WorkProcessRecognition Work) {
        public bool ParentCorrect => Expected == Predicted;
        /// <summary>
        /// Single() throws unless a resolved recognition has exactly one candidate.
        /// </summary>
        public bool WorkCorrect => Work.Status == "Resolved" && Work.Candidates.Single().Key == WorkLabel;
    }
}
