/*
 * Runs a visual novel stage on a Unity UI canvas. Script commands arrive as coroutines that set
 * the background, show, hide and move sprites, type out dialogue, present choice menus and play
 * fade transitions. Sprites are loaded from Resources through paths built by NovelAutoPath. They
 * are kept in two case-insensitive dictionaries, one for actors and one for layer images, so later
 * commands reuse the same Image. Every timed loop counts unscaled time and stalls while the shared
 * paused flag is set. Say and Menu poll VNInputRouter.I and the playback settings each frame, and
 * GetStageCaptureRect turns the four layers' bounds into a screen rectangle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace VN
{
    /// <summary>
    /// None of these coroutines starts itself; a caller must run them, for example with
    /// StartCoroutine, and they nest by yielding each other.
    /// </summary>
    public sealed class NovelStage : MonoBehaviour
    {
        /// <summary>
        /// The four layers are the parents of created images and the rectangles GetStageCaptureRect
        /// joins; GetLayer maps script names onto them.
        /// </summary>
        [Header("Layers")]
        public RectTransform layerBG;
        public RectTransform layerMID;
        public RectTransform layerFG;
        public RectTransform layerCHAR;

        [Header("Dialogue UI")]
        public TMP_Text nameText;
        public TMP_Text bodyText;

        [Header("Menu Caption (optional)")]
        public TMP_Text menuCaptionText;

        [Header("Choices UI")]
        public RectTransform choicesPanel;
        /// <summary>
        /// Cloned into _choicePool only when a menu has more options than the pool holds; Menu
        /// writes each option's text into the first TMP_Text found among the clone's children,
        /// inactive ones included.
        /// </summary>
        public Button choiceButtonPrefab;

        [Header("Transitions")]
        public CanvasGroup fadeOverlay;

        [Header("Parallax")]
        public ParallaxController parallax;

        [Header("External refs")]
        public VNPlaybackSettings playback;

        [Header("History")]
        public VNHistory history;

        [Header("Typewriter")]
        public bool useTypewriter = true;
        /// <summary>
        /// Multiplied by 4 while advance is held, and the result is floored at 1 character per
        /// second.
        /// </summary>
        public float charsPerSecond = 45f;
        /// <summary>
        /// Used by Show and Hide when a Dissolve is given zero or negative time, so it still fades
        /// instead of snapping.
        /// </summary>
        public float defaultDissolveTime = 0.25f;

        /// <summary>
        /// -1 means no choice yet; a button listener or Menu's own input checks write a
        /// non-negative index, which ends Menu's wait loop.
        /// </summary>
        private int _choiceIndex = -1;

        /// <summary>
        /// Never null: Say stores an empty string for a null speaker or text, and HardResetUI
        /// clears both to empty.
        /// </summary>
        private string _currentWho = "";
        private string _currentText = "";

        /// <summary>
        /// Buttons are created once and reused by later menus; pool slot i is always option i of
        /// the current menu.
        /// </summary>
        private readonly List<Button> _choicePool = new List<Button>();

        public string CurrentWho => _currentWho;
        public string CurrentText => _currentText;
        public bool IsPrinting => _isPrinting;

        private bool _isPrinting;

        // paused state that parallel nodes can toggle
        private bool _paused;
        public bool IsPaused => _paused;
        public void SetPaused(bool paused) => _paused = paused;

        /// <summary>
        /// Keyed by target name ignoring case, so "Alice" and "alice" share one image; Hide and
        /// Move look only here, not at layer images.
        /// </summary>
        private readonly Dictionary<string, Image> _actors =
            new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Holds the "bg" image used by SceneBG and one image per target:spriteId pair from Show;
        /// nothing in this class removes entries.
        /// </summary>
        private readonly Dictionary<string, Image> _layerImages =
            new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Starts with no menu buttons and a clear overlay, whatever state the scene was saved
        /// with.
        /// </summary>
        private void Awake()
        {
            ClearChoices();
            if (fadeOverlay != null) fadeOverlay.alpha = 0f;
        }
        /// <summary>
        /// This clears menu state and the EventSystem selection but keeps the dialogue text.
        /// HardResetUI also clears that, and the fade overlay that a stopped transition left.
        /// </summary>
        public void ResetTransientUI()
        {
            // A Menu loop only exits on a non-negative value, so -1 keeps any running one waiting.
            _choiceIndex = -1;

            ClearChoices();

            // Clearing the selection keeps keyboard or controller navigation from staying on a
            // button that is now hidden.
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != null)
                EventSystem.current.SetSelectedGameObject(null);
        }
        public void HardResetUI()
        {
            ResetTransientUI();
            // Only the flag is cleared here, so TryGetDialogueProgress reports no typing even if a
            // Say coroutine was cut off mid-line.
            _isPrinting = false;
            if (fadeOverlay != null) fadeOverlay.alpha = 0f;
            _currentWho = "";
            _currentText = "";

            if (nameText != null) nameText.text = "";
            if (bodyText != null)
            {
                bodyText.text = "";
                bodyText.maxVisibleCharacters = 0;
            }
        }
        /// <summary>
        /// With no ParallaxController assigned the call does nothing.
        /// </summary>
        public void SetParallax(string layerName, float factor)
        {
            if (parallax != null) parallax.SetFactor(layerName, factor);
        }

        /// <summary>
        /// Names match ignoring case, and null, empty or unknown names fall back to the character
        /// layer: "BG" gives layerBG, "top" gives layerCHAR.
        /// </summary>
        public RectTransform GetLayer(string name)
        {
            name = (name ?? "").ToLowerInvariant();
            return name switch
            {
                "bg" => layerBG,
                "mid" => layerMID,
                "fg" => layerFG,
                "char" => layerCHAR,
                _ => layerCHAR
            };
        }

        /// <summary>
        /// Every background goes into the single "bg" image on layerBG, so a new id replaces the
        /// sprite in place, and an id whose sprite fails to load disables the image. The sprite is
        /// swapped before any transition; a transition plays only when its type is not None and
        /// time is positive.
        /// </summary>
        public IEnumerator SceneBG(string bgId, TransitionType tr, float time)
        {
            var img = GetOrCreateLayerImage("bg", layerBG);
            var sprite = LoadSprite(NovelAutoPath.ResolveBackgroundPath(bgId));
            img.sprite = sprite;
            img.enabled = sprite != null;

            if (tr != TransitionType.None && time > 0f)
                yield return Transition(tr, time);
        }

        public IEnumerator Show(string target, string spriteId, string onLayer, AnchorPos at, TransitionType tr, float time)
        {
            // The layer only matters when the image is first created; an existing actor keeps its
            // old parent even if onLayer differs.
            var parent = GetLayer(onLayer);

            Image img;
            // Targets that start with "layer:" go to the layer dictionary; all others are actors
            // keyed by their name.
            if (target.StartsWith("layer:", StringComparison.OrdinalIgnoreCase))
                img = GetOrCreateLayerImage(target + ":" + spriteId, parent); // unique key for layer overlays
            else
                img = GetOrCreateActorImage(target, parent);

            // A layer overlay's sprite comes from that layer's folder, and each target and sprite
            // pair gets its own image through the key above, so showing a new sprite on a layer
            // adds an image instead of replacing the old one.
            var sprite = LoadSprite(NovelAutoPath.ResolveSpritePath(target, spriteId, onLayer));
            img.sprite = sprite;
            img.enabled = sprite != null;

            // If no sprite, keep invisible but still applies transform
            if (sprite != null) img.SetNativeSize();

            SetAnchor(img.rectTransform, at);

            // Example: Dissolve with time 0 and the default 0.25 fades in over 0.25 s, while any
            // other type with time 0 skips the fade.
            if (tr == TransitionType.Dissolve && time <= 0f) time = defaultDissolveTime;

            if (tr != TransitionType.None && time > 0f)
            {
                yield return FadeImage(img, 0f, 1f, tr, time);
            }
            else
            {
                // Without a fade, alpha is forced to 1, so an actor left at alpha 0 by an earlier
                // Hide fade becomes visible again.
                img.color = new Color(img.color.r, img.color.g, img.color.b, 1f);
            }
        }

        /// <summary>
        /// Unknown targets and layer overlays return at once. A hidden actor stays in _actors, so a
        /// later Show reuses the same image.
        /// </summary>
        public IEnumerator Hide(string target, TransitionType tr, float time)
        {
            if (!_actors.TryGetValue(target, out var img)) yield break;

            if (tr == TransitionType.Dissolve && time <= 0f) time = defaultDissolveTime;

            if (tr != TransitionType.None && time > 0f)
                yield return FadeImage(img, 1f, 0f, tr, time);

            // Disabling runs after the fade and also in the no-transition case, where alpha is
            // left unchanged.
            img.enabled = false;
        }

        /// <summary>
        /// Moves from the current anchored position to the resolved anchor over time seconds of
        /// unscaled time, shaped by the ease.
        /// </summary>
        public IEnumerator Move(string target, AnchorPos to, float time, EaseType ease)
        {
            if (!_actors.TryGetValue(target, out var img)) yield break;

            var rt = img.rectTransform;
            var start = rt.anchoredPosition;
            var end = ResolvePos(to);
            float t = 0f;
            while (t < time)
            {
                while (_paused) yield return null;
                t += Time.unscaledDeltaTime;
                // Max avoids dividing by zero and Clamp01 stops the last frame overshooting.
                // Example: time 2 and t 0.5 give u 0.25, or 0.0625 after In easing.
                float u = Mathf.Clamp01(t / Mathf.Max(0.0001f, time));
                u = ApplyEase(u, ease);
                rt.anchoredPosition = Vector2.LerpUnclamped(start, end, u);
                yield return null;
            }
            // The clamp already lands on end in the last frame; this line also covers time 0 or
            // less, when the loop never runs.
            rt.anchoredPosition = end;
        }

        /// <summary>
        /// Handles one dialogue line in three phases: store the text and history, reveal characters
        /// at typewriter speed, then wait for advance input or the auto timer. Skip ends any phase
        /// with the whole line shown.
        /// </summary>
        public IEnumerator Say(string who, string text)
        {
            _currentWho = who ?? "";
            _currentText = text ?? "";

            if (history != null)
                history.Add(who, text);

            if (nameText != null)
                nameText.text = _currentWho.Equals("narrator", StringComparison.OrdinalIgnoreCase) ? "" : _currentWho;

            // Without a body text field the line is recorded but Say returns without waiting for
            // input.
            if (bodyText == null) yield break;

            bodyText.text = _currentText;
            // Zero visible characters hides the new text until the first reveal step; int.MaxValue
            // later means show everything.
            bodyText.maxVisibleCharacters = 0;

            // In skip mode the whole line appears and Say returns without yielding a single frame.
            if (playback != null && playback.skip)
            {
                bodyText.maxVisibleCharacters = int.MaxValue;
                yield break;
            }

            bool printing = useTypewriter;
            bool revealedThisFrame = false;
            _isPrinting = printing;

            if (!printing)
                bodyText.maxVisibleCharacters = int.MaxValue;

            int totalChars = bodyText.textInfo.characterCount;
            // ForceMeshUpdate makes TextMeshPro parse the new text now, so characterCount belongs
            // to this line and not the previous one.
            bodyText.ForceMeshUpdate();
            totalChars = bodyText.textInfo.characterCount;

            float timer = 0f;
            int visible = 0;
            var input = VNInputRouter.I;

            while (printing)
            {
                while (_paused) yield return null;

                // Skip is checked again each frame so turning it on during typing ends the line at
                // once.
                if (playback != null && playback.skip)
                {
                    bodyText.maxVisibleCharacters = int.MaxValue;
                    _isPrinting = false;
                    yield break;
                }

                timer += Time.unscaledDeltaTime;
                float advanceMul = 1f;

                // Holding advance speeds typing fourfold: 45 characters per second becomes 180, a
                // step of about 5.6 ms.
                if (input != null && input.AdvanceHeld())
                    advanceMul = 4f;

                float speed = Mathf.Max(1f, charsPerSecond * advanceMul);
                float step = 1f / speed;

                // Several characters can appear in one frame. At 45 per second a step is about
                // 22.2 ms, so a 50 ms frame reveals two and carries about 5.6 ms in timer.
                while (timer >= step && visible < totalChars)
                {
                    timer -= step;
                    visible++;
                    bodyText.maxVisibleCharacters = visible;
                }

                // A press mid-line reveals the rest; revealedThisFrame then makes Say wait one
                // extra frame so the same press does not also end the wait loop below.
                if (input != null && input.AdvancePressedThisFrame())
                {
                    bodyText.maxVisibleCharacters = int.MaxValue;
                    printing = false;
                    revealedThisFrame = true;
                }
                else if (visible >= totalChars)
                {
                    bodyText.maxVisibleCharacters = int.MaxValue;
                    printing = false;
                }

                yield return null;
            }

            _isPrinting = false;

            if (revealedThisFrame)
                yield return null;

            bool waiting = true;
            float autoTimer = 0f;
            float autoTarget = float.MaxValue;

            if (playback != null)
            {
                // Auto-advance delay is a fixed delay plus reading time, with short lines counted
                // as at least autoMinChars. Example: autoMinChars 20, a 10-char line, 20 chars/s
                // and 1 s delay gives 1 + 20/20 = 2 s. It is set whatever auto is now, so auto
                // turned on while the line waits counts towards it; the timer runs only while auto
                // is on.
                float chars = Mathf.Max(playback.autoMinChars, (text ?? "").Length);
                float reading = chars / Mathf.Max(1f, playback.autoCharsPerSec);
                autoTarget = playback.autoDelay + reading;
            }

            while (waiting)
            {
                while (_paused) yield return null;

                // Skip turned on while the line waits (holding Ctrl) ends it, as in the typing
                // loop.
                if (playback != null && playback.skip)
                    yield break;

                // An advance press ends the wait even while auto mode is running.
                if (input != null && input.AdvancePressedThisFrame())
                    waiting = false;

                if (playback != null && playback.auto)
                {
                    // Auto time builds only while auto is on and is not reset if auto is switched
                    // off and on again.
                    autoTimer += Time.unscaledDeltaTime;
                    if (autoTimer >= autoTarget)
                        waiting = false;
                }

                yield return null;
            }
        }

        /// <summary>
        /// Returns false when there is no body text or the current text is empty. After a full
        /// reveal visibleChars is int.MaxValue, not the text length.
        /// </summary>
        public bool TryGetDialogueProgress(out int visibleChars, out bool printing)
        {
            visibleChars = 0;
            printing = false;

            if (bodyText == null)
                return false;

            visibleChars = bodyText.maxVisibleCharacters;
            printing = _isPrinting;
            return !string.IsNullOrEmpty(_currentText);
        }

        /// <summary>
        /// Shows one button per option, waits for a click, confirm or number key, then hides
        /// everything and passes the chosen index to onChosen. The caption goes to menuCaptionText
        /// if assigned, otherwise it replaces the dialogue text.
        /// </summary>
        public IEnumerator Menu(string caption, List<MenuOption> options, Action<int> onChosen)
        {
            ClearChoices();
            _choiceIndex = -1;
            int selectedIndex = 0;
            var input = VNInputRouter.I;

            if (!string.IsNullOrEmpty(caption))
            {
                if (menuCaptionText != null)
                {
                    menuCaptionText.text = caption;
                    menuCaptionText.gameObject.SetActive(true);
                }
                else if (bodyText != null)
                {
                    _isPrinting = false;
                    _currentText = caption;
                    bodyText.text = caption;
                    // Setting the count to the caption length shows the caption whole at once,
                    // without the typewriter.
                    bodyText.maxVisibleCharacters = caption.Length;
                }
            }
            else if (menuCaptionText != null)
            {
                menuCaptionText.gameObject.SetActive(false);
            }

            // With no panel or prefab, the menu logs an error and returns without calling
            // onChosen.
            if (choicesPanel == null || choiceButtonPrefab == null)
            {
                Debug.LogError("[VN] ChoicesPanel or ChoiceButtonPrefab is not set.");
                yield break;
            }

            // Pool: ensure enough buttons exist
            for (int i = _choicePool.Count; i < options.Count; i++)
            {
                var b = Instantiate(choiceButtonPrefab);
                b.gameObject.SetActive(false);
                _choicePool.Add(b);
            }

            // Activate needed buttons
            for (int i = 0; i < options.Count; i++)
            {
                // idx copies i so each listener keeps its own index; a for-loop variable is
                // shared, so capturing i would give every button the final value.
                int idx = i;
                var b = _choicePool[i];

                // Buttons are reparented on each menu because ClearChoices detaches every panel
                // child; passing false keeps the prefab's local layout.
                b.transform.SetParent(choicesPanel, false);
                b.gameObject.SetActive(true);

                // Removing old listeners stops a reused button from also firing a handler left by
                // an earlier menu.
                b.onClick.RemoveAllListeners();
                b.onClick.AddListener(() => _choiceIndex = idx);

                var t = b.GetComponentInChildren<TMP_Text>(true);
                if (t != null) t.text = options[i].text;
            }

            choicesPanel.gameObject.SetActive(true);
            // The first option starts selected so keyboard and controller input has a target.
            SelectChoiceButton(selectedIndex, options.Count);

            while (_choiceIndex < 0)
            {
                while (_paused) yield return null;

                // Keep keyboard/controller navigation compatible with Unity EventSystem.
                SyncSelectedIndexFromEventSystem(ref selectedIndex, options.Count);

                // Up and down stop at the ends instead of wrapping: with 3 options, down from
                // index 2 stays at 2.
                if (input != null && input.UpPressedThisFrame())
                {
                    selectedIndex = Mathf.Max(0, selectedIndex - 1);
                    SelectChoiceButton(selectedIndex, options.Count);
                }
                else if (input != null && input.DownPressedThisFrame())
                {
                    selectedIndex = Mathf.Min(options.Count - 1, selectedIndex + 1);
                    SelectChoiceButton(selectedIndex, options.Count);
                }

                // A number key selects and confirms in one step; an index outside the options is
                // ignored.
                int numericIndex = input != null ? input.NumericChoicePressedThisFrame() : -1;
                if (numericIndex >= 0 && numericIndex < options.Count)
                {
                    selectedIndex = numericIndex;
                    SelectChoiceButton(selectedIndex, options.Count);
                    _choiceIndex = selectedIndex;
                    break;
                }

                // Confirm takes the tracked index. A pointer click sets _choiceIndex through its
                // listener instead, which ends the loop at the next check.
                if (input != null && input.ConfirmPressedThisFrame())
                {
                    _choiceIndex = selectedIndex;
                    break;
                }

                yield return null;
            }

            choicesPanel.gameObject.SetActive(false);
            if (menuCaptionText != null) menuCaptionText.gameObject.SetActive(false);
            ClearChoices();

            // onChosen is called only after the buttons and caption are hidden.
            onChosen?.Invoke(_choiceIndex);
        }

        /// <summary>
        /// Selects a pool button only when the index fits both the options and the pool and that
        /// button is active; otherwise the selection is left as it is.
        /// </summary>
        private void SelectChoiceButton(int index, int optionCount)
        {
            if (index < 0 || index >= optionCount) return;
            if (index >= _choicePool.Count) return;

            var button = _choicePool[index];
            if (button == null || !button.gameObject.activeInHierarchy) return;

            if (EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(button.gameObject);
        }

        /// <summary>
        /// Reads back which pool button the EventSystem has selected, so its own navigation or a
        /// pointer updates the index that up, down and confirm use. A selection outside the first
        /// optionCount buttons leaves the index unchanged.
        /// </summary>
        private void SyncSelectedIndexFromEventSystem(ref int selectedIndex, int optionCount)
        {
            var eventSystem = EventSystem.current;
            if (eventSystem == null) return;

            var selected = eventSystem.currentSelectedGameObject;
            if (selected == null) return;

            for (int i = 0; i < optionCount && i < _choicePool.Count; i++)
            {
                if (_choicePool[i] != null && _choicePool[i].gameObject == selected)
                {
                    selectedIndex = i;
                    return;
                }
            }
        }

        /// <summary>
        /// Each half takes half the time: time 1 gives 0.5 s to full alpha and 0.5 s back to clear.
        /// </summary>
        public IEnumerator Transition(TransitionType tr, float time)
        {
            if (fadeOverlay == null) yield break;

            // simple: fade to black then back
            yield return FadeCanvasGroup(fadeOverlay, 0f, 1f, time * 0.5f);
            yield return FadeCanvasGroup(fadeOverlay, 1f, 0f, time * 0.5f);
        }

        /// <summary>
        /// Walks the children backwards because detaching one shifts the indexes of those after it.
        /// Every child is detached, button or not; buttons also lose their listeners and are
        /// deactivated but stay in _choicePool for reuse.
        /// </summary>
        private void ClearChoices()
        {
            if (choicesPanel == null) return;

            for (int i = choicesPanel.childCount - 1; i >= 0; i--)
            {
                var child = choicesPanel.GetChild(i);
                var btn = child.GetComponent<Button>();
                if (btn != null)
                {
                    btn.onClick.RemoveAllListeners();
                    btn.gameObject.SetActive(false);
                }
                child.SetParent(null, false);
            }

            choicesPanel.gameObject.SetActive(false);
            if (menuCaptionText != null) menuCaptionText.gameObject.SetActive(false);
        }

        /// <summary>
        /// An entry whose Image was destroyed compares equal to null in Unity, so a fresh image is
        /// created and replaces it.
        /// </summary>
        private Image GetOrCreateActorImage(string actor, RectTransform parent)
        {
            if (_actors.TryGetValue(actor, out var existing) && existing != null)
                return existing;

            var go = new GameObject("Actor_" + actor, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);

            // With anchor and pivot at the bottom center, ResolvePos positions are measured from
            // the parent's bottom middle, and y 0 stands the sprite on the bottom edge.
            rt.anchorMin = new Vector2(0.5f, 0f);
            rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = Vector2.zero;

            var img = go.GetComponent<Image>();
            // raycastTarget is false so sprites never catch pointer clicks meant for other UI.
            img.raycastTarget = false;
            img.preserveAspect = true;
            img.color = Color.white;

            _actors[actor] = img;
            return img;
        }

        private Image GetOrCreateLayerImage(string key, RectTransform parent)
        {
            // As with actors, a destroyed image is replaced by a new one under the same key.
            if (_layerImages.TryGetValue(key, out var existing) && existing != null)
                return existing;

            var go = new GameObject("LayerImg_" + key, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);

            var img = go.GetComponent<Image>();
            img.raycastTarget = false;
            img.preserveAspect = true;

            // Full screen overlay default
            rt.anchorMin = new Vector2(0, 0);
            rt.anchorMax = new Vector2(1, 1);
            // Stretched anchors with zero offsets make the image fill its parent layer exactly.
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            _layerImages[key] = img;
            return img;
        }

        private void SetAnchor(RectTransform rt, AnchorPos at)
        {
            rt.anchoredPosition = ResolvePos(at);
        }

        /// <summary>
        /// A point scales its normalized values by 600 and 300: x 0.5 and y 0.2 give (300, 60).
        /// Named spots ignore case, and null or unknown names give the center.
        /// </summary>
        private Vector2 ResolvePos(AnchorPos p)
        {
            if (p.isPoint)
            {
                // Convert normalized -> pixels
                float px = p.x * 600f;
                float py = p.y * 300f;
                return new Vector2(px, py);
            }

            string n = (p.named ?? "center").ToLowerInvariant();
            return n switch
            {
                "left" => new Vector2(-500f, 0f),
                "center" => new Vector2(0f, 0f),
                "right" => new Vector2(500f, 0f),
                "offleft" => new Vector2(-1200f, 0f),
                "offright" => new Vector2(1200f, 0f),
                _ => new Vector2(0f, 0f)
            };
        }

        /// <summary>
        /// Maps u in 0 to 1 to eased progress. InOut gives 0.125 at 0.25 and 0.875 at 0.75; Out
        /// gives 0.75 at 0.5.
        /// </summary>
        private static float ApplyEase(float u, EaseType ease)
        {
            return ease switch
            {
                EaseType.In => u * u,
                EaseType.Out => 1f - (1f - u) * (1f - u),
                EaseType.InOut => u < 0.5f ? (2f * u * u) : (1f - Mathf.Pow(-2f * u + 2f, 2f) / 2f),
                _ => u
            };
        }

        /// <summary>
        /// Uses Move's timing: unscaled time, paused frames not counted, and the final alpha set
        /// after the loop, so time 0 jumps straight to b.
        /// </summary>
        private IEnumerator FadeCanvasGroup(CanvasGroup cg, float a, float b, float time)
        {
            float t = 0f;
            while (t < time)
            {
                while (_paused) yield return null;
                t += Time.unscaledDeltaTime;
                float u = Mathf.Clamp01(t / Mathf.Max(0.0001f, time));
                cg.alpha = Mathf.Lerp(a, b, u);
                yield return null;
            }
            cg.alpha = b;
        }

        private IEnumerator FadeImage(Image img, float a, float b, TransitionType tr, float time)
        {
            float t = 0f;
            var c = img.color;
            // Alpha is set to the start value and the image is turned on before the first frame,
            // so a fade-in never flashes at full alpha. An image with no sprite stays off, since
            // it would draw as a plain rectangle.
            img.color = new Color(c.r, c.g, c.b, a);
            img.enabled = img.sprite != null;

            while (t < time)
            {
                while (_paused) yield return null;
                t += Time.unscaledDeltaTime;
                float u = Mathf.Clamp01(t / Mathf.Max(0.0001f, time));
                float alpha = Mathf.Lerp(a, b, u);
                // Color is read again each frame, so only alpha is driven and tint changes made
                // during the fade are kept.
                c = img.color;
                img.color = new Color(c.r, c.g, c.b, alpha);
                yield return null;
            }

            c = img.color;
            img.color = new Color(c.r, c.g, c.b, b);
        }

        /// <summary>
        /// Blank paths return null without calling Resources, and a path with no sprite also gives
        /// null, which callers treat as no sprite.
        /// </summary>
        private static Sprite LoadSprite(string resourcesPath)
        {
            if (string.IsNullOrWhiteSpace(resourcesPath)) return null;
            return Resources.Load<Sprite>(resourcesPath);
        }

        /// <summary>
        /// Joins the screen bounds of the four layers into one rectangle, pads it and keeps it
        /// inside the screen. With no layers assigned it returns the full screen.
        /// </summary>
        public RectInt GetStageCaptureRect(int paddingPx = 0)
        {
            RectInt captureRect = new RectInt(0, 0, Screen.width, Screen.height);
            bool hasAny = false;

            void Encapsulate(RectTransform rt)
            {
                if (rt == null) return;

                Vector3[] corners = new Vector3[4];
                rt.GetWorldCorners(corners);

                float minX = float.PositiveInfinity;
                float minY = float.PositiveInfinity;
                float maxX = float.NegativeInfinity;
                float maxY = float.NegativeInfinity;

                for (int i = 0; i < 4; i++)
                {
                    // A null camera is the screen-space overlay case, where world corners are
                    // already screen pixels.
                    Vector2 screenPt = RectTransformUtility.WorldToScreenPoint(null, corners[i]);
                    minX = Mathf.Min(minX, screenPt.x);
                    minY = Mathf.Min(minY, screenPt.y);
                    maxX = Mathf.Max(maxX, screenPt.x);
                    maxY = Mathf.Max(maxY, screenPt.y);
                }

                // Edges are floored and ceiled outward, then clamped to the screen. Example on
                // 1920x1080: corners from -10 to 1930.4 give x 0 and width 1920.
                int x = Mathf.Clamp(Mathf.FloorToInt(minX), 0, Screen.width);
                int y = Mathf.Clamp(Mathf.FloorToInt(minY), 0, Screen.height);
                int w = Mathf.Clamp(Mathf.CeilToInt(maxX) - x, 0, Screen.width - x);
                int h = Mathf.Clamp(Mathf.CeilToInt(maxY) - y, 0, Screen.height - y);

                var rtRect = new RectInt(x, y, w, h);
                if (!hasAny)
                {
                    captureRect = rtRect;
                    hasAny = true;
                    return;
                }

                // Each later layer widens the union: (0,0,100,50) and (80,20,100,100) give
                // (0,0,180,120).
                int left = Mathf.Min(captureRect.xMin, rtRect.xMin);
                int bottom = Mathf.Min(captureRect.yMin, rtRect.yMin);
                int right = Mathf.Max(captureRect.xMax, rtRect.xMax);
                int top = Mathf.Max(captureRect.yMax, rtRect.yMax);

                captureRect = new RectInt(left, bottom, right - left, top - bottom);
            }

            Encapsulate(layerBG);
            Encapsulate(layerMID);
            Encapsulate(layerFG);
            Encapsulate(layerCHAR);

            if (!hasAny)
                return new RectInt(0, 0, Screen.width, Screen.height);

            if (paddingPx > 0)
            {
                // Padding grows each side but stops at the screen edges.
                captureRect.xMin = Mathf.Max(0, captureRect.xMin - paddingPx);
                captureRect.yMin = Mathf.Max(0, captureRect.yMin - paddingPx);
                captureRect.xMax = Mathf.Min(Screen.width, captureRect.xMax + paddingPx);
                captureRect.yMax = Mathf.Min(Screen.height, captureRect.yMax + paddingPx);
            }

            // ReadPixels 対象として最小サイズを保証する
            if (captureRect.width <= 0) captureRect.width = 1;
            if (captureRect.height <= 0) captureRect.height = 1;

            return captureRect;
        }

    }
}
