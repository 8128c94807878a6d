using System;
using System.Globalization;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using VN;

/// <summary>
/// Does the engine's part in the console: runs frames at a fixed 1/60 s, turns command lines into
/// key presses, clicks and triggers, and draws the screen as text.
/// </summary>
public sealed class Player
{
    public const float FrameTime = 1f / 60f;

    public const string Help =
        "commands: next (or an empty line), enter, up, down, esc, h, f5, f9, 1-9, hold ctrl, release ctrl,\n" +
        "          click TEXT, pick NAME N, touch NAME, mouse X Y, tilt X Y, auto, wait SECONDS, quit";

    public void Start(string scene)
    {
        SceneManager.LoadScene(scene);
        Run(2f);
    }

    public void Run(float seconds)
    {
        int frames = (int)Math.Round(seconds / FrameTime);
        for (int i = 0; i < frames && !EngineHost.QuitRequested; i++)
            EngineHost.Step(FrameTime);
    }

    /// <summary>
    /// Carries out one command, then runs two seconds of frames (a wait runs its own time).
    /// False for quit.
    /// </summary>
    public bool Do(string line)
    {
        string[] parts = (line ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string cmd = parts.Length > 0 ? parts[0].ToLowerInvariant() : "next";
        string rest = parts.Length > 1 ? string.Join(" ", parts.Skip(1)) : "";
        float seconds = 2f;

        switch (cmd)
        {
            case "next": Input.SetKeyDown(KeyCode.Space); break;
            case "enter": Input.SetKeyDown(KeyCode.Return); break;
            case "up": Input.SetKeyDown(KeyCode.UpArrow); break;
            case "down": Input.SetKeyDown(KeyCode.DownArrow); break;
            case "esc": Input.SetKeyDown(KeyCode.Escape); break;
            case "h": Input.SetKeyDown(KeyCode.H); break;
            case "f5": Input.SetKeyDown(KeyCode.F5); break;
            case "f9": Input.SetKeyDown(KeyCode.F9); break;
            case "hold": Input.SetKey(KeyCode.LeftControl, true); break;
            case "release": Input.SetKey(KeyCode.LeftControl, false); break;
            case "click": Click(rest); break;
            case "pick": Pick(parts); break;
            case "touch": Touch(rest); break;
            case "mouse": Input.mousePosition = new Vector3(Number(parts, 1), Number(parts, 2)); break;
            case "tilt": Input.acceleration = new Vector3(Number(parts, 1), Number(parts, 2)); break;
            case "auto": Auto(); break;
            case "wait": seconds = Number(parts, 1); break;
            case "quit": return false;
            default:
                if (cmd.Length == 1 && cmd[0] >= '1' && cmd[0] <= '9')
                    Input.SetKeyDown(KeyCode.Alpha1 + (cmd[0] - '1'));
                else
                    Console.WriteLine(Help);
                break;
        }

        Run(seconds);
        return !EngineHost.QuitRequested;
    }

    static float Number(string[] parts, int i)
    {
        return i < parts.Length && float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0f;
    }

    /// <summary>A pointer click on the first active button whose label or object name holds the text.</summary>
    static void Click(string text)
    {
        var button = Active<Button>().FirstOrDefault(b => Contains(b.name, text) || Contains(Label(b), text));
        if (button == null) Console.WriteLine($"no button '{text}' here");
        else button.Click();
    }

    static void Pick(string[] parts)
    {
        var dropdown = Active<TMP_Dropdown>().FirstOrDefault(d => d.name == (parts.Length > 1 ? parts[1] : ""));
        if (dropdown == null) Console.WriteLine("no such dropdown here");
        else dropdown.value = (int)Number(parts, 2);
    }

    /// <summary>The collider tagged Player enters the trigger on the named object.</summary>
    static void Touch(string name)
    {
        var target = EngineHost.Objects.FirstOrDefault(g => g.activeInHierarchy && g.name == name);
        var player = EngineHost.Objects.FirstOrDefault(g => g.activeInHierarchy && g.CompareTag("Player"))?.GetComponent<Collider>();
        if (target == null || player == null) Console.WriteLine($"nothing to touch: '{name}'");
        else EngineHost.TriggerEnter(target, player);
    }

    /// <summary>Flips auto mode, as a toggle in the scene would.</summary>
    static void Auto()
    {
        var playback = UnityEngine.Object.FindFirstObjectByType<VNPlaybackSettings>();
        if (playback != null) playback.auto = !playback.auto;
    }

    /// <summary>
    /// The screen as text: the scene, each active text's visible part, each active button and slider,
    /// each shown image with its place on the stage, each thumbnail, the music playing with the
    /// mixer's music and master levels, and the last one-shot sounds.
    /// </summary>
    public string Screen()
    {
        var sb = new StringBuilder();
        sb.AppendLine("== " + SceneManager.GetActiveScene().name + " ==");
        foreach (var root in EngineHost.Objects.Where(g => g.transform.parent == null).ToArray())
            Draw(root, false, sb);

        var audio = VNAudioManager.I;
        if (audio != null)
        {
            foreach (var music in new[] { audio.musicA, audio.musicB })
                if (music != null && music.isPlaying && music.clip != null)
                    sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "music: {0} {1:0.00}", music.clip.name, music.volume) + Levels(audio));
            foreach (var (label, source) in new[] { ("sfx", audio.sfx), ("voice", audio.voice), ("ui", audio.ui) })
                if (source != null && source.lastOneShot != null)
                    sb.AppendLine($"{label}: {source.lastOneShot.name}");
        }
        return sb.ToString();
    }

    /// <summary>The mixer's music and master levels, as " (music -4.4 dB, master 0.0 dB)"; empty without a mixer.</summary>
    static string Levels(VNAudioManager audio)
    {
        if (audio.mixer == null || !audio.mixer.GetFloat(audio.musicParam, out var music) || !audio.mixer.GetFloat(audio.masterParam, out var master))
            return "";
        return string.Format(CultureInfo.InvariantCulture, " (music {0:0.0} dB, master {1:0.0} dB)", music, master);
    }

    static void Draw(GameObject go, bool inButton, StringBuilder sb)
    {
        if (!go.activeInHierarchy) return;

        var button = go.GetComponent<Button>();
        if (button != null)
            sb.AppendLine($"[{(Label(button).Length > 0 ? Label(button) : button.name)}]" + (button.interactable ? "" : " [off]"));

        var text = go.GetComponent<TMP_Text>();
        if (text != null && !inButton && text.enabled)
        {
            string visible = text.text.Substring(0, Math.Min(text.text.Length, Math.Max(0, text.maxVisibleCharacters)));
            if (visible.Length > 0) sb.AppendLine(visible);
        }

        var slider = go.GetComponent<Slider>();
        if (slider != null)
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0}: {1:0.00}", slider.name, slider.value));

        var image = go.GetComponent<Image>();
        if (image != null && image.enabled && image.sprite != null)
        {
            // The place on the stage: its own position plus its parents', so a layer's parallax shows.
            var p = Vector2.zero;
            for (var t = go.transform; t != null; t = t.parent)
                if (t is RectTransform rt) p += rt.anchoredPosition;
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "image: {0} at ({1:0}, {2:0})", image.sprite.name, p.x, p.y));
        }

        var thumb = go.GetComponent<RawImage>();
        if (thumb != null && thumb.enabled && thumb.texture != null)
            sb.AppendLine($"thumb: {thumb.texture.width}x{thumb.texture.height}");

        for (int i = 0; i < go.transform.childCount; i++)
            Draw(go.transform.GetChild(i).gameObject, inButton || button != null, sb);
    }

    static string Label(Button b) => b.GetComponentInChildren<TMP_Text>()?.text ?? "";

    static bool Contains(string s, string part) => part.Length > 0 && s != null && s.Contains(part, StringComparison.OrdinalIgnoreCase);

    static T[] Active<T>() where T : Component
    {
        return EngineHost.Objects.Where(g => g.transform.parent == null && g.activeInHierarchy)
                                 .SelectMany(g => g.GetComponentsInChildren<T>())
                                 .ToArray();
    }
}
