/*
 * Defines the in-memory form of a parsed script and the records used to save and restore a
 * playthrough. A ParsedScript pairs a flat list of Instruction objects with a label table that
 * maps names to integer positions. Each Instruction subclass is a plain data holder tagged with
 * its source line. The if, if-expression and else instructions carry -1 placeholders for their
 * branch positions, and menu options reuse the same BoolExpr condition form as multi-condition
 * ifs. The save models hold only strings, numbers, bools and lists of other save models, and
 * variables are kept as three parallel string lists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VN
{
    /// <summary>
    /// fileName starts empty rather than null, and both collections are created up front, so a new
    /// ParsedScript can be filled without null checks.
    /// </summary>
    [Serializable]
    public sealed class ParsedScript
    {
        public string fileName = "";
        public List<Instruction> instructions = new List<Instruction>();
        /// <summary>
        /// Label names are compared with OrdinalIgnoreCase, so "Intro" and "intro" are one entry
        /// and a lookup for either finds it.
        /// </summary>
        public Dictionary<string, int> labels = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }

    [Serializable]
    public abstract class Instruction
    {
        /// <summary>
        /// Set once by the protected constructor, so an instruction can only be created through a
        /// subclass that supplies its line.
        /// </summary>
        public int line;
        protected Instruction(int line) { this.line = line; }
    }

    // Structure
    public sealed class LabelInst    : Instruction { public string name; public LabelInst(int line, string name) : base(line) { this.name = name; } }
    /// <summary>
    /// JumpInst and CallInst hold the same file/label pair and differ only by their type.
    /// </summary>
    public sealed class JumpInst     : Instruction { public string file; public string label; public JumpInst(int line, string file, string label) : base(line) { this.file = file; this.label = label; } }
    public sealed class CallInst     : Instruction { public string file; public string label; public CallInst(int line, string file, string label) : base(line) { this.file = file; this.label = label; } }
    public sealed class ReturnInst   : Instruction { public ReturnInst(int line) : base(line) { } }
    public sealed class EndInst      : Instruction { public EndInst(int line) : base(line) { } }

    // Variables
    public sealed class SetInst      : Instruction { public string var; public string op; public object value; public SetInst(int line, string var, string op, object value) : base(line) { this.var = var; this.op = op; this.value = value; } }
    /// <summary>
    /// Single-condition if. cmpOp and cmpValue default to null, so an if built without them carries
    /// only var and negate.
    /// </summary>
    public sealed class IfInst       : Instruction {
        public string var; public bool negate; public string cmpOp; public object cmpValue;
        public int elsePc = -1; public int endPc = -1; // used when an "else" or "endif" block is present
        public IfInst(int line, string var, bool negate, string cmpOp = null, object cmpValue = null) : base(line) { this.var = var; this.negate = negate; this.cmpOp = cmpOp; this.cmpValue = cmpValue; }
    }
    // ---- Multi-condition boolean expression (and / or / not) ----
    // Extended `if`:  `if a == b && c < 5 || d`
    //
    // A BoolExpr is stored in disjunctive normal form (DNF):
    //     ors : a list of OR-clauses, joined by `||`
    //     each OR-clause : a list of AND-atoms,  joined by `&&`
    //     each AND-atom  : a single comparison / truthiness test
    [Serializable]
    public sealed class CondAtom
    {
        /// <summary>
        /// The four atom fields mirror IfInst's condition fields, so one atom can hold exactly what
        /// a single-condition if tests.
        /// </summary>
        public string var;
        public bool negate;
        public string cmpOp;
        public object cmpValue;
    }

    /// <summary>
    /// Example: `if a == b &amp;&amp; c &lt; 5 || d` is stored as ors = [[a == b, c &lt; 5], [d]],
    /// with two OR-clauses where the first has two AND-atoms.
    /// </summary>
    [Serializable]
    public sealed class BoolExpr
    {
        /// Outer list = OR-clauses; inner list = AND-atoms inside that clause.
        public List<List<CondAtom>> ors = new List<List<CondAtom>>();
    }

    /// <summary>
    /// Multi-condition counterpart of IfInst. elsePc and endPc start at -1 as unset markers, the
    /// same as IfInst.
    /// </summary>
    public sealed class IfExprInst : Instruction
    {
        public BoolExpr expr;
        public int elsePc = -1;
        public int endPc = -1;
        public IfExprInst(int line, BoolExpr expr) : base(line) { this.expr = expr; }
    }
    /// <summary>
    /// Holds its own endPc, also -1 until set, separate from the endPc on the if it belongs to.
    /// </summary>
    public sealed class ElseInst    : Instruction { public int endPc = -1; public ElseInst(int line) : base(line) { } }
    public sealed class EndIfInst   : Instruction { public EndIfInst(int line) : base(line) { } }

    // Debug
    public sealed class DebugInst    : Instruction { public string name; public DebugInst(int line, string name) : base(line) { this.name = name; } }

    // Dialogue & Menu
    public sealed class SayInst : Instruction
    {
        public string who;   // null/""/"narrator" => Narrator
        public string text;
        public SayInst(int line, string who, string text) : base(line) { this.who = who; this.text = text; }
    }

    /// <summary>
    /// The caption may stay null. prelude and options both start empty and are filled after
    /// construction.
    /// </summary>
    public sealed class MenuInst : Instruction
    {
        public string caption;
        public List<Instruction>   prelude = new List<Instruction>();
        public List<MenuOption>    options = new List<MenuOption>();
        public MenuInst(int line) : base(line) { }
    }

    /// <summary>
    /// Not an Instruction, so an option has no line number of its own. It gets its position from
    /// its MenuInst.
    /// </summary>
    public sealed class MenuOption
    {
        public string text;          // text bên phải UI
        public string targetLabel;   // label đích hiện tại trong file với dạng @label
        public string targetFile;    // rỗng => current file (hỗ trợ '@label' hoặc 'file.txt@label')
        public BoolExpr cond;        // if-expression gating this option; null = always enabled
        public MenuOption(string text, string targetLabel, string targetFile, BoolExpr cond = null) { this.text = text; this.targetLabel = targetLabel; this.targetFile = targetFile; this.cond = cond; }
    }

    // Scene
    public sealed class LayerParallaxInst : Instruction { public string layer; public float factor; public LayerParallaxInst(int line, string layer, float factor) : base(line) { this.layer = layer; this.factor = factor; } }

    public sealed class SceneInst : Instruction
    {
        public string bgId; public TransitionType with; public float time;
        public SceneInst(int line, string bgId, TransitionType with, float time) : base(line) { this.bgId = bgId; this.with = with; this.time = time; }
    }

    public sealed class ShowInst : Instruction
    {
        /// <summary>
        /// target, spriteId and onLayer match the arguments of NovelAutoPath.ResolveSpritePath.
        /// Target "layer:" with onLayer "mid" and spriteId "sky" gives VN/mid/sky. Target "Akira"
        /// with "happy" gives VN/ch/akira/happy. An onLayer of "portrait" is not one of
        /// bg/mid/fg/fx, so it falls to VN/fx there.
        /// </summary>
        public string target;        // "akira"/"mio" or layer:xxx
        public string spriteId;      // "open"/"happy"
        public string onLayer;       // nếu layer không có prefix 'layer:' thì đây là đích; vd: 'mid', 'front', 'fx', 'portrait'
        public AnchorPos at;
        public TransitionType with;
        public float time;
        public ShowInst(int line, string target, string spriteId, string onLayer, AnchorPos at, TransitionType with, float time) : base(line) { this.target = target; this.spriteId = spriteId; this.onLayer = onLayer; this.at = at; this.with = with; this.time = time; }
    }

    public sealed class HideInst : Instruction
    {
        public string target;
        public TransitionType with;
        public float time;
        public HideInst(int line, string target, TransitionType with, float time) : base(line) { this.target = target; this.with = with; this.time = time; }
    }

    public sealed class MoveInst : Instruction
    {
        public string target;
        public AnchorPos to;
        public float time;
        public EaseType ease;
        public MoveInst(int line, string target, AnchorPos to, float time, EaseType ease) : base(line) { this.target = target; this.to = to; this.time = time; this.ease = ease; }
    }

    public sealed class WithInst : Instruction { public TransitionType with; public float time; public WithInst(int line, TransitionType with, float time) : base(line) { this.with = with; this.time = time; } }
    public sealed class PauseInst : Instruction { public float time; public PauseInst(int line, float time) : base(line) { this.time = time; } }

    // ================= Audio =================
    public sealed class MusicPlayInst : Instruction
    {
        public string clipId;
        public bool loop;
        public float fadeSeconds; // < 0 nghĩa là dùng default trong VNAudioManager
        /// <summary>
        /// loop defaults to true. A fadeSeconds of -1 is the below-zero value that defers to the
        /// audio manager's default.
        /// </summary>
        public MusicPlayInst(int line, string clipId, bool loop = true, float fadeSeconds = -1f) : base(line) { this.clipId = clipId; this.loop = loop; this.fadeSeconds = fadeSeconds; }
    }
    /// <summary>
    /// fadeSeconds uses the same -1 default and meaning as MusicPlayInst.
    /// </summary>
    public sealed class MusicStopInst : Instruction { public float fadeSeconds; public MusicStopInst(int line, float fadeSeconds = -1f) : base(line) { this.fadeSeconds = fadeSeconds; } }

    // ---- SFX / UI / VOICE ----
    public sealed class SfxInst : Instruction
    {
        public string clipId;
        public float volume; // nhân volume gốc (volume == 1 => chẳng làm gì)
        public float pitch;
        public SfxInst(int line, string clipId, float volume = 1f, float pitch = 1f) : base(line) { this.clipId = clipId; this.volume = volume; this.pitch = pitch; }
    }

    public sealed class UiSoundInst : Instruction
    {
        public string clipId;
        public float volume;
        public float pitch;
        public UiSoundInst(int line, string clipId, float volume = 1f, float pitch = 1f) : base(line) { this.clipId = clipId; this.volume = volume; this.pitch = pitch; }
    }

    public sealed class VoiceInst : Instruction
    {
        public string clipId;
        public float volume;
        public float pitch;
        public VoiceInst(int line, string clipId, float volume = 1f, float pitch = 1f) : base(line) { this.clipId = clipId; this.volume = volume; this.pitch = pitch; }
    }
    /// <summary>
    /// isNamed and isPoint are separate flags. Each factory sets just one of them, and a default
    /// AnchorPos has both false, which tells an unset position apart from either kind.
    /// </summary>
    [Serializable]
    public struct AnchorPos
    {
        public bool isNamed;
        public string named;
        public bool isPoint;
        public float x, y;

        public static AnchorPos Named(string n) => new AnchorPos { isNamed = true, named = n };
        public static AnchorPos Point(float x, float y) => new AnchorPos { isPoint = true, x = x, y = y };
    }

    // ================= SAVE/LOAD =================
    // ----------------------- Save data models -----------------------
    [Serializable]
    public sealed class VNCallFrame
    {
        public string file;
        public int returnPc;

        /// <summary>
        /// returnPc is the position to resume at in file after a matching return.
        /// </summary>
        public VNCallFrame(string file, int returnPc)
        {
            this.file = file;
            this.returnPc = returnPc;
        }
    }

    /// <summary>
    /// file defaults to "chapter1.txt", and pc defaults to 0.
    /// </summary>
    [Serializable]
    public sealed class SaveData
    {
        public string file = "chapter1.txt";
        public int pc;
        public List<VNCallFrame> stack = new List<VNCallFrame>();

        // Trạng thái menu đang chờ (để Load -> hiện choices)
        public MenuWaitState menuWait;
        
        // VariableStore flatten (để JsonUtility serialize được)
        public List<string> varKeys   = new List<string>();
        /// <summary>
        /// Entry i of varKeys, varTypes and varValues together describe one variable, so the three
        /// lists must be kept the same length and in the same order.
        /// </summary>
        public List<string> varTypes  = new List<string>(); // "int"/"float"/"bool"/"string"
        public List<string> varValues = new List<string>(); // luôn lưu string

        // Menu history
        public List<MenuChoiceRecord> choices = new List<MenuChoiceRecord>();
    }

    /// <summary>
    /// Stores the options as MenuOptionSnapshot, which keeps text and targets but has no cond
    /// field. Any option gating is not part of this record.
    /// </summary>
    [Serializable]
    public sealed class MenuWaitState
    {
        public bool active;
        public string file;
        public int pc;
        public List<MenuOptionSnapshot> options = new List<MenuOptionSnapshot>();
    }

    [Serializable]
    public sealed class MenuOptionSnapshot
    {
        public string text;
        public string targetLabel;
        public string targetFile;
    }

    /// <summary>
    /// One taken choice: the menu's file and pc, plus the destination that was picked.
    /// </summary>
    [Serializable]
    public sealed class MenuChoiceRecord
    {
        public string file;
        public int pc;
        public string targetFile;
        public string targetLabel;
    }

    /// <summary>
    /// thumbW and thumbH default to 320×180, and saveVersion starts at 3 for every new instance.
    /// </summary>
    [Serializable]
    public sealed class SaveSlotMeta
    {
        // Metadata mở rộng để menu game có thể hiển thị thông tin slot
        public int saveVersion = 3;

        public string savedAtIso;
        public string label;
        public string who;
        public string preview;

        public bool hasThumb;
        public int thumbW = 320;
        public int thumbH = 180;
    }
    // ====== SAVE/LOAD ======
    // Yêu cầu trong txt:
    // autosave
    // save 1
    // load 1

    public sealed class AutoSaveInst : Instruction
    {
        public AutoSaveInst(int line) : base(line) { }
    }

    /// <summary>
    /// SaveInst and LoadInst each carry only a slot number.
    /// </summary>
    public sealed class SaveInst : Instruction
    {
        public int slot;
        public SaveInst(int line, int slot) : base(line) { this.slot = slot; }
    }

    public sealed class LoadInst : Instruction
    {
        public int slot;
        public LoadInst(int line, int slot) : base(line) { this.slot = slot; }
    }

    // ================= World Exploration Bridge =================
    // worldenter <sceneName> <returnLabel> [-> varName]
    // Transitions to the world scene and hands control back to the script
    // (jumping to @returnLabel), with the result stored in varName.
    public sealed class WorldEnterInst : Instruction
    {
        /// <summary>
        /// resultVar defaults to null, which makes the "-&gt; varName" part of the syntax optional.
        /// </summary>
        public string sceneName;
        public string returnLabel;
        public string resultVar;
        public WorldEnterInst(int line, string sceneName, string returnLabel, string resultVar = null) : base(line) { this.sceneName = sceneName; this.returnLabel = returnLabel; this.resultVar = resultVar; }
    }
}
