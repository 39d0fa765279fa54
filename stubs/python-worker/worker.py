# Stand-in replacement of the bundled Python worker of this library (CESelectionListBuilder),
# written from its callers (src/BuilderRunner.cs, src/BuilderHybrid.cs), using Debian's
# scikit-learn, numpy, scipy and onnx. Started as: python.exe -I -B worker.py --request <request.json>
import hashlib, json, math, os, shutil, sys, traceback, uuid

import numpy as np
import onnx
from onnx import TensorProto, helper, numpy_helper
from scipy.cluster.hierarchy import fcluster, linkage
from scipy.spatial.distance import squareform
from scipy.stats import beta
from sklearn.feature_extraction.text import TfidfVectorizer
from sklearn.linear_model import LogisticRegression
from sklearn.metrics.pairwise import cosine_distances
from sklearn.model_selection import GroupKFold
from sklearn.svm import LinearSVC

GROUPING = "training-word3-5-tfidf-complete-link-v1"
HYBRID = "catalog-svm-top8-logistic-v1"
PRESERVED = ["model.onnx", "tfidf.json", "weights.npz", "catalog.json"]


class Failure(Exception):
    pass


def say(kind, message):
    print(json.dumps({"type": kind, "message": message}), flush=True)


def read_text(path):
    with open(path, encoding="utf-8", newline="") as f:
        return f.read()


def load(path):
    return json.loads(read_text(path))


def dump(path, value):
    with open(path, "w", encoding="utf-8", newline="") as f:
        json.dump(value, f, ensure_ascii=False)


def sha256(path):
    with open(path, "rb") as f:
        return hashlib.sha256(f.read()).hexdigest()


class Model:
    def __init__(self, vec, classes, coef, intercept, hybrid=None):
        self.vec, self.classes, self.coef, self.intercept, self.hybrid = vec, classes, coef, intercept, hybrid

    def scores(self, X):
        return np.asarray(X @ self.coef.T) + self.intercept


def load_model(folder):
    t = load(os.path.join(folder, "tfidf.json"))
    vec = TfidfVectorizer(vocabulary=t["vocabulary"])
    vec.idf_ = np.array(t["idf"], dtype=np.float64)
    with np.load(os.path.join(folder, "weights.npz")) as w:
        coef, intercept = w["coef"], w["intercept"]
    hybrid_path = os.path.join(folder, "hybrid.json")
    return Model(vec, list(t["classes"]), coef, intercept, load(hybrid_path) if os.path.exists(hybrid_path) else None)


def svm_fit(X, y, C):
    svm = LinearSVC(C=C, random_state=0).fit(X, y)
    coef, b = svm.coef_, svm.intercept_
    if len(svm.classes_) == 2:
        coef, b = np.vstack([-coef[0], coef[0]]), np.array([-b[0], b[0]])
    return [str(c) for c in svm.classes_], np.ascontiguousarray(coef, np.float64), np.ascontiguousarray(b, np.float64)


def svm_rank(s):
    return sorted(range(len(s)), key=lambda i: (-s[i], i))


def candidates(classes, s, evidence):
    hits = (evidence.get("additionalSignals") or {"hits": []})["hits"]
    result = []
    for i in svm_rank(s)[:min(8, len(classes))]:
        label = classes[i]
        signal = sum((float(h["weight"]) for h in hits if h["processKey"] == label), 0.0)
        result.append((label, [float(s[i]), float(evidence["scores"].get(label, 0.0)), signal]))
    return result


def hybrid_rank(hybrid, classes, s, evidence):
    ranked = []
    for position, (label, f) in enumerate(candidates(classes, s, evidence)):
        z = float(hybrid["bias"])
        for w, x in zip(hybrid["weights"], f):
            z += w * x
        try:
            score = 1.0 / (1.0 + math.exp(-z))
        except OverflowError:
            score = 0.0
        ranked.append((score, position, label, f))
    ranked.sort(key=lambda t: (-t[0], t[1]))
    return [t[2] for t in ranked], [t[0] for t in ranked], [t[3] for t in ranked]


def own_rank(model, s, evidence):
    if model.hybrid:
        labels, scores, _ = hybrid_rank(model.hybrid, model.classes, s, evidence)
        return labels, scores
    order = svm_rank(s)
    return [model.classes[i] for i in order], [float(s[i]) for i in order]


