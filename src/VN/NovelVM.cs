using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;


namespace VN
{
    public sealed class NovelVM : MonoBehaviour
    {
        [Header("Start")]
        public string startFile = "chapter1.txt";
        public string startLabel = "start";

        [Header("Autosave (DSL)")]
        public bool autosaveEnabled = true;

        [Serializable]
        private sealed class PersistentKVList
        {
            public List<string> keys = new List<string>();
            public List<string> types = new List<string>();
            public List<string> values = new List<string>();
        }

        private const string PersistentKey = "VN_PERSISTENT_V1";
        private readonly Dictionary<string, object> _persistent = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        private void SavePersistent()
        {
            var wrap = new PersistentKVList();
            foreach (var kv in _persistent)
            {
                wrap.keys.Add(kv.Key);
                if (kv.Value is bool b) { wrap.types.Add("b"); wrap.values.Add(b ? "1" : "0"); }
                else if (kv.Value is int i) { wrap.types.Add("i"); wrap.values.Add(i.ToString()); }
                else if (kv.Value is float f) { wrap.types.Add("f"); wrap.values.Add(f.ToString(CultureInfo.InvariantCulture)); }
                else if (kv.Value is string s) { wrap.types.Add("s"); wrap.values.Add(s); }
                else { wrap.types.Add("s"); wrap.values.Add(kv.Value?.ToString() ?? ""); }
            }
            var json = JsonUtility.ToJson(wrap);
            PlayerPrefs.SetString(PersistentKey, json);
            PlayerPrefs.Save();
        }

        private void LoadPersistent()
        {
            _persistent.Clear();
            if (!PlayerPrefs.HasKey(PersistentKey)) return;
            var json = PlayerPrefs.GetString(PersistentKey);
            var wrap = JsonUtility.FromJson<PersistentKVList>(json);
            if (wrap == null) return;
            for (int i = 0; i < wrap.keys.Count; i++)
            {
                string k = wrap.keys[i];
                string t = (i < wrap.types.Count) ? wrap.types[i] : "s";
                string v = (i < wrap.values.Count) ? wrap.values[i] : "";

                object obj = v;
                if (t == "b") obj = (v == "1");
                else if (t == "i" && int.TryParse(v, out var iv)) obj = iv;
                else if (t == "f" && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var fv)) obj = fv;

                _persistent[k] = obj;
            }
        }

        private static bool IsPersistentName(string name) => name.StartsWith("persistent.", StringComparison.OrdinalIgnoreCase);

        public NovelStage stage;

