/*
 * Keeps the labeled text datasets of a model root. Initialize ties the root to one process catalog
 * and one text profile. Import checks each document against that catalog and drops duplicates by a
 * normalized fingerprint. It keeps each document group within a single role, stages files under
 * data/incoming and then moves each finished batch into data/datasets. ReadAll merges the batch
 * manifests with corrections from page-metadata.json, and Snapshot then confirms that each role's
 * text files still match their recorded hashes. The public operations run under BuilderPaths.Lock
 * on ".datasets", and ImportFromLocator also holds ".operation".
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CESelectionListModel;
using CESelectionListModel.CatalogMatching;
namespace CESelectionListBuilder;
public static class DatasetStore
{
 /// <summary>
 /// Roles gives both the valid import roles and the incoming folder names. UnknownLabel is accepted
 /// for calibration and test documents but is rejected for training.
 /// </summary>
 public static readonly string[] Roles={"training","calibration","test"}; public const string UnknownLabel="__SELECTIONLIST_UNMATCHED__";
 /// <summary>
 /// Entries are keyed by fingerprint and override a stored row's page lengths, group, extraction
 /// profile and work process key, but only while TextHash still equals the row's hash.
 /// </summary>
 public sealed record PageMetadata(string TextHash,Dictionary<int,int> PageLengths,string GroupId,string? ExtractionProfile=null,string? WorkProcessKey=null);
 static string MetadataPath(string root)=>Path.Combine(root,"data","page-metadata.json");
 /// <summary>
 /// A missing file yields an empty dictionary, so a root with no corrections needs no metadata
 /// file.
 /// </summary>
 static Dictionary<string,PageMetadata> Metadata(string root)=>File.Exists(MetadataPath(root))?ModelJson.Read<Dictionary<string,PageMetadata>>(MetadataPath(root)):new();
 /// <summary>
 /// The text is NFKC-normalized and uppercased, each whitespace run becomes one space, and the ends
 /// are trimmed before hashing. So "ab  c\n" and "AB C" get the same fingerprint.
 /// </summary>
 public static string Fingerprint(string text)=>ModelJson.Hash(Regex.Replace(text.Normalize(NormalizationForm.FormKC).ToUpperInvariant(),@"\s+"," ").Trim());
 public static void Initialize(string root,byte[] catalog,string textProfile)=>Initialize(root,catalog,textProfile,false);
 /// <summary>
 /// settings.json is written last, and its presence decides the branch. On an existing root the
 /// stored catalog bytes must hash the same as the given catalog, and the text profile must match
 /// unless portableExport is set.
 /// </summary>
 static void Initialize(string root,byte[] catalog,string textProfile,bool portableExport)
 { root=BuilderPaths.RequiredRoot(root); using var _=BuilderPaths.Lock(root,".datasets"); string settingsPath=Path.Combine(root,"settings.json"); if(File.Exists(settingsPath))
  { var settings=LoadSettings(root); string catalogPath=Path.Combine(root,"catalog.json"); if(ModelJson.Hash(File.ReadAllBytes(catalogPath))!=ModelJson.Hash(catalog)) throw new InvalidDataException("The process catalog changed. Restore catalog.json or use a separate model root for a different process catalog."); if(!portableExport&&settings.TextProfile!=textProfile) throw new InvalidDataException("The text extraction profile differs. Use the Designer export to import documents from another environment."); EnsureFolders(root); return; }
  EnsureFolders(root); File.WriteAllBytes(Path.Combine(root,"catalog.json"),catalog); BuilderPaths.AtomicWrite(settingsPath,new BuilderSettings{TextProfile=textProfile});
 }
 static void EnsureFolders(string root)
 { foreach(string r in Roles)Directory.CreateDirectory(Path.Combine(root,"data","incoming",r+"_data")); foreach(string folder in new[]{"data/datasets","data/iterations","models/versions"})Directory.CreateDirectory(Path.Combine(root,folder));
 }
 /// <summary>
 /// Initializes in portable mode, so a text profile that differs is accepted, and passes that
 /// profile on as the batch extraction profile. A training import that added or matched documents
 /// also records it as ImportTextProfile.
 /// </summary>
 public static ImportResult ImportFromLocator(string root,byte[] catalog,string textProfile,string role,IEnumerable<ImportDocument> documents,CancellationToken ct=default)
 { if(string.IsNullOrWhiteSpace(textProfile))throw new InvalidDataException("Text extraction profile is required.");
  using var _=BuilderPaths.Lock(root,".operation"); ct.ThrowIfCancellationRequested(); Initialize(root,catalog,textProfile,true);
  var result=Import(root,role,documents,ct,textProfile);
  if(role=="training"&&(result.Imported>0||result.Duplicates>0))
  { var settings=LoadSettings(root); settings.ImportTextProfile=textProfile; BuilderPaths.AtomicWrite(Path.Combine(root,"settings.json"),settings);
  }
  return result;
 }
 /// <summary>
 /// Every load runs Validate, so callers always get checked settings.
 /// </summary>
 public static BuilderSettings LoadSettings(string root){var settings=ModelJson.Read<BuilderSettings>(Path.Combine(root,"settings.json"));settings.Validate();return settings;}
 public static List<DatasetRow> ReadAll(string root)
 { var rows=new List<DatasetRow>(); string datasets=Path.Combine(root,"data","datasets"); if(!Directory.Exists(datasets))return rows; string profile=LoadSettings(root).TextProfile; string catalogHash=ModelJson.Hash(File.ReadAllBytes(Path.Combine(root,"catalog.json")));
  // Batch folders are read in ordinal order to keep row order stable. Each TextPath is resolved
  // inside its own batch folder, and a missing extraction profile falls back to the batch
  // TextProfile.
  foreach(string dir in Directory.GetDirectories(datasets).OrderBy(x=>x,StringComparer.Ordinal)){var batch=ModelJson.Read<DatasetBatch>(Path.Combine(dir,"manifest.json"));if(batch.Schema!=1||batch.TextProfile!=profile||batch.CatalogHash!=catalogHash)throw new InvalidDataException("Dataset manifest does not match this model root.");foreach(var r in batch.Rows){r.TextPath=BuilderPaths.Inside(dir,r.TextPath);r.ExtractionProfile=batch.ExtractionProfile??batch.TextProfile;rows.Add(r);}}
  var metadata=Metadata(root);
  // A metadata entry whose TextHash differs from the row's throws instead of being applied.
  foreach(var r in rows)if(metadata.TryGetValue(r.Fingerprint,out var m)){if(m.TextHash!=r.TextHash)throw new InvalidDataException("DATASET_PAGE_METADATA_MISMATCH");r.PageLengths=m.PageLengths;r.GroupId=m.GroupId;r.ExtractionProfile=m.ExtractionProfile??r.ExtractionProfile;r.WorkProcessKey=m.WorkProcessKey??r.WorkProcessKey;}
  return rows;
 }
 public static ImportResult Import(string root,string role,IEnumerable<ImportDocument> documents,CancellationToken ct=default,string? extractionProfile=null)
 { if(!Roles.Contains(role))throw new ArgumentException("Invalid dataset role.");
  using var _=BuilderPaths.Lock(root,".datasets"); var settings=LoadSettings(root);
  using var catalogDoc=JsonDocument.Parse(File.ReadAllBytes(Path.Combine(root,"catalog.json")));
  // Process keys come from the raw catalog JSON with case-insensitive property names. First throws
  // if "processes" or "processKey" is absent.
  var validProcesses=catalogDoc.RootElement.EnumerateObject().First(p=>p.Name.Equals("processes",StringComparison.OrdinalIgnoreCase)).Value.EnumerateArray().Select(p=>p.EnumerateObject().First(v=>v.Name.Equals("processKey",StringComparison.OrdinalIgnoreCase)).Value.GetString()).ToHashSet(StringComparer.Ordinal);
  // catalogProcesses maps each process key to its subprocess keys for the WorkProcessKey check.
  var existing=ReadAll(root); var catalog=ModelJson.Read<SelectionListCatalog>(Path.Combine(root,"catalog.json")); var catalogProcesses=catalog.Processes.ToDictionary(p=>p.ProcessKey,p=>p.Subprocesses.Select(s=>s.SubprocessKey).ToHashSet(StringComparer.Ordinal),StringComparer.Ordinal); var metadata=Metadata(root); bool semanticCorrection=false;
  var byFingerprint=existing.ToDictionary(r=>r.Fingerprint,StringComparer.Ordinal);
  // groups maps each existing GroupId to the roles it already has, so a group cannot span roles.
  var groups=existing.Where(r=>!string.IsNullOrWhiteSpace(r.GroupId)).GroupBy(r=>r.GroupId!).ToDictionary(g=>g.Key,g=>g.Select(r=>r.Role).ToHashSet(StringComparer.Ordinal));
  string batchId=Guid.NewGuid().ToString("N");
  var accepted=new List<(ImportDocument Document,string Fingerprint)>();int duplicates=0;
  foreach(var doc in documents)
  { ct.ThrowIfCancellationRequested(); if(string.IsNullOrWhiteSpace(doc.Text)||string.IsNullOrWhiteSpace(doc.Label))throw new InvalidDataException("Empty import document or label.");if(role=="training"&&doc.Label==UnknownLabel)throw new InvalidDataException("Unmatched labels cannot be trained.");
   // UnknownLabel has no catalog entry, so giving it any WorkProcessKey throws.
   if(!validProcesses.Contains(doc.Label)&&doc.Label!=UnknownLabel)throw new InvalidDataException("ProcessKey is not in the model catalog: "+doc.Label); if(!string.IsNullOrEmpty(doc.WorkProcessKey)&&(!catalogProcesses.TryGetValue(doc.Label,out var workKeys)||!workKeys.Contains(doc.WorkProcessKey)))throw new InvalidDataException("WorkProcessKey is not in the main process: "+doc.WorkProcessKey);
   string fp=Fingerprint(doc.Text);
   // Page numbers must be at least 1, and joining the pages must reproduce Text exactly.
   if(doc.Pages is not null&&(doc.Pages.Keys.Any(p=>p<1)||ModelCatalogMatcher.Text(doc.Pages)!=doc.Text))throw new InvalidDataException("Imported pages do not match the document text.");
   if(!string.IsNullOrWhiteSpace(doc.GroupId)&&groups.TryGetValue(doc.GroupId,out var groupRoles)&&groupRoles.Any(r=>r!=role))throw new InvalidDataException("Document group occurs in another dataset role: "+doc.GroupId);
   // Same fingerprint means the same document even when whitespace or case differ. The role and
   // label must match, and the new document is never written again.
   if(byFingerprint.TryGetValue(fp,out var old))
   { if(old.Role!=role||old.Label!=doc.Label)throw new InvalidDataException("Document overlap between roles or conflicting labels: "+doc.Source);
    if(!string.IsNullOrEmpty(old.WorkProcessKey)&&!string.IsNullOrEmpty(doc.WorkProcessKey)&&old.WorkProcessKey!=doc.WorkProcessKey)throw new InvalidDataException("Conflicting work process labels for duplicate: "+doc.Source); if(!string.IsNullOrWhiteSpace(old.GroupId)&&!string.IsNullOrWhiteSpace(doc.GroupId)&&old.GroupId!=doc.GroupId)throw new InvalidDataException("Conflicting document group for duplicate: "+doc.Source);
    // A row loaded from disk has a TextHash. If the duplicate brings pages, a group, a profile or
    // a work key, the change goes to the metadata file, not the batch, and needs an exact text
    // match. Rows accepted earlier in this call have no TextHash, so a later duplicate only
    // updates their pending WorkProcessKey.
    if(!string.IsNullOrEmpty(old.TextHash)&&(doc.Pages is not null||!string.IsNullOrWhiteSpace(doc.GroupId)||extractionProfile is not null||!string.IsNullOrEmpty(doc.WorkProcessKey)))
    { if(ModelJson.Hash(doc.Text)!=old.TextHash)throw new InvalidDataException("Re-exported normalized duplicate has different text; its page metadata cannot replace the original import: "+doc.Source);
      // Values the duplicate does not supply fall back to the stored row's values.
      var lengths=doc.Pages?.ToDictionary(p=>p.Key,p=>p.Value.Length)??old.PageLengths!;var group=string.IsNullOrWhiteSpace(doc.GroupId)?old.GroupId:doc.GroupId;
      metadata[fp]=new(old.TextHash,lengths,group,extractionProfile??old.ExtractionProfile,string.IsNullOrEmpty(doc.WorkProcessKey)?old.WorkProcessKey:doc.WorkProcessKey);semanticCorrection=true;
      old.WorkProcessKey=string.IsNullOrEmpty(doc.WorkProcessKey)?old.WorkProcessKey:doc.WorkProcessKey;
    }
    else if(string.IsNullOrEmpty(old.TextHash)&&!string.IsNullOrEmpty(doc.WorkProcessKey)){int p=accepted.FindIndex(v=>v.Fingerprint==fp);accepted[p]=(accepted[p].Document with{WorkProcessKey=doc.WorkProcessKey},fp);old.WorkProcessKey=doc.WorkProcessKey;}
    // Duplicates are only counted.
    duplicates++;continue;
   }
   if(!string.IsNullOrWhiteSpace(doc.GroupId)&&groups.TryGetValue(doc.GroupId,out var duplicateRoles)&&duplicateRoles.Any(r=>r!=role))throw new InvalidDataException("Document group occurs in another dataset role: "+doc.GroupId);
   // A placeholder row makes later copies in the same call count as duplicates. Any leftover
   // metadata for this fingerprint is dropped, and that counts as a change to save.
   byFingerprint[fp]=new DatasetRow{Role=role,Label=doc.Label,WorkProcessKey=doc.WorkProcessKey}; if(metadata.Remove(fp))semanticCorrection=true; accepted.Add((doc,fp));
  }
  // With nothing new, metadata is saved only if it changed, and the result carries no batch id.
  if(accepted.Count==0){ct.ThrowIfCancellationRequested();if(semanticCorrection)BuilderPaths.AtomicWrite(MetadataPath(root),metadata);return new ImportResult(0,duplicates,null);}
  // Files are staged here so a failed or cancelled import never appears in data/datasets.
  var work=Path.Combine(root,"data","incoming",role+"_data",batchId);Directory.CreateDirectory(work);
  var batch=new DatasetBatch{Id=batchId,TextProfile=settings.TextProfile,ExtractionProfile=extractionProfile,CatalogHash=ModelJson.Hash(File.ReadAllBytes(Path.Combine(root,"catalog.json")))};
  // Each label folder is "label-" plus the first 20 characters of the label's hash. LabelFolders
  // maps the folder back to its label and throws if two labels share one. Text is written as UTF-8
  // without a BOM so that Snapshot's decode hashes the same text.
  foreach(var (doc,fp) in accepted)
  { ct.ThrowIfCancellationRequested(); string labelFolder="label-"+ModelJson.Hash(doc.Label)[..20];string rowId=Guid.NewGuid().ToString("N"); if(batch.LabelFolders.TryGetValue(labelFolder,out string? existingLabel)&&existingLabel!=doc.Label)throw new InvalidDataException("Label folder hash collision.");string relativePath=Path.Combine(labelFolder,rowId+".txt");Directory.CreateDirectory(Path.Combine(work,labelFolder));File.WriteAllText(Path.Combine(work,relativePath),doc.Text,new UTF8Encoding(false));batch.LabelFolders[labelFolder]=doc.Label;batch.Rows.Add(new DatasetRow{Id=rowId,TextPath=relativePath,TextHash=ModelJson.Hash(doc.Text),Fingerprint=fp,Label=doc.Label,Role=role,Source=doc.Source,GroupId=doc.GroupId,WorkProcessKey=doc.WorkProcessKey,PageLengths=doc.Pages?.ToDictionary(p=>p.Key,p=>p.Value.Length)});
  }
  // The manifest is written before the move, so a batch only appears in data/datasets once it is
  // complete.
  ModelJson.Write(Path.Combine(work,"manifest.json"),batch);ct.ThrowIfCancellationRequested();
  // Metadata is saved only after the batch is in place.
  BuilderPaths.MoveDirectory(work,Path.Combine(root,"data","datasets",batchId));if(semanticCorrection)BuilderPaths.AtomicWrite(MetadataPath(root),metadata);return new ImportResult(accepted.Count,duplicates,batchId);
 }
 public static DatasetSnapshot Snapshot(string root,string role)
 { using var _=BuilderPaths.Lock(root,".datasets");
  // Ordering by fingerprint makes the identity independent of batch order.
  var rows=ReadAll(root).Where(r=>r.Role==role).OrderBy(r=>r.Fingerprint,StringComparer.Ordinal).ToList();
  // Each file is re-read and must still match both its exact hash and its fingerprint.
  foreach(var r in rows){string text=Encoding.UTF8.GetString(File.ReadAllBytes(r.TextPath));if(ModelJson.Hash(text)!=r.TextHash||Fingerprint(text)!=r.Fingerprint)throw new InvalidDataException("Dataset text changed after import.");}
  return new DatasetSnapshot(SnapshotIdentity(rows),rows);
 }
 /// <summary>
 /// Each row becomes one line holding the fingerprint, label, group, page lengths sorted by page
 /// and the work key. Fingerprint "F", label "P", no group and pages {2:10,1:5} give
 /// "F\tP\t\tpages:1:5,2:10". Ids, sources and roles are left out, so the same content in new
 /// batches hashes the same.
 /// </summary>
 internal static string SnapshotIdentity(IEnumerable<DatasetRow> rows)=>ModelJson.Hash(string.Join("\n",rows.Select(r=>r.Fingerprint+"\t"+r.Label+"\t"+r.GroupId+(r.PageLengths is null?"":"\tpages:"+string.Join(",",r.PageLengths.OrderBy(p=>p.Key).Select(p=>p.Key+":"+p.Value)))+(string.IsNullOrEmpty(r.WorkProcessKey)?"":"\twork:"+r.WorkProcessKey))));
}