def grouping(req, rows, texts):
    similarity = req["groupingSimilarity"]
    try:
        G = TfidfVectorizer(ngram_range=(3, 5)).fit_transform(texts)
    except ValueError:  # empty vocabulary: every row alone
        G = None
    if G is None:
        clusters = list(range(1, len(rows) + 1))
    elif len(rows) == 1:
        clusters = [1]
    else:
        condensed = squareform(cosine_distances(G), checks=False)
        clusters = fcluster(linkage(condensed, method="complete"), t=1 - similarity, criterion="distance")
    assignments = [{"id": r["id"], "textHash": r["textHash"], "declaredGroupId": r.get("groupId"),
                    "groupId": r.get("groupId") or "auto-%d" % int(c)} for r, c in zip(rows, clusters)]
    content = {"algorithm": GROUPING, "datasetId": req["datasetId"], "similarity": similarity, "assignments": assignments}
    analysis = hashlib.sha256(json.dumps(content, sort_keys=True, ensure_ascii=False, separators=(",", ":"))
                              .encode("utf-8")).hexdigest()
    return {"algorithm": GROUPING, "datasetId": req["datasetId"], "similarity": similarity,
            "analysisId": analysis, "assignments": assignments}


def evidence_by_row(req):
    return {e["exampleId"]: e["evidence"] for e in load(req["evidencePath"])["examples"]}


def train_hybrid(req, model, rows, X, S, groups):
    say("progress", "Training hybrid on %d documents." % len(rows))
    evidence = evidence_by_row(req)
    y = np.array([r["label"] for r in rows], dtype=object)
    oof = S.copy()
    n_groups = len(set(groups))
    if n_groups >= 2:
        for train, held in GroupKFold(n_splits=min(5, n_groups)).split(X, y, groups):
            if set(y[train]) == set(model.classes):
                _, coef, b = svm_fit(X[train], y[train], float(req["regularization"]))
                oof[held] = np.asarray(X[held] @ coef.T) + b
    features, target = [], []
    for k, r in enumerate(rows):
        for label, f in candidates(model.classes, oof[k], evidence[r["id"]]):
            features.append(f)
            target.append(1 if label == r["label"] else 0)
    if len(set(target)) < 2:
        return [1.0, 0.0, 0.0], 0.0
    lr = LogisticRegression(random_state=0).fit(np.array(features, dtype=np.float64), target)
    return [float(v) for v in lr.coef_[0]], float(lr.intercept_[0])


def write_svm(out, req, model):
    dump(os.path.join(out, "tfidf.json"), {"classes": model.classes,
         "vocabulary": [str(t) for t in model.vec.get_feature_names_out()], "idf": model.vec.idf_.tolist()})
    np.savez(os.path.join(out, "weights.npz"), coef=model.coef, intercept=model.intercept)
    F, C = model.coef.shape[1], model.coef.shape[0]
    graph = helper.make_graph(
        [helper.make_node("MatMul", ["features", "W"], ["product"]), helper.make_node("Add", ["product", "B"], ["scores"])],
        "linear-svm", [helper.make_tensor_value_info("features", TensorProto.DOUBLE, ["N", F])],
        [helper.make_tensor_value_info("scores", TensorProto.DOUBLE, ["N", C])],
        [numpy_helper.from_array(np.ascontiguousarray(model.coef.T), "W"), numpy_helper.from_array(model.intercept, "B")])
    onnx.save(helper.make_model(graph), os.path.join(out, "model.onnx"))
    shutil.copyfile(req["catalog"], os.path.join(out, "catalog.json"))


def fresh_acceptance(req):
    return {"calibrated": False, "calibrationDatasetId": None, "minimumScore": None, "minimumMargin": None,
            "reason": None, "testDatasetId": None, "freshTest": False, "accepted": 0, "errors": 0,
            "errorUpperBound": None, "certified": False, "confidenceLevel": req["confidenceLevel"],
            "maximumErrorRate": req["maximumErrorRate"]}