        private readonly NovelParser _parser = new NovelParser();
        private readonly Dictionary<string, ParsedScript> _cache = new(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, AudioClip> _audioClipCache = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _missingAudioOnce = new(StringComparer.OrdinalIgnoreCase);

        private readonly Stack<VNCallFrame> _callStack = new Stack<VNCallFrame>();

        private readonly Dictionary<string, object> _vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        private readonly List<MenuChoiceRecord> _choiceHistory = new List<MenuChoiceRecord>();
        private readonly List<MenuOptionSnapshot> _menuWaitOptions = new List<MenuOptionSnapshot>();

        private string _file;
        private ParsedScript _script;
        private int _pc;

        private bool _menuWaiting;
        private string _menuWaitFile;
        private int _menuWaitPc;
        private MenuWaitState _pendingMenuWait;

        private Coroutine _runner;

        private bool _paused;

        private HashSet<string> _seenLines = new HashSet<string>();
        private const string SeenKey = "VN_SEEN_LINES";

        private void SaveSeen()
        {
            var wrap = new SeenWrapper { list = new List<string>(_seenLines) };
            var json = JsonUtility.ToJson(wrap);
            PlayerPrefs.SetString(SeenKey, json);
            PlayerPrefs.Save();
        }

        private void LoadSeen()
        {
            if (!PlayerPrefs.HasKey(SeenKey)) return;
            var json = PlayerPrefs.GetString(SeenKey);
            var wrap = JsonUtility.FromJson<SeenWrapper>(json);
            if (wrap?.list != null) _seenLines = new HashSet<string>(wrap.list);
        }

        [Serializable]
        private class SeenWrapper { public List<string> list; }

        [Serializable]
        private sealed class SaveWrapper
        {
            public SaveData data;

            public SaveWrapper(SaveData d)
            {
                data = d;
            }
        }

        private sealed class MenuPickBox
        {
            public int chosen;
        }

        public void SetPaused(bool paused)
        {
            _paused = paused;
            if (stage != null) stage.SetPaused(paused);
        }

        private void Start()
        {
            LoadPersistent();
            LoadSeen();
            Run(startFile, startLabel);
        }

        public void Run(string file, string label)
        {
            Stop();
            _runner = StartCoroutine(RunRoutine(file, label));
        }

        public void Stop()
        {
            if (_runner != null) StopCoroutine(_runner);
            _runner = null;

            if (stage != null) stage.HardResetUI();
            _menuWaiting = false;
            _menuWaitFile = null;
            _menuWaitPc = 0;
            _menuWaitOptions.Clear();

            _pendingMenuWait = null;
        }

        private bool SkipTransitions()
        {
            var pb = (stage != null) ? stage.playback : null;
            return pb != null && pb.skip && pb.skipTransitions;
        }

        private bool SkipPause()
        {
            var pb = (stage != null) ? stage.playback : null;
            return pb != null && pb.skip && pb.skipPause;
        }

        private bool SkipSounds()
        {
            var pb = (stage != null) ? stage.playback : null;
            return pb != null && pb.skip && pb.skipSounds;
        }

        private IEnumerator WaitPausableRealtime(float seconds)
        {
            if (seconds <= 0f) yield break;
            float t = 0f;
            while (t < seconds)
            {
                while (_paused) yield return null;
                t += Time.unscaledDeltaTime;
                yield return null;
            }
        }

        public void SaveToSlot(int slot)
        {
            StartCoroutine(SaveToSlotRoutine(slot));
        }

        public void LoadFromSlot(int slot)
        {
            var archive = GetSlotArchivePath(slot);

            if (!File.Exists(archive))
            {
                Debug.LogWarning($"[VN] No save archive in slot {slot}: {archive}");
                return;
            }

            // meta saveVersion gate (fast)
            var meta = TryReadMeta(slot);
            if (meta != null && meta.saveVersion > CURRENT_SAVE_VERSION)
            {
                Debug.LogWarning($"[VN] Save slot {slot} has saveVersion={meta.saveVersion} (current={CURRENT_SAVE_VERSION}). Load aborted.");
                return;
            }

            SaveData data;
            try
            {
                data = ReadStateFromArchive(archive);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                Debug.LogWarning($"[VN] Failed to load slot {slot} from {archive}");
                return;
            }

            Stop();
            _runner = StartCoroutine(LoadRoutine(data));
        }

        const int CURRENT_SAVE_VERSION = 3;

        [Header("Save Preview (Thumbnail)")]
        public RenderTexture savePreviewRT;
        public int thumbWidth = 320;
        public int thumbHeight = 180;

        public int autosaveSlot = 0;

        [Header("World Return (Single-load)")]
        [NonSerialized] public string postLoadJumpLabel = null;
        [NonSerialized] public string postLoadResultVar = null;
        [NonSerialized] public string postLoadResultId = null;

        public void SetPostLoadWorldReturn(string returnLabel, string resultVar, string resultId)
        {
            postLoadJumpLabel = returnLabel;
            postLoadResultVar = resultVar;
            postLoadResultId = resultId;
        }

        // ---------------- Save file API used by UI ----------------

        public bool SlotExists(int slot) => VNSaveSlotStorage.SlotExists(slot);

        public void DeleteSlot(int slot)
        {
            VNSaveSlotStorage.DeleteSlot(slot);
        }

        // ---------------- Paths ----------------

        private static string GetSaveDir()
        {
            return VNSavePaths.GetSavesDir();
        }

        private static string GetSlotArchivePath(int slot) => VNSavePaths.GetSlotArchivePath(slot);

        // ---------------- Save / Load ----------------

        private IEnumerator SaveToSlotRoutine(int slot)
        {
            var data = new SaveData
            {
                file = _file,
                pc = _pc,
            };

            // stack (bottom->top)
            var frames = _callStack.ToArray();
            Array.Reverse(frames);
            data.stack = new List<VNCallFrame>(frames);

            data.choices = new List<MenuChoiceRecord>(_choiceHistory);

            if (_menuWaiting && _menuWaitOptions.Count > 0)
            {
                data.menuWait = new MenuWaitState
                {
                    active = true,
                    file = _menuWaitFile,
                    pc = _menuWaitPc,
                    options = new List<MenuOptionSnapshot>(_menuWaitOptions)
                };
            }

            FillSaveVars(data);

            var wrap = new SaveWrapper(data);

            var stateJson = JsonUtility.ToJson(wrap, true);

            // ---- Build meta.json ----
            var meta = new SaveSlotMeta
            {
                saveVersion = CURRENT_SAVE_VERSION,
                savedAtIso = DateTime.UtcNow.ToString("o"),
                label = GetNearestLabelSafe(_script, _pc),
                who = stage != null && stage.nameText != null ? stage.nameText.text : "",
                preview = stage != null && stage.bodyText != null ? TrimPreview(stage.bodyText.text) : "",
                hasThumb = false,
                thumbW = Mathf.Max(16, thumbWidth),
                thumbH = Mathf.Max(16, thumbHeight)
            };

            byte[] thumbPng = null;

            // IMPORTANT: We must render and read back on the main thread
            // and after the frame has been rendered (EndOfFrame is the safest).
            if (savePreviewRT != null)
            {
                yield return new WaitForEndOfFrame();
                try
                {
                    thumbPng = ReadPngFromRT(savePreviewRT, meta.thumbW, meta.thumbH);
                    meta.hasThumb = (thumbPng != null && thumbPng.Length > 0);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    meta.hasThumb = false;
                    thumbPng = null;
                }
            }

            var metaJson = JsonUtility.ToJson(meta, true);

            var archivePath = GetSlotArchivePath(slot);

            try
            {
                WriteArchive(archivePath, metaJson, stateJson, thumbPng);
                Debug.Log($"[VN] Saved slot {slot} -> {archivePath}");
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                Debug.LogWarning($"[VN] Failed to save slot {slot} -> {archivePath}");
            }
        }

        private static void WriteArchive(string path, string metaJson, string stateJson, byte[] thumbPng)
        {
            if (File.Exists(path)) File.Delete(path);

            using (var fs = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create, leaveOpen: false))
            {
                // meta.json
                using (var s = zip.CreateEntry("meta.json", CompressionLevel.Optimal).Open())
                using (var sw = new StreamWriter(s, UTF8_NO_BOM))
                    sw.Write(metaJson ?? "{}");

                // state.json
                using (var s = zip.CreateEntry("state.json", CompressionLevel.Optimal).Open())
                using (var sw = new StreamWriter(s, UTF8_NO_BOM))
                    sw.Write(stateJson ?? "{}");

                // thumb.png (optional)
                if (thumbPng != null && thumbPng.Length > 0)
                {
                    using (var s = zip.CreateEntry("thumb.png", CompressionLevel.Optimal).Open())
                        s.Write(thumbPng, 0, thumbPng.Length);
                }
            }
        }

