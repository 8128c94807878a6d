/*
 * Builds each scene's objects in code and registers one builder per scene name with EngineHost.
 * Every builder first calls Services, then creates a canvas, panels, texts and buttons through the
 * Ui, NewText and NewButton helpers and hands them to the controllers' fields. Private serialized
 * fields are filled by name through Set, which uses reflection. Templates that controllers copy
 * hang under an inactive Prefabs holder. In the Credits scene, CreditsRoll calls the controller's
 * finish method once a fixed time has passed.
 */
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Video;
using VN;

/// <summary>
/// Builds the game's scenes in code, as the engine would load them from scene files the repository
/// does not hold: the objects, values and references the components use, and nothing else. Prefabs
/// are kept under an inactive holder, as prefab assets are outside the scene.
/// </summary>
public static class Scenes
{
    /// <summary>
    /// The string keys are the names the scenes are registered under, and Intro's nextSceneName
    /// below names one of them, "MainMenu", so the two must stay spelled alike.
    /// </summary>
    public static void Register()
    {
        EngineHost.RegisterScene("Intro", Intro);
        EngineHost.RegisterScene("MainMenu", MainMenu);
        EngineHost.RegisterScene("Game", Game);
        EngineHost.RegisterScene("Shop", Shop);
        EngineHost.RegisterScene("Forest", Forest);
        EngineHost.RegisterScene("Credits", Credits);
        EngineHost.RegisterScene("DropdownSample", DropdownSampleScene);
    }

    static void Intro()
    {
        Services();
        var video = new GameObject("IntroVideo").AddComponent<VideoPlayer>();
        // The length is set directly on the player, so the intro video counts as four seconds
        // long.
        video.length = 4.0;
        var intro = new GameObject("IntroManager").AddComponent<IntroManager>();
        intro.videoPlayer = video;
        intro.nextSceneName = "MainMenu";
    }

    static void MainMenu()
    {
        Services();
        // A null parent makes the canvas a root object, and stretch makes it fill its own rect.
        var canvas = Ui("Canvas", null, true);
        var prefabs = Prefabs();

        var main = Ui("MainPanel", canvas, true).gameObject;
        var menu = Add<VNMainMenuController>(Ui("MainMenu", canvas));
        menu.mainPanelRoot = main;
        // Each button group is an array, and this scene puts one button in each.
        menu.continueButtons = new[] { NewButton("Continue", main.transform, "Continue") };
        menu.newGameButtons = new[] { NewButton("NewGame", main.transform, "New Game") };
        menu.loadButtons = new[] { NewButton("Load", main.transform, "Load") };
        menu.settingsButtons = new[] { NewButton("Settings", main.transform, "Settings") };
        menu.quitButtons = new[] { NewButton("Quit", main.transform, "Quit") };

        // The controller is on its own object beside panelRoot, not on the panel it shows and
        // hides.
        var load = Add<MainMenuLoadPanelController>(Ui("LoadPanelController", canvas));
        load.panelRoot = Ui("LoadPanel", canvas, true).gameObject;
        load.slotsGrid = Ui("SlotsGrid", load.panelRoot.transform);
        load.btnClose = NewButton("LoadClose", load.panelRoot.transform, "Close");
        load.confirmPanel = Ui("ConfirmPanel", load.panelRoot.transform, true).gameObject;
        load.confirmText = NewText("ConfirmText", load.confirmPanel.transform);
        load.confirmYes = NewButton("Yes", load.confirmPanel.transform, "Yes");
        load.confirmNo = NewButton("No", load.confirmPanel.transform, "No");
        // The slot template has an empty label and a Thumb child with a RawImage, and it lives
        // under the inactive Prefabs holder.
        load.slotButtonPrefab = NewButton("SlotButton", prefabs, "");
        Add<RawImage>(Ui("Thumb", load.slotButtonPrefab.transform));
        menu.loadPanel = load;

        // SettingsPanel builds a fresh controller and panel for each scene that calls it.
        menu.settingsPanel = SettingsPanel(canvas);
    }

