using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DrariLia.Core;
using DrariLia.Models;
using Newtonsoft.Json;

namespace DrariLia.Services
{
    /// <summary>
    /// Plans already received for a model, kept with the score their drawing
    /// reached, keyed by model hash and preferences.
    /// </summary>
    public static class PlanCache
    {
        // A cached plan whose drawing reviewed below this is planned again.
        internal const double MIN_REUSE_SCORE = 0.85;

        /// <summary>
        /// One lock serializes every load, change and save in this process, so two callers can't
        /// write over each other's entries. Another process writing the same file is not covered by
        /// it.
        /// </summary>
        private static readonly object _lock = new object();

        // Beside config.json.
        private static readonly string CachePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DrariLia", "plan_cache.json");

        /// <summary>
        /// This is what goes into the JSON file: the cached plan plus the time it was stored, which
        /// TryGet turns into an age.
        /// </summary>
        private sealed class Entry : CachedPlan
        {
            public DateTime StoredUtc { get; set; }
        }

        /// <summary>The cached plan, or null on a miss or when the plan's drawing
        /// reviewed below 0.85. score and age describe the entry whenever one exists.</summary>
        public static DrawingPlan TryGet(string modelHash, DrawingPreferences prefs, out double? score, out TimeSpan age)
        {
            // The out values are set before any early return, so the caller sees null and zero on
            // every miss.
            score = null;
            age = TimeSpan.Zero;
            // With no hash there is no key, so an empty or null hash is always a miss and is never
            // stored.
            if (string.IsNullOrEmpty(modelHash)) return null;
            lock (_lock)
            {
                // The whole file is read on every lookup. A missing, unreadable or malformed file
                // reads as empty, so it counts as a miss.
                if (!Load().TryGetValue(Key(modelHash, prefs), out Entry entry) || entry.Plan == null)
                    return null;
                score = entry.LastReviewScore;
                age = DateTime.UtcNow - entry.StoredUtc;
                // A plan that was never reviewed (null score) is still reused. Only a recorded
                // score below 0.85 forces planning again, for example 0.84. The score is still
                // handed back so the caller can log why.
                if (score.HasValue && score.Value < MIN_REUSE_SCORE) return null;
                return entry.Plan;
            }
        }

        public static void Store(string modelHash, DrawingPreferences prefs, DrawingPlan plan)
        {
            if (string.IsNullOrEmpty(modelHash)) return;
            lock (_lock)
            {
                var entries = Load();
                // Storing replaces any earlier entry under the same key, and that drops the
                // entry's recorded score too.
                entries[Key(modelHash, prefs)] = new Entry { Plan = plan, StoredUtc = DateTime.UtcNow };
                Save(entries);
            }
        }

        public static void UpdateScore(string modelHash, DrawingPreferences prefs, double score)
        {
            if (string.IsNullOrEmpty(modelHash)) return;
            lock (_lock)
            {
                var entries = Load();
                // A score for a key that was never stored is dropped, not kept.
                if (!entries.TryGetValue(Key(modelHash, prefs), out Entry entry)) return;
                entry.LastReviewScore = score;
                Save(entries);
            }
        }

        // The model hash and every preference the plan request carries (the
        // template and sheet size give the requested sheet).
        private static string Key(string modelHash, DrawingPreferences p)
        {
            // The unit separator keeps neighbouring fields apart, so "ab"+"c" and "a"+"bc" give
            // different keys. Changing any field, even DrawnBy or Revision, gives a new key and so
            // a miss. The hash goes first; callers have already rejected an empty one.
            string material = string.Join("\u001f", new object[]
            {
                modelHash, p.DrawingTemplate, p.SheetSize, p.Standard, p.Scale, p.IncludeIsometric,
                p.IncludeSectionView, p.IncludeHoleTable, p.ShowHiddenLines, p.AutoDimension,
                p.AutoCenterlines, p.ProjectionAngle, p.ToleranceClass, p.DimensionStyle, p.Units,
                p.EdgeTreatment, p.SurfaceFinish, p.TemplateName, p.DrawnBy, p.CheckedBy, p.Revision,
                p.DrawingNumber, p.KnowledgeBase, p.WeldmentTemplate, p.IncludeCutList,
                p.ProductionDrawing, p.GeneralToleranceNote, p.GeometricalToleranceNote,
                p.DefaultThreadClass
            });
            using (var sha = SHA256.Create())
            {
                // Hashing gives a fixed 64-character lowercase hex key, however long the
                // preference values are.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(material));
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        private static Dictionary<string, Entry> Load()
        {
            try
            {
                // A read or parse failure gives an empty cache, not an error. The next Save then
                // rewrites the file holding only the entries present after that call.
                if (File.Exists(CachePath))
                    return JsonConvert.DeserializeObject<Dictionary<string, Entry>>(File.ReadAllText(CachePath))
                        ?? new Dictionary<string, Entry>();
            }
            catch { }
            return new Dictionary<string, Entry>();
        }

        private static void Save(Dictionary<string, Entry> entries)
        {
            try
            {
                // The first Save creates the folder. The call does nothing when the folder already
                // exists.
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath));
                // The whole file is rewritten each time. A failure is logged, not thrown, so
                // caching never stops a generation.
                File.WriteAllText(CachePath, JsonConvert.SerializeObject(entries));
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] Plan cache not written: " + ex.Message);
            }
        }
    }
}