        private static SaveData ReadStateFromArchive(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Read, leaveOpen: false))
            {
                var e = zip.GetEntry("state.json");
                if (e == null) throw new Exception("Missing state.json in save archive");

                using (var s = e.Open())
                using (var sr = new StreamReader(s, Encoding.UTF8))
                {
                    var json = sr.ReadToEnd();
                    var wrap = JsonUtility.FromJson<SaveWrapper>(json);
                    if (wrap == null || wrap.data == null)
                        throw new Exception("Invalid state.json");
                    return wrap.data;
                }
            }
        }

        public SaveSlotMeta TryReadMeta(int slot)
        {
            return VNSaveSlotStorage.TryReadMeta(slot);
        }

        public byte[] TryReadThumbPng(int slot)
        {
            return VNSaveSlotStorage.TryReadThumbPng(slot);
        }

        static byte[] ReadPngFromRT(RenderTexture rt, int w, int h)
        {
            var prev = RenderTexture.active;
            RenderTexture.active = rt;

            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false, false);
            tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            tex.Apply(false, false);

            RenderTexture.active = prev;

            var png = tex.EncodeToPNG();
            UnityEngine.Object.Destroy(tex);
            return png;
        }

        private static string TrimPreview(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Replace("\n", " ").Replace("\r", " ").Trim();
            if (s.Length > 80) s = s.Substring(0, 80) + "…";
            return s;
        }

        private IEnumerator LoadRoutine(SaveData data)
        {
            // 1) restore vars
            ApplySaveVars(data);

            // stop audio on load
            if (VNAudioManager.I != null) VNAudioManager.I.StopMusic(0f);

            // 2) restore stack
            _callStack.Clear();
            for (int i = 0; i < data.stack.Count; i++)
                _callStack.Push(data.stack[i]);

            // 3) switch file if needed
            _file = data.file;
            _script = LoadScript(_file);

            _choiceHistory.Clear();
            if (data.choices != null && data.choices.Count > 0)
                _choiceHistory.AddRange(data.choices);

            // 4) post-load jump (used by World hub)
            if (!string.IsNullOrWhiteSpace(postLoadJumpLabel)
                && _script.labels.TryGetValue(postLoadJumpLabel, out int jumpPc))
            {
                // optional: set result var
                if (!string.IsNullOrWhiteSpace(postLoadResultVar))
                    SetVarRaw(postLoadResultVar, postLoadResultId ?? "");

                // clear one-shot fields
                postLoadJumpLabel = null;
                postLoadResultVar = null;
                postLoadResultId = null;

                _pc = jumpPc;
                while (_pc < _script.instructions.Count)
                {
                    while (_paused) yield return null;
                    var ins = _script.instructions[_pc];
                    yield return Execute(ins, fastForward: false);
                    _pc++;
                }
                yield break;
            }

            _pendingMenuWait = null;
            if (data.menuWait != null && data.menuWait.active)
                _pendingMenuWait = data.menuWait;

            // 5) fast-forward
            _pc = 0;
            int targetPc = data.pc;

            while (_pc < targetPc && _pc < _script.instructions.Count)
            {
                var ins = _script.instructions[_pc];
                yield return Execute(ins, fastForward: true);
                _pc++;
            }

            // 6) continue normally
            while (_pc < _script.instructions.Count)
            {
                while (_paused) yield return null;
                var ins = _script.instructions[_pc];
                yield return Execute(ins, fastForward: false);
                _pc++;
            }
        }

        // -----------------------------
        // Core runner
        // -----------------------------
        private IEnumerator RunRoutine(string file, string label)
        {
            _vars.Clear();
            _callStack.Clear();
            _choiceHistory.Clear();

            _file = file;
            _script = LoadScript(_file);

            if (!_script.labels.TryGetValue(label, out _pc))
            {
                Debug.LogError($"[VN] Label not found: {label} in {file}");
                yield break;
            }

            while (_pc < _script.instructions.Count)
            {
                while (_paused) yield return null;
                var ins = _script.instructions[_pc];
                yield return Execute(ins, fastForward: false);
                _pc++;
            }
        }

        private ParsedScript LoadScript(string file)
        {
            string cacheKey = GetActiveLanguageCode() + "::" + file;
            if (_cache.TryGetValue(cacheKey, out var cached)) return cached;

            TextAsset ta = LoadLocalizedScriptAsset(file, GetActiveLanguageCode(), out _);

            if (ta == null)
                throw new Exception($"[VN] Script not found for '{file}'. Tried: Resources/VN/Scripts/{GetActiveLanguageCode()}/{StripExt(file)}, Resources/VN/Scripts/en/{StripExt(file)}, Resources/VN/Scripts/{StripExt(file)}");

            var parsed = _parser.Parse(file, ta.text);
            _cache[cacheKey] = parsed;
            return parsed;
        }

        private TextAsset LoadLocalizedScriptAsset(string file, string lang, out string resolvedResourcePath)
        {
            string baseName = StripExt(file);
            string normalizedLang = VNLocalizationService.NormalizeLanguageCode(lang);
            string[] candidates = string.Equals(normalizedLang, "en", StringComparison.OrdinalIgnoreCase)
                ? new[] { "VN/Scripts/en/" + baseName, "VN/Scripts/" + baseName }
                : new[] { "VN/Scripts/" + normalizedLang + "/" + baseName, "VN/Scripts/en/" + baseName, "VN/Scripts/" + baseName };

            for (int i = 0; i < candidates.Length; i++)
            {
                TextAsset ta = Resources.Load<TextAsset>(candidates[i]);
                if (ta != null)
                {
                    resolvedResourcePath = candidates[i];
                    return ta;
                }
            }

            resolvedResourcePath = null;
            return null;
        }

        private static string GetActiveLanguageCode()
        {
            return VNSettingsService.I == null
                ? "en"
                : VNLocalizationService.NormalizeLanguageCode(VNSettingsService.I.current.language);
        }

        private static readonly Regex RxVar = new Regex(@"\{([a-zA-Z_][\w\.]*)\}", RegexOptions.Compiled);

        private string Interp(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            return RxVar.Replace(s, m =>
            {
                string key = m.Groups[1].Value;
                object v = null;
                if (key.StartsWith("persistent.", StringComparison.OrdinalIgnoreCase))
                    _persistent.TryGetValue(key.Substring("persistent.".Length), out v);
                else
                    _vars.TryGetValue(key, out v);

                return v != null ? v.ToString() : m.Value;
            });
        }

        private bool TryGetVarRaw(string name, out object value)
        {
            if (IsPersistentName(name))
            {
                var key = name.Substring("persistent.".Length);
                return _persistent.TryGetValue(key, out value);
            }
            return _vars.TryGetValue(name, out value);
        }

        private void SetVarRaw(string name, object value)
        {
            if (IsPersistentName(name))
            {
                var key = name.Substring("persistent.".Length);
                _persistent[key] = value;
                SavePersistent();
                return;
            }
            _vars[name] = value;
        }

        private float GetNumber(string var)
        {
            if (!TryGetVarRaw(var, out var v)) return 0f;

            if (v is int i) return i;
            if (v is float f) return f;
            if (v is bool b) return b ? 1f : 0f;
            if (v is string s)
            {
                if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                    return parsed;
            }
            return 0f;
        }

        private bool GetBool(string var)
        {
            if (!TryGetVarRaw(var, out var v)) return false;

            if (v is bool b) return b;
            if (v is int i) return i != 0;
            if (v is float f) return Mathf.Abs(f) > 0.0001f;
            if (v is string s) return !string.IsNullOrWhiteSpace(s);

            return false;
        }

        private bool EvalCond(string var, bool negate, string cmpOp, object cmpValue)
        {
            bool result;

            if (cmpOp == null)
            {
                result = GetBool(var);
            }
            else
            {
                // comparison
                TryGetVarRaw(var, out var left);
                var right = cmpValue;

                if (cmpOp == "==" || cmpOp == "!=")
                {
                    bool eq;

                    // If either side is bool -> compare as bool using VN-truthiness
                    if (left is bool || right is bool)
                    {
                        bool l = GetBool(var); // truthiness for left
                        bool r = (right is bool rb) ? rb : (right is string rs ? !string.IsNullOrWhiteSpace(rs) : ToFloat(right) != 0f);
                        eq = (l == r);
                    }
                    else if (left is string || right is string)
                    {
                        string ls = left?.ToString() ?? "";
                        string rs = right?.ToString() ?? "";
                        eq = string.Equals(ls, rs, StringComparison.OrdinalIgnoreCase);
                    }
                    else
                    {
                        float l = GetNumber(var);
                        float r = ToFloat(right);
                        eq = Mathf.Abs(l - r) < 0.0001f;
                    }

                    result = (cmpOp == "==") ? eq : !eq;
                }
                else
                {
                    float l = GetNumber(var);
                    float r = ToFloat(right);

                    result = cmpOp switch
                    {
                        ">" => l > r,
                        "<" => l < r,
                        ">=" => l >= r,
                        "<=" => l <= r,
                        _ => false
                    };
                }
            }

            return negate ? !result : result;
        }

        private string FormatValue(object v)
        {
            if (v == null) return "null";
            if (v is bool b) return b ? "true" : "false";
            if (v is float f) return f.ToString(CultureInfo.InvariantCulture);
            if (v is double d) return d.ToString(CultureInfo.InvariantCulture);
            if (v is int i) return i.ToString(CultureInfo.InvariantCulture);
            if (v is long l) return l.ToString(CultureInfo.InvariantCulture);
            return v.ToString();
        }

        private void DebugDumpAll()
        {
            var sb = new System.Text.StringBuilder(512);
            sb.AppendLine($"[VN DEBUG] file={_file} pc={_pc} callStack={_callStack.Count}");
            sb.AppendLine("[VN DEBUG] vars:");
            foreach (var kv in _vars)
                sb.AppendLine($"  {kv.Key} = {FormatValue(kv.Value)} ({kv.Value?.GetType().Name ?? "null"})");

            sb.AppendLine("[VN DEBUG] persistent:");
            foreach (var kv in _persistent)
                sb.AppendLine($"  persistent.{kv.Key} = {FormatValue(kv.Value)} ({kv.Value?.GetType().Name ?? "null"})");

            Debug.Log(sb.ToString());
        }

        private void DebugDumpOne(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                DebugDumpAll();
                return;
            }

            object v;
            if (name.StartsWith("persistent.", StringComparison.OrdinalIgnoreCase))
            {
                var key = name.Substring("persistent.".Length);
                if (_persistent.TryGetValue(key, out v))
                    Debug.Log($"[VN DEBUG] {name} = {FormatValue(v)} ({v?.GetType().Name ?? "null"})");
                else
                    Debug.Log($"[VN DEBUG] {name} is <missing>");
                return;
            }

            if (_vars.TryGetValue(name, out v))
                Debug.Log($"[VN DEBUG] {name} = {FormatValue(v)} ({v?.GetType().Name ?? "null"})");
            else
                Debug.Log($"[VN DEBUG] {name} is <missing>");
        }

        private AudioClip LoadAudioClipCached(string resourcesPath, bool warnOnce = true)
        {
            if (string.IsNullOrWhiteSpace(resourcesPath)) return null;

            if (_audioClipCache.TryGetValue(resourcesPath, out var cached) && cached != null)
                return cached;

            // IMPORTANT: try-cache “missing” result too (null)
            var clip = Resources.Load<AudioClip>(resourcesPath);
            _audioClipCache[resourcesPath] = clip;

            if (clip == null && warnOnce)
            {
                if (_missingAudioOnce.Add(resourcesPath))
                    Debug.LogWarning($"[VN Audio] Clip not found: Resources/{resourcesPath}");
            }

            return clip;
        }

        private IEnumerator Execute(Instruction inst, bool fastForward)
        {
            // -------------------- Backgrounds --------------------
            if (inst is LabelInst) { yield break; }

            if (inst is LayerParallaxInst lp)
            {
                stage.SetParallax(lp.layer, lp.factor);
                yield break;
            }

            if (inst is SceneInst sc)
            {
                bool skip = fastForward || SkipTransitions() || sc.with == TransitionType.None || sc.time <= 0f;
                yield return stage.SceneBG(
                    sc.bgId,
                    skip ? TransitionType.None : sc.with,
                    skip ? 0f : sc.time
                );
                yield break;
            }

            // -------------------- Layers --------------------
            if (inst is ShowInst show)
            {
                bool skip = fastForward || SkipTransitions();
                yield return stage.Show(
                    show.target,
                    show.spriteId,
                    show.onLayer,
                    show.at,
                    skip ? TransitionType.None : show.with,
                    skip ? 0f : show.time
                );
                yield break;
            }

            if (inst is HideInst hide)
            {
                bool skip = fastForward || SkipTransitions();
                yield return stage.Hide(
                    hide.target,
                    skip ? TransitionType.None : hide.with,
                    skip ? 0f : hide.time
                );
                yield break;
            }

            if (inst is MoveInst move)
            {
                if (fastForward)
                {
                    yield return stage.Move(move.target, move.to, 0.0001f, move.ease);
                    yield break;
                }

                if (SkipTransitions())
                {
                    yield return stage.Move(move.target, move.to, 0.0001f, move.ease);
                    yield break;
                }

                yield return stage.Move(move.target, move.to, move.time, move.ease);
                yield break;
            }

            if (inst is WithInst w)
            {
                if (!(fastForward || SkipTransitions()))
                    yield return stage.Transition(w.with, w.time);
                yield break;
            }

            // -------------------- Misc --------------------
            if (inst is PauseInst pz)
            {
                if (!(fastForward || SkipPause()))
                    yield return WaitPausableRealtime(pz.time);
                yield break;
            }

            // -------------------- Audio --------------------
            if (inst is MusicPlayInst mp)
            {
                var am = VNAudioManager.I;
                if (am == null) yield break;

                string path = NovelAutoPath.ResolveMusicPath(mp.clipId);
                var clip = LoadAudioClipCached(path, warnOnce: !fastForward);

                float fade = fastForward ? 0f : mp.fadeSeconds;
                am.PlayMusic(clip, mp.loop, fade);
                yield break;
            }

            if (inst is MusicStopInst ms)
            {
                var am = VNAudioManager.I;
                if (am == null) yield break;

                float fade = fastForward ? 0f : ms.fadeSeconds;
                am.StopMusic(fade);
                yield break;
            }

            if (inst is SfxInst sfx)
            {
                if (fastForward || SkipSounds()) yield break;

                var am = VNAudioManager.I;
                if (am == null) yield break;

                string path = NovelAutoPath.ResolveSfxPath(sfx.clipId);
                var clip = LoadAudioClipCached(path);
                am.PlaySfx(clip, sfx.volume, sfx.pitch);
                yield break;
            }

            if (inst is UiSoundInst ui)
            {
                if (fastForward || SkipSounds()) yield break;

                var am = VNAudioManager.I;
                if (am == null) yield break;

                string path = NovelAutoPath.ResolveUiPath(ui.clipId);
                var clip = LoadAudioClipCached(path);
                am.PlayUI(clip, ui.volume, ui.pitch);
                yield break;
            }

            if (inst is VoiceInst vo)
            {
                if (fastForward || SkipSounds()) yield break;

                var am = VNAudioManager.I;
                if (am == null) yield break;

                string path = NovelAutoPath.ResolveVoicePath(vo.clipId);
                var clip = LoadAudioClipCached(path);
                am.PlayVoice(clip, vo.volume, vo.pitch);
                yield break;
            }

            // -------------------- UI --------------------
            if (inst is SayInst say)
            {
                if (fastForward) yield break;

                string key = $"{_file}:{_pc}";
                bool haveSeen = _seenLines.Contains(key);

                //  Ctrl is allowed ONLY after reading the whole phrase.
                // Hold Ctrl reaching a new, unread phrase -> we automatically turn off Skip.
                if (stage.playback != null && stage.playback.skip && !haveSeen)
                    stage.playback.skip = false;

                if (!haveSeen && _seenLines.Add(key))
                    SaveSeen();

                yield return stage.Say(say.who, Interp(say.text));
                yield break;
            }

            // -------------------- Menu --------------------
            if (inst is MenuInst menu)
            {
                var p = new MenuPickBox();

                // -------- prelude (non-effect before/after menu) --------
                if (menu.prelude != null && menu.prelude.Count > 0)
                {
                    for (int k = 0; k < menu.prelude.Count; k++)
                        yield return Execute(menu.prelude[k], fastForward);
                }

                // -------- filter by options that pass their 'if' condition --------
                var filtered = new List<MenuOption>(menu.options.Count);
                for (int i = 0; i < menu.options.Count; i++)
                {
                    var op = menu.options[i];
                    if (op.cond == null || EvalExpr(op.cond))
                        filtered.Add(op);
                }

                if (filtered.Count == 0)
                {
                    Debug.LogWarning("[VN] Menu has 0 options after filtering.");
                    yield break;
                }

                // -------- fast-forward: use the recorded choice --------
                if (fastForward)
                {
                    var rec = FindChoiceRecord(_file, _pc);
                    if (rec == null)
                    {
                        Debug.LogWarning($"[VN] No menu choice record for {_file}:{_pc} during fastForward. Falling back to first option.");
                        var fallback = filtered[0];
                        if (!string.IsNullOrWhiteSpace(fallback.targetFile))
                            JumpTo(fallback.targetFile, fallback.targetLabel);
                        else
                            JumpTo("", fallback.targetLabel);
                        yield break;
                    }

                    // Важно: сначала матчим targetLabel+file; если не нашли - fallback на первый вариант.
                    int foundIndex = -1;
                    for (int i = 0; i < filtered.Count; i++)
                    {
                        var op = filtered[i];
                        string opFile = string.IsNullOrWhiteSpace(op.targetFile) ? "" : op.targetFile;

                        if (string.Equals(opFile, rec.targetFile ?? "", StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(op.targetLabel ?? "", rec.targetLabel ?? "", StringComparison.OrdinalIgnoreCase))
                        {
                            foundIndex = i;
                            break;
                        }
                    }

                    if (foundIndex < 0) foundIndex = 0;

                    var chosen = filtered[foundIndex];
                    if (!string.IsNullOrWhiteSpace(chosen.targetFile))
                        JumpTo(chosen.targetFile, chosen.targetLabel);
                    else
                        JumpTo("", chosen.targetLabel);

                    yield break;
                }

                // -------- normal mode: reuse menu wait if loaded from save --------
                List<MenuOption> menuOptions = filtered;

                if (_pendingMenuWait != null && _pendingMenuWait.active)
                {
                    if (string.Equals(_pendingMenuWait.file ?? "", _file ?? "", StringComparison.OrdinalIgnoreCase) &&
                        _pendingMenuWait.pc == _pc &&
                        _pendingMenuWait.options != null && _pendingMenuWait.options.Count > 0)
                    {
                        menuOptions = new List<MenuOption>(_pendingMenuWait.options.Count);
                        for (int i = 0; i < _pendingMenuWait.options.Count; i++)
                        {
                            var snap = _pendingMenuWait.options[i];
                            menuOptions.Add(new MenuOption(snap.text, snap.targetLabel, snap.targetFile, null));
                        }
                        _pendingMenuWait = null;
                    }
                }

                _menuWaiting = true;
                _menuWaitFile = _file;
                _menuWaitPc = _pc;
                _menuWaitOptions.Clear();

                for (int i = 0; i < menuOptions.Count; i++)
                {
                    var op = menuOptions[i];
                    _menuWaitOptions.Add(new MenuOptionSnapshot
                    {
                        text = op.text,
                        targetLabel = op.targetLabel,
                        targetFile = op.targetFile
                    });
                }

                p.chosen = -1;
                yield return stage.Menu(menu.caption, menuOptions, idx => p.chosen = idx);

                _menuWaiting = false;
                _menuWaitFile = null;
                _menuWaitPc = 0;
                _menuWaitOptions.Clear();

                if (p.chosen < 0 || p.chosen >= menuOptions.Count) yield break;

                var chosenNow = menuOptions[p.chosen];
                RememberChoice(_file, _pc, chosenNow);

                if (!string.IsNullOrWhiteSpace(chosenNow.targetFile))
                    JumpTo(chosenNow.targetFile, chosenNow.targetLabel);
                else
                    JumpTo("", chosenNow.targetLabel);

                yield break;
            }

            // -------------------- Variables --------------------
            if (inst is SetInst setInst)
            {
                // A load restores the variables from the save, so replaying a set would apply it twice.
                if (fastForward) yield break;
                var cur = GetVarRawOrNull(setInst.var);
                var nv = ApplySet(cur, setInst.op, setInst.value);
                SetVarRaw(setInst.var, nv);
                yield break;
            }

            if (inst is IfInst ifInst)
            {
                bool cond;

                if (ifInst.cmpOp == null)
                {
                    cond = GetBool(ifInst.var);
                }
                else
                {
                    TryGetVarRaw(ifInst.var, out var left);
                    var right = ifInst.cmpValue;

                    if (ifInst.cmpOp == "==" || ifInst.cmpOp == "!=")
                    {
                        bool eq =
                            ((left is bool) || (right is bool))
                            ? (GetBool(ifInst.var) == ((right is bool rb) ? rb : (right is string rs ? !string.IsNullOrWhiteSpace(rs) : ToFloat(right) != 0f)))
                            : (left is string || right is string)
                                ? string.Equals(left?.ToString() ?? "", right?.ToString() ?? "", StringComparison.OrdinalIgnoreCase)
                                : (Mathf.Abs(GetNumber(ifInst.var) - ToFloat(right)) < 0.0001f);

                        cond = (ifInst.cmpOp == "==") ? eq : !eq;
                    }
                    else
                    {
                        float l = GetNumber(ifInst.var);
                        float r = ToFloat(right);

                        cond = ifInst.cmpOp switch
                        {
                            ">" => l > r,
                            "<" => l < r,
                            ">=" => l >= r,
                            "<=" => l <= r,
                            _ => false
                        };
                    }
                }

                if (ifInst.negate) cond = !cond;

                if (!cond)
                {
                    if (ifInst.elsePc >= 0) _pc = ifInst.elsePc - 1;
                    else if (ifInst.endPc >= 0) _pc = ifInst.endPc - 1;
                }

                yield break;
            }

            if (inst is IfExprInst ifx)
            {
                if (!EvalExpr(ifx.expr))
                {
                    if (ifx.elsePc >= 0) _pc = ifx.elsePc - 1;
                    else if (ifx.endPc >= 0) _pc = ifx.endPc - 1;
                }
                yield break;
            }

            if (inst is ElseInst elseInst)
            {
                if (elseInst.endPc >= 0) _pc = elseInst.endPc - 1;
                yield break;
            }

            if (inst is EndIfInst) { yield break; }

            // -------------------- Control flow --------------------
            if (inst is JumpInst j)
            {
                JumpTo(j.file, j.label);
                yield break;
            }

            if (inst is CallInst call)
            {
                _callStack.Push(new VNCallFrame(_file, _pc));
                JumpTo(call.file, call.label);
                yield break;
            }

            if (inst is ReturnInst)
            {
                if (_callStack.Count == 0) yield break;

                var frame = _callStack.Pop();
                _file = frame.file;
                _script = LoadScript(_file);
                _pc = frame.returnPc;
                yield break;
            }

            if (inst is EndInst)
            {
                _pc = int.MaxValue / 2;
                yield break;
            }

            // -------------------- Save --------------------
            if (inst is AutoSaveInst)
            {
                if (!fastForward && autosaveEnabled)
                    SaveToSlot(autosaveSlot);
                yield break;
            }

            if (inst is SaveInst saveInst)
            {
                // The story waits for the archive, so a load of that slot further on reads it.
                if (!fastForward) yield return SaveToSlotRoutine(saveInst.slot);
                yield break;
            }

            // -------------------- Load --------------------
            if (inst is LoadInst loadInst)
            {
                if (!fastForward) LoadFromSlot(loadInst.slot);
                yield break;
            }

            if (inst is WorldEnterInst we)
            {
                if (fastForward) yield break;

                // 1) Make sure a one-shot autosave exists
                if (autosaveEnabled)
                {
                    SaveToSlot(autosaveSlot);
                }
                else
                {
                    SaveToSlot(autosaveSlot);
                }

                // 2) Mark where to return after load
                VNBoot.SetWorldReturn(autosaveSlot, we.returnLabel, we.resultVar, "");
                // 3) Switch scene (WorldScene)
                var router = FindAny<VNSceneRouter>(includeInactive: true);
                if (router != null) router.LoadWorld(we.sceneName);
                else SceneManager.LoadScene(we.sceneName);

                yield break;
            }

            // -------------------- Debug --------------------
            if (inst is DebugInst dbg)
            {
                if (string.IsNullOrWhiteSpace(dbg.name))
                    DebugDumpAll();
                else
                    DebugDumpOne(dbg.name);
                yield break;
            }

            Debug.LogError($"[VN] Unknown instruction: {inst?.GetType().Name}");
        }

        private bool EvalAtom(CondAtom a)
        {
            bool result;

            if (a.cmpOp == null)
            {
                result = GetBool(a.var);
            }
            else
            {
                TryGetVarRaw(a.var, out var left);
                var right = a.cmpValue;

                if (a.cmpOp == "==" || a.cmpOp == "!=")
                {
                    bool eq;

                    if (left is bool || right is bool)
                    {
                        bool l = GetBool(a.var);
                        bool r = (right is bool rb) ? rb : (right is string rs ? !string.IsNullOrWhiteSpace(rs) : ToFloat(right) != 0f);
                        eq = (l == r);
                    }
                    else if (left is string || right is string)
                    {
                        string ls = left?.ToString() ?? "";
                        string rs = right?.ToString() ?? "";
                        eq = string.Equals(ls, rs, StringComparison.OrdinalIgnoreCase);
                    }
                    else
                    {
                        float l = GetNumber(a.var);
                        float r = ToFloat(right);
                        eq = Mathf.Abs(l - r) < 0.0001f;
                    }

                    result = (a.cmpOp == "==") ? eq : !eq;
                }
                else
                {
                    float l = GetNumber(a.var);
                    float r = ToFloat(right);

                    result = a.cmpOp switch
                    {
                        ">" => l > r,
                        "<" => l < r,
                        ">=" => l >= r,
                        "<=" => l <= r,
                        _ => false
                    };
                }
            }

            if (a.negate) result = !result;
            return result;
        }

        private bool EvalExpr(BoolExpr expr)
        {
            // OR over AND-groups
            for (int g = 0; g < expr.ors.Count; g++)
            {
                var ands = expr.ors[g];
                bool groupOk = true;

                for (int k = 0; k < ands.Count; k++)
                {
                    if (!EvalAtom(ands[k]))
                    {
                        groupOk = false;
                        break;
                    }
                }

                if (groupOk) return true;
            }

            return false;
        }

        private void JumpTo(string file, string label)
        {
            if (!string.IsNullOrWhiteSpace(file))
            {
                _file = file;
                _script = LoadScript(_file);
            }

            if (!_script.labels.TryGetValue(label, out int newPc))
                throw new Exception($"[VN] Label not found: {label} in {_file}");

            // -1 because the runner increments _pc after Execute
            _pc = newPc - 1;
        }

        private MenuChoiceRecord FindChoiceRecord(string file, int pc)
        {
            for (int i = _choiceHistory.Count - 1; i >= 0; i--)
            {
                var rec = _choiceHistory[i];
                if (rec == null) continue;
                if (string.Equals(rec.file ?? "", file ?? "", StringComparison.OrdinalIgnoreCase) && rec.pc == pc)
                    return rec;
            }

            return null;
        }

        private void RememberChoice(string file, int pc, MenuOption chosen)
        {
            if (chosen == null) return;

            var rec = FindChoiceRecord(file, pc);
            if (rec == null)
            {
                rec = new MenuChoiceRecord();
                _choiceHistory.Add(rec);
            }

            rec.file = file;
            rec.pc = pc;
            rec.targetFile = string.IsNullOrWhiteSpace(chosen.targetFile) ? "" : chosen.targetFile;
            rec.targetLabel = chosen.targetLabel ?? "";
        }

        private static string StripExt(string file)
        {
            if (file.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                return file.Substring(0, file.Length - 4);
            return file;
        }

        private static readonly System.Text.UTF8Encoding UTF8_NO_BOM = new System.Text.UTF8Encoding(false);

        // -------------------- Vars --------------------

        private object GetVarRawOrNull(string name)
        {
            if (IsPersistentName(name))
            {
                var key = name.Substring("persistent.".Length);
                return _persistent.TryGetValue(key, out var pv) ? pv : null;
            }
            return _vars.TryGetValue(name, out var v) ? v : null;
        }

        private static float ToFloat(object v)
        {
            switch (v)
            {
                case null: return 0f;
                case float f: return f;
                case int i: return i;
                case long l: return l;
                case double d: return (float)d;
                case bool b: return b ? 1f : 0f;
                case string s:
                    return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0f;
                default:
                    return 0f;
            }
        }

        private static object ApplySet(object current, string op, object rhs)
        {
            if (op == "=") return rhs;

            // если один из операндов строка -> работаем как конкатенация/строковое присвоение
            if (current is string || rhs is string)
            {
                if (op == "+=")
                    return (current?.ToString() ?? "") + (rhs?.ToString() ?? "");

                // для строки реально только "="
                return current ?? "";
            }

            // число-подобные
            float a = ToFloat(current);
            float b = ToFloat(rhs);

            return op switch
            {
                "+=" => a + b,
                "-=" => a - b,
                _ => rhs
            };
        }

        private void FillSaveVars(SaveData data)
        {
            data.varKeys.Clear();
            data.varTypes.Clear();
            data.varValues.Clear();

            foreach (var kv in _vars)
            {
                data.varKeys.Add(kv.Key);

                if (kv.Value is bool b)
                {
                    data.varTypes.Add("b");
                    data.varValues.Add(b ? "1" : "0");
                }
                else if (kv.Value is int i)
                {
                    data.varTypes.Add("i");
                    data.varValues.Add(i.ToString(CultureInfo.InvariantCulture));
                }
                else if (kv.Value is float f)
                {
                    data.varTypes.Add("f");
                    data.varValues.Add(f.ToString(CultureInfo.InvariantCulture));
                }
                else if (kv.Value is string s)
                {
                    data.varTypes.Add("s");
                    data.varValues.Add(s);
                }
                else
                {
                    data.varTypes.Add("s");
                    data.varValues.Add(kv.Value?.ToString() ?? "");
                }
            }
        }

        private void ApplySaveVars(SaveData data)
        {
            _vars.Clear();

            for (int i = 0; i < data.varKeys.Count; i++)
            {
                string key = data.varKeys[i];
                string t = (i < data.varTypes.Count) ? data.varTypes[i] : "s";
                string v = (i < data.varValues.Count) ? data.varValues[i] : "";

                object obj = v;

                if (t == "b") obj = (v == "1");
                else if (t == "i" && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var iv)) obj = iv;
                else if (t == "f" && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var fv)) obj = fv;

                _vars[key] = obj;
            }
        }

        private static T FindAny<T>(bool includeInactive = false) where T : UnityEngine.Object
        {
#if UNITY_2023_1_OR_NEWER
            return UnityEngine.Object.FindAnyObjectByType<T>(
                includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude);
#else
            var arr = UnityEngine.Object.FindObjectsOfType<T>(includeInactive);
            return (arr != null && arr.Length > 0) ? arr[0] : null;
#endif
        }

        private static string GetNearestLabelSafe(ParsedScript script, int pc)
        {
            if (script == null || script.labels == null || script.labels.Count == 0) return "";

            string best = "";
            int bestPc = -1;

            foreach (var kv in script.labels)
            {
                int p = kv.Value;
                if (p <= pc && p > bestPc)
                {
                    bestPc = p;
                    best = kv.Key;
                }
            }

            return best;
        }

    }
}