    static void Game()
    {
        // The router that Services returns is kept for the exit-to-menu listener at the end of
        // this method.
        var router = Services();
        // Among the scenes built here, only Game creates an EventSystem.
        new GameObject("EventSystem").AddComponent<EventSystem>();
        var canvas = Ui("Canvas", null, true);
        var prefabs = Prefabs();

        var stageRoot = Ui("Stage", canvas, true);
        var stage = Add<NovelStage>(stageRoot);
        // The layers are created back to front. Under a canvas, later siblings draw over earlier
        // ones, so LayerFG covers CHAR, MID and BG.
        stage.layerBG = Ui("LayerBG", stageRoot, true);
        stage.layerMID = Ui("LayerMID", stageRoot, true);
        stage.layerCHAR = Ui("LayerCHAR", stageRoot, true);
        stage.layerFG = Ui("LayerFG", stageRoot, true);
        stage.nameText = NewText("Name", canvas);
        stage.bodyText = NewText("Body", canvas);
        stage.menuCaptionText = NewText("MenuCaption", canvas);
        stage.choicesPanel = Ui("Choices", canvas);
        stage.choiceButtonPrefab = NewButton("ChoiceButton", prefabs, "");
        // This is a black full-screen Image, and the CanvasGroup on the same object is what the
        // stage receives as fadeOverlay.
        var fade = Ui("Fade", canvas, true);
        Add<Image>(fade).color = Color.black;
        stage.fadeOverlay = Add<CanvasGroup>(fade);

        var parallax = Add<ParallaxController>(stageRoot);
        // Only BG, MID and FG are listed, with factors 0.2, 0.5 and 1. LayerCHAR gets no parallax
        // entry.
        parallax.layers.Add(new ParallaxController.ParallaxLayer { rect = stage.layerBG, name = "bg", factor = 0.2f });
        parallax.layers.Add(new ParallaxController.ParallaxLayer { rect = stage.layerMID, name = "mid", factor = 0.5f });
        parallax.layers.Add(new ParallaxController.ParallaxLayer { rect = stage.layerFG, name = "fg", factor = 1f });
        stage.parallax = parallax;
        stage.playback = Add<VNPlaybackSettings>(stageRoot);
        stage.history = Add<VNHistory>(stageRoot);

        var vm = new GameObject("NovelVM").AddComponent<NovelVM>();
        vm.stage = stage;
        // The render texture is 320×180, a 16:9 size, with a 24-bit depth argument.
        vm.savePreviewRT = new RenderTexture(320, 180, 24);
        new GameObject("VNGameEntry").AddComponent<VNGameEntry>().vm = vm;

        var history = Add<VNHistoryUI>(Ui("HistoryUI", canvas));
        history.vm = vm;
        // The UI is given the same VNHistory component the stage holds, not a new one.
        history.history = stage.history;
        history.historyPanel = Ui("HistoryPanel", canvas, true).gameObject;
        NewText("HistoryTitle", history.historyPanel.transform, "History");
        history.content = Ui("Content", history.historyPanel.transform);
        // The line template is a plain text under the inactive holder.
        history.linePrefab = NewText("HistoryLine", prefabs);

        var menu = Add<VNSystemMenu>(Ui("SystemMenu", canvas));
        menu.vm = vm;
        menu.systemMenuPanel = Ui("SystemMenuPanel", canvas, true).gameObject;
        var panel = menu.systemMenuPanel.transform;
        // Home, SavesPanel, LoadsPanel and ConfirmPanel are all stretched children of
        // SystemMenuPanel.
        menu.homePanel = Ui("Home", panel, true).gameObject;
        var home = menu.homePanel.transform;
        menu.btnContinue = NewButton("Continue", home, "Continue");
        menu.btnSave = NewButton("Save", home, "Save");
        menu.btnLoad = NewButton("Load", home, "Load");
        menu.btnSettings = NewButton("Settings", home, "Settings");
        menu.btnExitMainMenu = NewButton("ExitToMenu", home, "Exit to menu");
        menu.btnClose = NewButton("Close", home, "Close");
        menu.savesPanel = Ui("SavesPanel", panel, true).gameObject;
        menu.savesGrid = Ui("SavesGrid", menu.savesPanel.transform);
        menu.loadsPanel = Ui("LoadsPanel", panel, true).gameObject;
        menu.loadsGrid = Ui("LoadsGrid", menu.loadsPanel.transform);
        menu.deleteConfirmPanel = Ui("ConfirmPanel", panel, true).gameObject;
        menu.deleteConfirmText = NewText("ConfirmText", menu.deleteConfirmPanel.transform);
        menu.deleteYes = NewButton("Yes", menu.deleteConfirmPanel.transform, "Yes");
        menu.deleteNo = NewButton("No", menu.deleteConfirmPanel.transform, "No");
        // Unlike the main menu's slot template, this one also carries a Delete button beside its
        // Thumb.
        menu.slotButtonPrefab = NewButton("SlotButton", prefabs, "");
        Add<RawImage>(Ui("Thumb", menu.slotButtonPrefab.transform));
        NewButton("Delete", menu.slotButtonPrefab.transform, "Delete");
        menu.settingsPanel = SettingsPanel(canvas);
        // Exiting to the menu goes through this scene's own router from Services.
        menu.onExitMainMenu.AddListener(router.LoadMainMenu);
    }

