/*
 * Runs a potion-shop minigame, played client by client, and hands its outcome back to the visual
 * novel. Awake wires every button to a handler, and Start either shows the tutorial or begins the
 * run. Each client then moves through a fixed order enforced by toggling button interactability:
 * ask one question, pick two ingredients, brew, serve, view the result, continue. Trust is kept
 * per client, while money, reputation and suspicion accumulate over the whole run and decide the
 * ending. After the last client, ShowEnding picks a result id, which ReturnToNovel stores on
 * VNBoot before loading the novel scene.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

using VN;

public sealed class JamOccultGameManager : MonoBehaviour
{
    [Header("VN Return")]
    [SerializeField] private string vnGameSceneName = "Game";

    [Header("Tutorial UI")]
    [SerializeField] private GameObject tutorialPanel;
    [SerializeField] private Button tutorialContinueButton;
    [SerializeField] private bool showTutorialOnStart = true;

    /// <summary>
    /// Passed to VNAudioManager.PlaySfx as the volume for every effect this manager plays.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float sfxVolume = 1f;

    [Header("Audio")]
    [SerializeField] private AudioClip visitorArriveSfx;
    [SerializeField] private AudioClip potionSelectSfx;
    [SerializeField] private AudioClip answerSelectSfx;
    [SerializeField] private AudioClip brewCompleteSfx;
    [SerializeField] private AudioClip coinGetSfx;
    [SerializeField] private AudioClip badResultSfx;
    [SerializeField] private AudioClip endingSfx;

    [Header("Balance")]
    [SerializeField] private int startTrust = 50;
    [SerializeField] private int highTrustThreshold = 65;
    [SerializeField] private int targetMoney = 150;
    [SerializeField] private int maxSuspicionBeforeCaught = 70;

    [Header("Data")]
    [SerializeField] private ClientData[] clients;
    [SerializeField] private IngredientData[] ingredients;
    [SerializeField] private RecipeData[] recipes;

    [Header("Client UI")]
    [SerializeField] private Image clientImage;
    [SerializeField] private TMP_Text clientNameText;

    [Header("Speech Bubble UI")]
    [SerializeField] private GameObject speechBubbleRoot;
    [SerializeField] private RectTransform speechBubbleRect;
    [SerializeField] private TMP_Text speechText;

    [Header("Question UI")]
    [SerializeField] private Button questionButtonA;
    [SerializeField] private Button questionButtonB;

    [Header("Potion UI")]
    [SerializeField] private Image liquidImage;
    [SerializeField] private Color emptyLiquidColor = Color.white;
    [SerializeField] private Color fakePotionColor = new Color(0.55f, 0.55f, 0.55f, 1f);
    [SerializeField] private TMP_Text brewStatusText;
    [SerializeField] private Button brewButton;
    [SerializeField] private Button serveButton;

    [Header("Progress UI")]
    [SerializeField] private TMP_Text trustText;
    [SerializeField] private TMP_Text moneyText;
    [SerializeField] private TMP_Text reputationText;
    [SerializeField] private TMP_Text suspicionText;
    [SerializeField] private TMP_Text clientCounterText;

    [Header("Result UI")]
    [SerializeField] private GameObject resultPanel;
    [SerializeField] private TMP_Text resultText;
    [SerializeField] private Button nextClientButton;

    [Header("Ending UI")]
    [SerializeField] private GameObject endingPanel;
    [SerializeField] private TMP_Text endingTitleText;
    [SerializeField] private TMP_Text endingBodyText;
    [SerializeField] private Button returnToNovelButton;

    /// <summary>
    /// Index into clients. After the last client it reaches clients.Length, which ShowClient treats
    /// as the signal to show the ending.
    /// </summary>
    private int currentClientIndex = 0;

    /// <summary>
    /// trust is per client; money, reputation and suspicion persist across clients until StartGame
    /// resets them.
    /// </summary>
    private int trust;
    private int money;
    private int reputation;
    private int suspicion;

    /// <summary>
    /// These stay empty until BrewPotion sets them. The literal id fake marks a potion that matched
    /// no recipe.
    /// </summary>
    private string brewedRecipeId;
    private string brewedRecipeName;
    /// <summary>
    /// Set only by ShowEnding and not reset by StartGame. ReturnToNovel falls back to
    /// GetResultForVN only while it is empty.
    /// </summary>
    private string worldResultId;

    /// <summary>
    /// Holds the trimmed ids of at most two picks, in selection order. Entries 0 and 1 feed the
    /// colour preview, the status text and the recipe lookup.
    /// </summary>
    private readonly List<string> selectedIngredients = new List<string>();

    /// <summary>
    /// questionWasAsked gates ingredient selection and potionWasBrewed blocks it after brewing, in
    /// addition to the button interactability.
    /// </summary>
    private bool questionWasAsked;
    private bool potionWasBrewed;

    /// <summary>
    /// The checks are ordered, so suspicion wins over everything: suspicion 70 with money 200 still
    /// returns bad. Below the cap, reaching targetMoney or a reputation of 30 returns happy.
    /// ShowEnding instead requires reputation below 20 for its money ending, so money 150 with
    /// reputation 25 is happy here but bad there.
    /// </summary>
    public string GetResultForVN()
    {
        if (suspicion >= maxSuspicionBeforeCaught)
            return "bad";

        if (money >= targetMoney)
            return "happy";

        if (reputation >= 30)
            return "happy";

        return "bad";
    }

    /// <summary>
    /// Listeners are added only once, here, so repeated ShowClient calls do not stack handlers.
    /// </summary>
    private void Awake()
    {
        WireButtons();
        HidePanels();
    }

    private void Start()
    {
        // While the tutorial is shown, every play button is disabled, and the game starts only
        // from CloseTutorialAndStart.
        if (showTutorialOnStart && tutorialPanel != null)
        {
            tutorialPanel.SetActive(true);
            SetMainGameUiInteractable(false);
            return;
        }

        StartGame();
    }

    /// <summary>
    /// If no VNAudioManager instance exists, the clip is skipped with a warning rather than played
    /// some other way.
    /// </summary>
    private void PlaySfx(AudioClip clip, float pitch = 1f)
    {
        if (clip == null)
            return;

        if (VNAudioManager.I != null)
        {
            VNAudioManager.I.PlaySfx(clip, sfxVolume, pitch);
            return;
        }

        Debug.LogWarning("[JamOccult] VNAudioManager not found. SFX skipped.");
    }

    private void WireButtons()
    {
        if (tutorialContinueButton != null)
            tutorialContinueButton.onClick.AddListener(CloseTutorialAndStart);

        if (questionButtonA != null)
            questionButtonA.onClick.AddListener(() => AskQuestion(0));

        if (questionButtonB != null)
            questionButtonB.onClick.AddListener(() => AskQuestion(1));

        if (brewButton != null)
            brewButton.onClick.AddListener(BrewPotion);

        if (serveButton != null)
            serveButton.onClick.AddListener(ServePotion);

        if (nextClientButton != null)
            nextClientButton.onClick.AddListener(GoNextClient);

        if (returnToNovelButton != null)
            returnToNovelButton.onClick.AddListener(ReturnToNovel);

        if (ingredients != null)
        {
            foreach (IngredientData ingredient in ingredients)
            {
                if (ingredient == null || ingredient.button == null)
                    continue;

                // Each lambda binds its own ingredient, so every button reports the entry it
                // belongs to.
                IngredientData captured = ingredient;
                captured.button.onClick.AddListener(() => SelectIngredient(captured));
            }
        }
    }

    private void HidePanels()
    {
        if (resultPanel != null)
            resultPanel.SetActive(false);

        if (endingPanel != null)
            endingPanel.SetActive(false);
    }

    private void StartGame()
    {
        // trust is not reset here because ShowClient sets it for each client.
        currentClientIndex = 0;
        money = 0;
        reputation = 0;
        suspicion = 0;

        ShowClient();
    }

    private void ShowClient()
    {
        HidePanels();

        // An empty or unassigned roster logs an error and leaves the screen with no client.
        if (clients == null || clients.Length == 0)
        {
            Debug.LogError("[JamOccult] No clients assigned.");
            return;
        }

        if (currentClientIndex >= clients.Length)
        {
            ShowEnding();
            return;
        }

        ClientData client = clients[currentClientIndex];

        // Per-client state is reset before the UI is filled, so nothing from the previous brew
        // carries over.
        trust = startTrust;
        questionWasAsked = false;
        potionWasBrewed = false;
        brewedRecipeId = "";
        brewedRecipeName = "";
        selectedIngredients.Clear();

        if (clientImage != null)
        {
            clientImage.sprite = client.portrait;
            // The image is hidden when the client has no portrait, instead of showing an empty
            // sprite.
            clientImage.enabled = client.portrait != null;
        }

        if (clientNameText != null)
            clientNameText.text = client.displayName;

        if (speechBubbleRoot != null)
            speechBubbleRoot.SetActive(true);

        if (speechBubbleRect != null)
            speechBubbleRect.anchoredPosition = client.bubbleAnchoredPosition;

        SetSpeech(client.introText);

        SetButtonLabel(questionButtonA, client.questionA);
        SetButtonLabel(questionButtonB, client.questionB);

        // At first only the question buttons are live; ingredients unlock in AskQuestion, and brew
        // and serve unlock later.
        SetQuestionButtonsInteractable(true);
        SetIngredientButtonsInteractable(false);

        if (brewButton != null)
            brewButton.interactable = false;

        if (serveButton != null)
            serveButton.interactable = false;

        if (liquidImage != null)
            liquidImage.color = emptyLiquidColor;

        SetBrewStatus("Выбери вопрос, чтобы понять клиента.");
        RefreshStats();

        PlaySfx(visitorArriveSfx);
    }

    private void AskQuestion(int index)
    {
        if (currentClientIndex >= clients.Length)
            return;

        ClientData client = clients[currentClientIndex];
        questionWasAsked = true;

        // Any index other than 0 is treated as question B.
        if (index == 0)
        {
            trust += client.trustDeltaA;
            SetSpeech(client.answerA);
        }
        else
        {
            trust += client.trustDeltaB;
            SetSpeech(client.answerB);
        }

        // For example, trust 95 with a delta of 10 gives 105, which is clamped to 100.
        trust = Mathf.Clamp(trust, 0, 100);

        // Disabling both question buttons limits each client to one question.
        SetQuestionButtonsInteractable(false);
        SetIngredientButtonsInteractable(true);
        SetBrewStatus("Теперь выбери 2 ингредиента для зелья.");
        RefreshStats();

        PlaySfx(answerSelectSfx);
    }

    private void SelectIngredient(IngredientData ingredient)
    {
        if (!questionWasAsked || potionWasBrewed)
            return;

        if (ingredient == null || string.IsNullOrWhiteSpace(ingredient.id))
            return;

        string cleanId = ingredient.id.Trim();

        // Picking an ingredient that is already chosen does nothing.
        if (selectedIngredients.Contains(cleanId))
            return;

        // A third distinct pick starts a new pair: after A and B, choosing C leaves only C
        // selected and disables brewing again.
        if (selectedIngredients.Count >= 2)
            selectedIngredients.Clear();

        selectedIngredients.Add(cleanId);
        PlaySfx(potionSelectSfx);

        UpdateLiquidPreview();

        if (selectedIngredients.Count >= 2)
        {
            if (brewButton != null)
                brewButton.interactable = true;
        }
        else
        {
            if (brewButton != null)
                brewButton.interactable = false;
        }

        SetBrewStatus(BuildSelectedIngredientsText());
    }

    private void UpdateLiquidPreview()
    {
        if (liquidImage == null)
            return;

        if (selectedIngredients.Count == 0)
        {
            liquidImage.color = emptyLiquidColor;
            return;
        }

        // Ids with no matching ingredient entry resolve to white, so they preview and mix as
        // white.
        Color first = FindIngredientColor(selectedIngredients[0]);

        if (selectedIngredients.Count == 1)
        {
            liquidImage.color = first;
            return;
        }

        Color second = FindIngredientColor(selectedIngredients[1]);
        // A plain RGB average with opaque alpha: red (1,0,0) and blue (0,0,1) give (0.5,0,0.5).
        Color mixed = new Color(
            (first.r + second.r) * 0.5f,
            (first.g + second.g) * 0.5f,
            (first.b + second.b) * 0.5f,
            1f
        );

        liquidImage.color = mixed;
    }

    /// <summary>
    /// Returns the colour of the first ingredient whose id matches under SameId, otherwise white.
    /// </summary>
    private Color FindIngredientColor(string id)
    {
        if (ingredients == null)
            return Color.white;

        foreach (IngredientData ingredient in ingredients)
        {
            if (ingredient != null && SameId(ingredient.id, id))
                return ingredient.color;
        }

        return Color.white;
    }

    private string BuildSelectedIngredientsText()
    {
        if (selectedIngredients.Count == 0)
            return "Выбери 2 ингредиента.";

        if (selectedIngredients.Count == 1)
            return "Добавлено: " + FindIngredientName(selectedIngredients[0]);

        return "Добавлено: " +
               FindIngredientName(selectedIngredients[0]) +
               " + " +
               FindIngredientName(selectedIngredients[1]);
    }

    private string FindIngredientName(string id)
    {
        if (ingredients == null)
            return id;

        foreach (IngredientData ingredient in ingredients)
        {
            // Falls back to the id when the matching entry has a blank display name or when no
            // entry matches.
            if (ingredient != null && SameId(ingredient.id, id))
                return string.IsNullOrWhiteSpace(ingredient.displayName) ? id : ingredient.displayName;
        }

        return id;
    }

    private void BrewPotion()
    {
        if (selectedIngredients.Count < 2)
            return;

        // potionWasBrewed is set before the lookup, so SelectIngredient ignores any further picks.
        potionWasBrewed = true;
        PlaySfx(brewCompleteSfx);

        RecipeData recipe = FindRecipe(selectedIngredients[0], selectedIngredients[1]);

        if (recipe != null)
        {
            brewedRecipeId = recipe.id;
            brewedRecipeName = recipe.displayName;

            if (liquidImage != null)
                liquidImage.color = recipe.resultColor;

            SetBrewStatus("Сварено: " + recipe.displayName);
            SetSpeech("Зелье готово. Похоже на «" + recipe.displayName + "».");
        }
        else
        {
            // The fake id counts as correct in ServePotion only if the client's requiredRecipeId
            // is itself fake under SameId.
            brewedRecipeId = "fake";
            brewedRecipeName = "Фейковый эликсир";

            if (liquidImage != null)
                liquidImage.color = fakePotionColor;

            SetBrewStatus("Сварено: подозрительный фейк");
            SetSpeech("Получилась мутная жидкость. Но если клиент доверяет тебе — можно попробовать продать.");
        }

        SetIngredientButtonsInteractable(false);

        if (brewButton != null)
            brewButton.interactable = false;

        if (serveButton != null)
            serveButton.interactable = true;

        RefreshStats();
    }

    /// <summary>
    /// Ingredient order does not matter: a recipe for herb and salt also matches the picks salt
    /// then herb. When several entries list the same pair, the first one in recipes wins.
    /// </summary>
    private RecipeData FindRecipe(string ingredientA, string ingredientB)
    {
        if (recipes == null)
            return null;

        foreach (RecipeData recipe in recipes)
        {
            if (recipe == null)
                continue;

            bool direct = SameId(recipe.ingredientA, ingredientA) && SameId(recipe.ingredientB, ingredientB);
            bool reversed = SameId(recipe.ingredientA, ingredientB) && SameId(recipe.ingredientB, ingredientA);

            if (direct || reversed)
                return recipe;
        }

        return null;
    }

    /// <summary>
    /// Only BrewPotion enables the serve button, so when this runs from that button, brewedRecipeId
    /// holds this client's brew.
    /// </summary>
    private void ServePotion()
    {
        if (currentClientIndex >= clients.Length)
            return;

        ClientData client = clients[currentClientIndex];

        bool correct = SameId(brewedRecipeId, client.requiredRecipeId);
        bool caught = false;

        string result;

        // There are three outcomes; with the defaults baseReward 30 and fakeBonus 20: a correct
        // potion gives +30 money and +10 reputation. A fake at trust of at least
        // highTrustThreshold gives +50 money, +10 suspicion and −2 reputation. Otherwise the fake
        // is caught and gives round(15) = 15 money, +25 suspicion and −10 reputation.
        if (correct)
        {
            money += client.baseReward;
            reputation += 10;

            result =
                "Клиент получил нужное зелье: " + brewedRecipeName + ".\n" +
                $"+{client.baseReward} монет\n" +
                "+10 репутации";
        }
        else if (trust >= highTrustThreshold)
        {
            int bonus = client.baseReward + client.fakeBonus;
            money += bonus;
            suspicion += 10;
            reputation -= 2;

            result =
                "Клиент поверил в фейковый эликсир.\n" +
                $"+{bonus} монет\n" +
                "+10 подозрения\n" +
                "-2 репутации";
        }
        else
        {
            caught = true;
            // Max keeps the payout at one coin or more: a baseReward of 0 would round to 0 and
            // become 1.
            int damagedReward = Mathf.Max(1, Mathf.RoundToInt(client.baseReward * 0.5f));
            money += damagedReward;
            suspicion += 25;
            reputation -= 10;

            result =
                "Клиент засомневался. Фейк почти раскрыт.\n" +
                $"+{damagedReward} монет\n" +
                "+25 подозрения\n" +
                "-10 репутации";
        }

        // Money is left unclamped, while reputation stays within −100..100 and suspicion within
        // 0..100.
        reputation = Mathf.Clamp(reputation, -100, 100);
        suspicion = Mathf.Clamp(suspicion, 0, 100);

        if (resultPanel != null)
            resultPanel.SetActive(true);

        if (resultText != null)
            resultText.text = result;

        if (serveButton != null)
            serveButton.interactable = false;

        RefreshStats();

        PlaySfx(caught ? badResultSfx : coinGetSfx);
    }

    private void GoNextClient()
    {
        // ShowClient hides the result panel; once the index passes the last client, it calls
        // ShowEnding instead.
        currentClientIndex++;
        ShowClient();
    }

    /// <summary>
    /// Branches are tested in order: the suspicion cap first, then money at or above target with
    /// reputation under 20, then reputation of 30 or more, and otherwise the bad ending. For
    /// example, money 160, reputation 10 and suspicion 40 give the money-based happy ending. Each
    /// branch also records worldResultId.
    /// </summary>
    private void ShowEnding()
    {
        if (speechBubbleRoot != null)
            speechBubbleRoot.SetActive(false);

        SetQuestionButtonsInteractable(false);
        SetIngredientButtonsInteractable(false);

        if (brewButton != null)
            brewButton.interactable = false;

        if (serveButton != null)
            serveButton.interactable = false;

        if (resultPanel != null)
            resultPanel.SetActive(false);

        if (endingPanel != null)
            endingPanel.SetActive(true);

        string title;
        string body;

       if (suspicion >= maxSuspicionBeforeCaught)
        {
            worldResultId = "bad";
            title = "Разоблачение";
            body = "Слухи расползлись быстрее дыма от котла. Твои клиенты поняли, что эликсиры были обманом.";
        }
        else if (money >= targetMoney && reputation < 20)
        {
            worldResultId = "happy";

            title = "Богатый шарлатан";
            body = "Ты заработал достаточно денег. Правда, теперь лучше закрыть лавку и исчезнуть из города.";
        }
        else if (reputation >= 30)
        {
            worldResultId = "happy";

            title = "Честный колдун";
            body = "Ты помог тем, кто пришёл за советом. Денег немного, но твоё имя теперь произносят с уважением.";
        }
        else
        {
            worldResultId = "bad";

            title = "Ещё один день";
            body = "Лавка пережила день, но денег и доверия не хватило. Завтра за дверью могут стоять не клиенты, а обвинители.";
        }

        PlaySfx(endingSfx);

        if (endingTitleText != null)
            endingTitleText.text = title;

        if (endingBodyText != null)
            endingBodyText.text =
                body + "\n\n" +
                $"Деньги: {money}\n" +
                $"Репутация: {reputation}\n" +
                $"Подозрение: {suspicion}";
    }

    /// <summary>
    /// The result is written to VNBoot's static fields before any load, so the novel scene can read
    /// them after the switch.
    /// </summary>
    private void ReturnToNovel()
    {
        if (string.IsNullOrWhiteSpace(worldResultId))
            worldResultId = GetResultForVN();

        VNBoot.PendingResultId = worldResultId;
        VNBoot.ReturningFromWorld = true;

        // The search includes inactive objects. If a router is found, the scene change is left to
        // it; otherwise the scene is loaded by name.
        var vnRouter = FindFirstObjectByType<VNSceneRouter>(FindObjectsInactive.Include);

        if (vnRouter != null)
        {
            vnRouter.LoadGameFromWorld();
            return;
        }

        SceneManager.LoadScene(vnGameSceneName);
    }


    private void RefreshStats()
    {
        if (trustText != null)
            trustText.text = $"Доверие: {trust}";

        if (moneyText != null)
            moneyText.text = $"Деньги: {money}";

        if (reputationText != null)
            reputationText.text = $"Репутация: {reputation}";

        if (suspicionText != null)
            suspicionText.text = $"Подозрение: {suspicion}";

        // Min keeps the counter on the last client after the index moves past it: with 3 clients
        // and index 3 it shows 3 / 3.
        if (clientCounterText != null)
            clientCounterText.text = $"{Mathf.Min(currentClientIndex + 1, clients.Length)} / {clients.Length}";
    }

    private void SetSpeech(string text)
    {
        if (speechText != null)
            speechText.text = text;
    }

    private void SetBrewStatus(string text)
    {
        if (brewStatusText != null)
            brewStatusText.text = text;
    }

    private void SetQuestionButtonsInteractable(bool value)
    {
        if (questionButtonA != null)
            questionButtonA.interactable = value;

        if (questionButtonB != null)
            questionButtonB.interactable = value;
    }

    private void SetIngredientButtonsInteractable(bool value)
    {
        if (ingredients == null)
            return;

        foreach (IngredientData ingredient in ingredients)
        {
            if (ingredient != null && ingredient.button != null)
                ingredient.button.interactable = value;
        }
    }

    private static void SetButtonLabel(Button button, string text)
    {
        if (button == null)
            return;

        // Searches inactive children too and takes the first TMP_Text found.
        TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);

        if (label != null)
            label.text = text;
    }

    /// <summary>
    /// A null-tolerant, trimmed, case-insensitive match: "Salt " equals "salt", and two nulls
    /// compare equal.
    /// </summary>
    private static bool SameId(string a, string b)
    {
        return string.Equals(a?.Trim(), b?.Trim(), System.StringComparison.OrdinalIgnoreCase);
    }

    private void CloseTutorialAndStart()
    {
        if (tutorialPanel != null)
            tutorialPanel.SetActive(false);

        // Order matters here. Enabling turns the ingredient buttons on, and StartGame's call to
        // ShowClient turns them off again until a question is asked.
        SetMainGameUiInteractable(true);
        StartGame();
    }

    private void SetMainGameUiInteractable(bool value)
    {
        SetQuestionButtonsInteractable(value);
        SetIngredientButtonsInteractable(value);

        // Brew and serve stay off whatever value is passed, since they unlock only through the
        // play sequence.
        if (brewButton != null)
            brewButton.interactable = false;

        if (serveButton != null)
            serveButton.interactable = false;
    }

    /// <summary>
    /// An inspector row that ties an ingredient id to its button and preview colour; ids are
    /// compared through SameId.
    /// </summary>
    [System.Serializable]
    public class IngredientData
    {
        public string id;
        public string displayName;
        public Button button;
        public Color color = Color.white;
    }

    /// <summary>
    /// A two-ingredient recipe whose resultColor replaces the mixed preview after brewing.
    /// </summary>
    [System.Serializable]
    public class RecipeData
    {
        public string id;
        public string displayName;

        [Header("2 ingredients, order does not matter")]
        public string ingredientA;
        public string ingredientB;

        public Color resultColor = Color.white;
    }

    /// <summary>
    /// Per-client content and tuning: the question deltas change trust, baseReward and fakeBonus
    /// set the payouts, and requiredRecipeId is compared with the brewed recipe id.
    /// </summary>
    [System.Serializable]
    public class ClientData
    {
        [Header("Visual")]
        public string id;
        public string displayName;
        public Sprite portrait;
        public Vector2 bubbleAnchoredPosition;

        [Header("Dialogue")]
        [TextArea(2, 5)] public string introText;

        public string questionA;
        [TextArea(2, 5)] public string answerA;

        public string questionB;
        [TextArea(2, 5)] public string answerB;

        [Header("Request")]
        public string requiredRecipeId;

        public int trustDeltaA = 10;
        public int trustDeltaB = -10;
        public int baseReward = 30;
        public int fakeBonus = 20;
    }
}