def write_parity(req, model, texts, X, S):
    dense = X.toarray()
    dump(req["parityPath"], [{"text": t, "features": dense[k].tolist(), "scores": S[k].tolist(),
                              "top3": [model.classes[i] for i in svm_rank(S[k])[:3]]} for k, t in enumerate(texts)])
    if req.get("parityHybridPath"):
        items = []
        for sample in load(req["evidencePath"])["samples"]:
            s = model.scores(model.vec.transform([sample["text"]]))[0]
            labels, scores, features = hybrid_rank(model.hybrid, model.classes, s, sample["evidence"])
            items.append({"pages": sample["pages"], "text": sample["text"], "labels": labels, "top3": labels[:3],
                          "scores": scores, "features": features})
        dump(req["parityHybridPath"], items)


def thresholds(ranked):
    # ranked: (top score, margin, correct) of the matched rows; widest coverage without an error.
    if not ranked:
        return 1.0, 1.0, "NO_SAFE_CALIBRATION_COVERAGE", 0
    top = np.array([r[0] for r in ranked]); margin = np.array([r[1] for r in ranked])
    correct = np.array([r[2] for r in ranked])
    margins = sorted(set(margin.tolist()))
    best, pair = 0, None
    for s in sorted(set(top.tolist())):
        # For a fixed s the coverage only shrinks as m grows, so the first m without a covered
        # error is the only pair of this s that the ascending search can keep.
        selected = top >= s
        wrong = margin[selected & ~correct]
        valid = [m for m in margins if not wrong.size or m > wrong.max()]
        if valid:
            covered = int((selected & (margin >= valid[0])).sum())
            if covered > best:
                best, pair = covered, (s, valid[0])
    if pair is None:
        return float(top.max()) + 1, float(margin.max()) + 1, "NO_SAFE_CALIBRATION_COVERAGE", 0
    return pair[0], pair[1], "CALIBRATED_REQUIRES_INDEPENDENT_TEST", best