    static void Shop()
    {
        Services();
        var canvas = Ui("Canvas", null, true);
        // The manager's fields are set by name through Set, so every string below must match a
        // field of JamOccultGameManager exactly.
        var gm = Add<JamOccultGameManager>(Ui("ShopManager", canvas));

        // Sound loads Shop/sfx/<id>, and a missing file leaves the field null.
        Set(gm, "visitorArriveSfx", Sound("visitor_arrive"));
        Set(gm, "potionSelectSfx", Sound("potion_select"));
        Set(gm, "answerSelectSfx", Sound("answer_select"));
        Set(gm, "brewCompleteSfx", Sound("brew_complete"));
        Set(gm, "coinGetSfx", Sound("coin_get"));
        Set(gm, "badResultSfx", Sound("bad_result"));
        Set(gm, "endingSfx", Sound("ending"));

        // All three clients use reward 100, and Client fixes trust +20 for question A, -20 for
        // question B and fakeBonus 20. Their recipe ids "sleep" and "courage" must match the
        // recipe ids set below.
        Set(gm, "clients", new[]
        {
            Client("widow", "Вдова Марта", "Мне бы уснуть хоть одну ночь без кошмаров.",
                "Давно не спите?", "Неделю. Вам одной я и верю.",
                "Платите вперёд?", "Вы что же, мне не доверяете?", "sleep", 100),
            Client("guard", "Стражник Ян", "Завтра в дозор к северной стене. Мне нужна смелость.",
                "Страшно?", "Страшно. Потому и пришёл к вам.",
                "Стража нынче платит?", "Не твоё дело, колдун.", "courage", 100),
            Client("student", "Студентка Ида", "Экзамен у магистра. Хочу спать спокойно накануне.",
                "Много учили?", "Всю ночь. Говорят, ваши зелья лучшие.",
                "А магистр знает?", "Ещё чего! Вы что, донесёте?", "sleep", 100),
        });

        // Each ingredient's button is created in this row, named by its id and labelled with its
        // display name.
        var ingredientsRow = Ui("Ingredients", canvas);
        Set(gm, "ingredients", new[]
        {
            Ingredient("moon", "Лунная трава", ingredientsRow, new Color(0.3f, 0.4f, 1f)),
            Ingredient("ash", "Пепел феникса", ingredientsRow, new Color(1f, 0.3f, 0.1f)),
            Ingredient("dew", "Роса", ingredientsRow, new Color(0.6f, 1f, 1f)),
            Ingredient("salt", "Соль", ingredientsRow, Color.white),
        });
        // Each recipe pairs two ingredient ids from the list above: moon with dew gives "sleep",
        // and ash with salt gives "courage".
        Set(gm, "recipes", new[]
        {
            new JamOccultGameManager.RecipeData { id = "sleep", displayName = "Сонное зелье", ingredientA = "moon", ingredientB = "dew", resultColor = new Color(0.4f, 0.6f, 1f) },
            new JamOccultGameManager.RecipeData { id = "courage", displayName = "Зелье храбрости", ingredientA = "ash", ingredientB = "salt", resultColor = new Color(1f, 0.6f, 0.2f) },
        });

        Set(gm, "clientImage", Add<Image>(Ui("ClientImage", canvas)));
        Set(gm, "clientNameText", NewText("ClientName", canvas));
        var bubble = Ui("SpeechBubble", canvas);
        // The bubble's root object and its rect both come from the same RectTransform.
        Set(gm, "speechBubbleRoot", bubble.gameObject);
        Set(gm, "speechBubbleRect", bubble);
        Set(gm, "speechText", NewText("Speech", bubble));
        Set(gm, "questionButtonA", NewButton("QuestionA", canvas, ""));
        Set(gm, "questionButtonB", NewButton("QuestionB", canvas, ""));
        Set(gm, "liquidImage", Add<Image>(Ui("Liquid", canvas)));
        Set(gm, "brewStatusText", NewText("BrewStatus", canvas));
        Set(gm, "brewButton", NewButton("Brew", canvas, "Сварить"));
        Set(gm, "serveButton", NewButton("Serve", canvas, "Продать"));
        Set(gm, "trustText", NewText("Trust", canvas));
        Set(gm, "moneyText", NewText("Money", canvas));
        Set(gm, "reputationText", NewText("Reputation", canvas));
        Set(gm, "suspicionText", NewText("Suspicion", canvas));
        Set(gm, "clientCounterText", NewText("ClientCounter", canvas));

        var result = Ui("ResultPanel", canvas, true);
        Set(gm, "resultPanel", result.gameObject);
        Set(gm, "resultText", NewText("ResultText", result));
        Set(gm, "nextClientButton", NewButton("NextClient", result, "Следующий клиент"));

        var ending = Ui("EndingPanel", canvas, true);
        Set(gm, "endingPanel", ending.gameObject);
        Set(gm, "endingTitleText", NewText("EndingTitle", ending));
        Set(gm, "endingBodyText", NewText("EndingBody", ending));
        Set(gm, "returnToNovelButton", NewButton("ReturnToNovel", ending, "Вернуться в город"));

        var tutorial = Ui("TutorialPanel", canvas, true);
        NewText("TutorialText", tutorial, "Спроси клиента, выбери 2 ингредиента, свари зелье и продай его.");
        Set(gm, "tutorialPanel", tutorial.gameObject);
        Set(gm, "tutorialContinueButton", NewButton("TutorialContinue", tutorial, "Начать"));

        // The player and a door with a trigger collider let the shop be left through
        // WorldResultExitResolver, which is given this scene's manager.
        Player();
        var door = new GameObject("ShopDoor");
        door.AddComponent<Collider>().isTrigger = true;
        Set(door.AddComponent<WorldResultExitResolver>(), "gameManager", gm);
    }

    static void Forest()
    {
        Services();
        var canvas = Ui("Canvas", null, true);
        NewText("Grove", canvas, "The old grove. A door stands among the trees.");
        Player();
        var door = new GameObject("GroveDoor");
        door.AddComponent<Collider>().isTrigger = true;
        // Walking into this door reports the result id "win".
        door.AddComponent<VNWorldExitTrigger>().resultId = "win";
    }

    static void Credits()
    {
        Services();
        var canvas = Ui("Canvas", null, true);
        NewText("Roll", canvas, "The night market of Vel\nThank you for playing");
        // The black Image is passed to the controller as its fadeOverlay.
        var fade = Add<Image>(Ui("Fade", canvas, true));
        fade.color = Color.black;
        var skip = NewButton("Skip", canvas, "Skip");
        var credits = Add<CreditsController>(Ui("Credits", canvas));
        Set(credits, "fadeOverlay", fade);
        Set(credits, "skipButton", skip);
        // The click is wired here as well as the button being handed to the controller's
        // skipButton field.
        skip.onClick.AddListener(credits.OnSkipPressed);
        // The roll sits on the same object as the controller it calls.
        var roll = Add<CreditsRoll>(credits.transform);
        roll.credits = credits;
    }

    static void DropdownSampleScene()
    {
        Services();
        var canvas = Ui("Canvas", null, true);
        var sample = Add<DropdownSample>(Ui("DropdownSample", canvas));
        Set(sample, "text", NewText("Result", canvas));
        Set(sample, "dropdownWithoutPlaceholder", Add<TMP_Dropdown>(Ui("Dropdown", canvas)));
        var withPlaceholder = Add<TMP_Dropdown>(Ui("DropdownWithPlaceholder", canvas));
        // This dropdown starts at value -1 instead of an index, while the one without a
        // placeholder keeps its default.
        withPlaceholder.value = -1;
        Set(sample, "dropdownWithPlaceholder", withPlaceholder);
        // The submit handler is attached through NewButton's onClick argument.
        NewButton("Submit", canvas, "Submit", sample.OnButtonClick);
    }