def run(request_path):
    req = load(request_path)
    op, rows = req["operation"], req["rows"]
    say("progress", "%s: %d documents" % (op, len(rows)))
    texts = [read_text(r["textPath"]) for r in rows]
    if op == "group":
        dump(req["report"], grouping(req, rows, texts))
        return
    if op not in ("train", "calibrate", "test", "refit-hybrid"):
        raise Failure("Unknown operation: %s" % op)
    out = req["output"]
    source = load(os.path.join(req["sourceModel"], "manifest.json")) if op != "train" else None
    if op == "test" and not source["acceptance"]["calibrated"]:
        raise Failure("Calibrate this version before an independent test.")
    os.makedirs(out, exist_ok=True)
    if op == "train":
        vec = TfidfVectorizer()
        X = vec.fit_transform(texts)
        classes, coef, b = svm_fit(X, np.array([r["label"] for r in rows], dtype=object), float(req["regularization"]))
        model = Model(vec, classes, coef, b)
        write_svm(out, req, model)
        say("progress", "SVM trained: %d classes, %d terms." % (len(classes), coef.shape[1]))
    else:
        for name in (PRESERVED if op == "refit-hybrid" else source["files"]):
            shutil.copyfile(os.path.join(req["sourceModel"], name), os.path.join(out, name))
        model = load_model(out)
    X = model.vec.transform(texts)
    S = model.scores(X)
    report = {"operation": op, "versionId": req["versionId"], "datasetId": req["datasetId"], "rows": len(rows)}
    if op in ("train", "refit-hybrid"):
        model_id = uuid.uuid4().hex
        manifest = {"schema": 4 if req.get("additionalSignalsPath") else 3, "modelId": model_id,
                    "versionId": req["versionId"], "svmModelId": model_id, "sourceVersionId": None,
                    "sourceManifestSha256": None, "trainingDatasetId": req["datasetId"],
                    "trainingHashes": [r["textHash"] for r in rows], "regularization": float(req["regularization"]),
                    "textProfile": req["textProfile"], "calibrationDatasetId": None, "testDatasetId": None,
                    "files": {}, "allowAutomaticAcceptance": False, "acceptance": fresh_acceptance(req)}
        if op == "refit-hybrid":
            manifest.update(svmModelId=source["svmModelId"] if source.get("schema") in (3, 4) else source["modelId"],
                            sourceVersionId=source["versionId"], sourceManifestSha256=req["sourceManifestHash"],
                            trainingDatasetId=source["trainingDatasetId"], trainingHashes=source["trainingHashes"],
                            regularization=source["regularization"], textProfile=source["textProfile"])
        analysis = None
        if req.get("generateGrouping"):
            analysis = grouping(req, rows, texts)
            grouping_path = os.path.join(os.path.dirname(os.path.abspath(request_path)), "grouping.json")
            dump(grouping_path, analysis)
            say("progress", "Automatic grouping: %d groups." % len({a["groupId"] for a in analysis["assignments"]}))
        if req.get("trainHybrid"):
            groups = [a["groupId"] for a in analysis["assignments"]] if analysis else \
                [r.get("groupId") or r["id"] for r in rows]
            weights, bias = train_hybrid(req, model, rows, X, S, groups)
            model.hybrid = {"algorithm": HYBRID, "weights": weights, "bias": bias}
            if analysis:
                model.hybrid["trainingGrouping"] = {"algorithm": GROUPING, "analysisId": analysis["analysisId"],
                                                    "reportHash": sha256(grouping_path)}
            dump(os.path.join(out, "hybrid.json"), model.hybrid)
            shutil.copyfile(req["matchingCatalogPath"], os.path.join(out, "matching-catalog.json"))
            if req.get("additionalSignalsPath"):
                shutil.copyfile(req["additionalSignalsPath"], os.path.join(out, "additional-signals.json"))
            report["hybrid"] = {"weights": weights, "bias": bias}
        report.update(classes=model.classes, features=len(model.vec.idf_))
    else:
        evidence = evidence_by_row(req) if model.hybrid else {}
        matched = X.getnnz(axis=1) > 0
        ranked = []
        for k, r in enumerate(rows):
            if matched[k]:
                labels, scores = own_rank(model, S[k], evidence.get(r["id"]))
                ranked.append((scores[0], scores[0] - scores[1], labels[0] == r["label"]))
        manifest = dict(source)
        manifest.update(versionId=req["versionId"], sourceVersionId=source["versionId"],
                        sourceManifestSha256=req["sourceManifestHash"], allowAutomaticAcceptance=False)
        if op == "calibrate":
            minimum_score, minimum_margin, reason, covered = thresholds(ranked)
            acceptance = fresh_acceptance(req)
            acceptance.update(calibrated=True, calibrationDatasetId=req["datasetId"], minimumScore=minimum_score,
                              minimumMargin=minimum_margin, reason=reason)
            manifest.update(calibrationDatasetId=req["datasetId"], testDatasetId=None, acceptance=acceptance)
            report.update(matched=len(ranked), covered=covered, minimumScore=minimum_score,
                          minimumMargin=minimum_margin, reason=reason)
        else:
            acceptance = dict(source["acceptance"])
            # A calibration without safe coverage accepts nothing, whatever its placeholder thresholds.
            eligible = [] if acceptance["reason"] == "NO_SAFE_CALIBRATION_COVERAGE" else \
                [r for r in ranked if r[0] >= acceptance["minimumScore"] and r[1] >= acceptance["minimumMargin"]]
            n, errors = len(eligible), sum(1 for r in eligible if not r[2])
            bound = 1.0 if n == 0 or errors == n else float(beta.ppf(req["confidenceLevel"], errors + 1, n - errors))
            certified = bool(req["filteredKnownTestDocuments"]) and n > 0 and bound <= req["maximumErrorRate"]
            acceptance.update(testDatasetId=req["datasetId"], freshTest=bool(req["filteredKnownTestDocuments"]),
                              accepted=n, errors=errors, errorUpperBound=bound, certified=certified,
                              confidenceLevel=req["confidenceLevel"], maximumErrorRate=req["maximumErrorRate"],
                              reason="CERTIFIED" if certified else "TEST_NOT_CERTIFIED")
            manifest.update(testDatasetId=req["datasetId"], acceptance=acceptance)
            report.update(eligible=n, errors=errors, errorUpperBound=bound, certified=certified)
    manifest["files"] = {name: sha256(os.path.join(out, name)) for name in sorted(os.listdir(out)) if name != "manifest.json"}
    dump(os.path.join(out, "manifest.json"), manifest)
    write_parity(req, model, texts, X, S)
    dump(req["report"], report)
    say("progress", "%s finished: %s" % (op, req["versionId"]))


def main(argv):
    try:
        if len(argv) != 3 or argv[1] != "--request":
            raise Failure("Usage: worker.py --request <request.json>")
        run(argv[2])
    except Exception as error:
        traceback.print_exc()
        say("error", str(error) or type(error).__name__)
        return 1
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv))