    // ---------------- Shared parts ----------------

    /// <summary>
    /// The service prefabs dropped in every scene, in their wake order: the settings come before
    /// the audio manager, which reads them in Awake. Their singleton guards keep one of each. The
    /// audio manager's prefab holds the game's mixer asset, with the five volumes it exposes.
    /// </summary>
    static VNSceneRouter Services()
    {
        new GameObject("VNSettingsService").AddComponent<VNSettingsService>();
        new GameObject("VNLocalizationService").AddComponent<VNLocalizationService>();
        new GameObject("VNInputRouter").AddComponent<VNInputRouter>();
        new GameObject("VNAudioManager").AddComponent<VNAudioManager>().mixer =
            new AudioMixer("MasterVol", "MusicVol", "SfxVol", "VoiceVol", "UiVol");
        // The router is created last and is the only object returned. Game keeps it, and the other
        // scenes ignore it.
        return new GameObject("VNSceneRouter").AddComponent<VNSceneRouter>();
    }

    /// <summary>
    /// The controller and its stretched panel are siblings on the canvas, and all the controls go
    /// inside the panel.
    /// </summary>
    static VNSettingsPanelUI SettingsPanel(Transform canvas)
    {
        var ui = Add<VNSettingsPanelUI>(Ui("SettingsPanelController", canvas));
        ui.panelRoot = Ui("SettingsPanel", canvas, true).gameObject;
        var panel = ui.panelRoot.transform;
        ui.masterSlider = Volume("Master", panel);
        ui.musicSlider = Volume("Music", panel);
        ui.sfxSlider = Volume("Sfx", panel);
        ui.voiceSlider = Volume("Voice", panel);
        ui.uiSlider = Volume("UI", panel);

        var stepper = Add<VNChoiceStepper>(Ui("Language", panel));
        stepper.valueLabel = NewText("Value", stepper.transform);
        // The display and value arrays are paired by index, so index 1 shows "Русский" and carries
        // "ru".
        stepper.displayOptions = new[] { "English", "Русский" };
        stepper.valueOptions = new[] { "en", "ru" };
        // The arrow buttons move the stepper one option back or forward.
        NewButton("Language-", stepper.transform, "<", () => stepper.Step(-1));
        NewButton("Language+", stepper.transform, ">", () => stepper.Step(+1));
        ui.languageStepper = stepper;

        ui.btnClose = NewButton("SettingsClose", panel, "Close");
        return ui;
    }

    /// <summary>
    /// Each call builds a row holding a label, a slider and "-" and "+" step buttons. For example,
    /// "Music" gives objects MusicSlider, Music- and Music+.
    /// </summary>
    static Slider Volume(string name, Transform panel)
    {
        var row = Ui(name, panel);
        NewText("Label", row, name);
        var slider = Add<Slider>(Ui(name + "Slider", row));
        // The slider starts at 1. The settings panel's Refresh replaces this with the stored value
        // when the panel opens.
        slider.value = 1f;
        foreach (int direction in new[] { -1, +1 })
        {
            // The step component is added onto the button's own object and given the slider and a
            // direction of -1 or +1.
            var step = Add<VNSliderStepButton>(NewButton(name + (direction < 0 ? "-" : "+"), row, direction < 0 ? "-" : "+").transform);
            step.target = slider;
            step.direction = direction;
        }
        return slider;
    }

    static JamOccultGameManager.ClientData Client(string id, string name, string intro, string questionA, string answerA,
                                                  string questionB, string answerB, string recipe, int reward)
    {
        // The portrait path is built from the id, so "widow" loads Shop/portraits/widow, or null
        // if there is no such file.
        return new JamOccultGameManager.ClientData
        {
            id = id, displayName = name, portrait = Resources.Load<Sprite>("Shop/portraits/" + id), introText = intro,
            questionA = questionA, answerA = answerA, questionB = questionB, answerB = answerB,
            requiredRecipeId = recipe, trustDeltaA = 20, trustDeltaB = -20, baseReward = reward, fakeBonus = 20
        };
    }

    static JamOccultGameManager.IngredientData Ingredient(string id, string name, Transform row, Color color)
    {
        return new JamOccultGameManager.IngredientData { id = id, displayName = name, button = NewButton(id, row, name), color = color };
    }

    static AudioClip Sound(string id) => Resources.Load<AudioClip>("Shop/sfx/" + id);

    /// <summary>The world's player character: the collider that walks into doors.</summary>
    static void Player()
    {
        // The player's collider is not a trigger. The doors carry the trigger colliders.
        var player = new GameObject("Player") { tag = "Player" };
        player.AddComponent<Collider>();
    }

    // ---------------- Kit ----------------

    static Transform Prefabs()
    {
        var holder = new GameObject("Prefabs");
        // The holder is made inactive, so the templates created under it are inactive in the
        // hierarchy and their components do not run.
        holder.SetActive(false);
        return holder.transform;
    }

    static RectTransform Ui(string name, Transform parent, bool stretch = false)
    {
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        // Passing false to SetParent keeps the new rect's local values instead of preserving its
        // world position.
        if (parent != null) rt.SetParent(parent, false);
        if (stretch)
        {
            // Anchors from 0 to 1 with zero offsets make the rect exactly fill its parent. A
            // 1920×1080 parent gives a 1920×1080 child.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }
        return rt;
    }

    static T Add<T>(Transform t) where T : Component => t.gameObject.AddComponent<T>();

    static TextMeshProUGUI NewText(string name, Transform parent, string text = "")
    {
        // The text defaults to empty, which is what the slot and choice templates rely on.
        var t = Add<TextMeshProUGUI>(Ui(name, parent));
        t.text = text;
        return t;
    }

    static Button NewButton(string name, Transform parent, string label, UnityAction onClick = null)
    {
        var rt = Ui(name, parent);
        var b = Add<Button>(rt);
        // The label is a child named "Label" under the button's own object.
        NewText("Label", rt, label);
        if (onClick != null) b.onClick.AddListener(onClick);
        return b;
    }

    /// <summary>Sets a [SerializeField] private field, as the engine's scene loader does.</summary>
    static void Set(object target, string field, object value)
    {
        // Public and non-public instance fields are both found. An unknown name makes GetField
        // return null, so SetValue throws NullReferenceException, and a value of the wrong type
        // makes SetValue throw ArgumentException.
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);
    }
}

/// <summary>
/// Stands in for the credits animation: when the roll has played for its length, its last frame's
/// event calls OnCreditsFinished.
/// </summary>
public sealed class CreditsRoll : MonoBehaviour
{
    public CreditsController credits;
    /// <summary>
    /// This is how long the roll plays before the finish call, in seconds.
    /// </summary>
    public float seconds = 12f;

    float _t;
    bool _done;

    void Update()
    {
        _t += Time.deltaTime;
        // Time keeps adding up after the call, and _done makes sure OnCreditsFinished runs only
        // once. At 60 frames a second it fires near frame 720. The credits field must be set by
        // then.
        if (_done || _t < seconds) return;
        _done = true;
        credits.OnCreditsFinished();
    }
}
