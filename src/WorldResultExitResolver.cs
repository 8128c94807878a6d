/*
 * Returns the player from the world scene to the VN scene with a result ID, when a tagged object
 * enters this trigger or the context menu runs it. The ID comes from the occult game manager, else
 * the fallback field, else "bad". ExecuteExit stores the ID in static VNBoot fields and resets
 * cursor and time scale. It then hands off to a scene router if one exists, or loads the game
 * scene itself.
 */
using UnityEngine;
using VN;
using UnityEngine.SceneManagement;

[RequireComponent(typeof(Collider))]
public sealed class WorldResultExitResolver : MonoBehaviour
{
    [Header("Occult Jam Result Source")]
    [SerializeField] private JamOccultGameManager gameManager;

    [Header("Fallback Result")]
    [SerializeField] private string fallbackResultId = "bad";

    [Header("Scene Transition")]
    [SerializeField] private string gameSceneName = "Game";

    [Header("Trigger Settings")]
    [SerializeField] private string requiredTag = "Player";
    [SerializeField] private bool oneShot = true;

    private bool _used;

    private void Awake()
    {
        // The scene is searched only when no manager was assigned in the Inspector. If none is
        // found, ResolveResultId uses the fallback.
        if (gameManager == null)
        {
            gameManager = Object.FindFirstObjectByType<JamOccultGameManager>();
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        if (CanExecute(other.gameObject))
        {
            ExecuteExit();
        }
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (CanExecute(other.gameObject))
        {
            ExecuteExit();
        }
    }

    private bool CanExecute(GameObject go)
    {
        if (_used)
        {
            return false;
        }

        // A null or empty tag lets any object through.
        if (!string.IsNullOrEmpty(requiredTag) && !go.CompareTag(requiredTag))
        {
            return false;
        }

        return true;
    }

    [ContextMenu("Execute Exit")]
    public void ExecuteExit()
    {
        if (_used)
        {
            return;
        }

        // With oneShot off, _used stays false, so every qualifying entry runs the exit again.
        if (oneShot)
        {
            _used = true;
        }

        string resultId = ResolveResultId();

        VNBoot.PendingResultId = resultId;
        VNBoot.ReturningFromWorld = true;

        Debug.Log("[WorldResultExitResolver] Return to VN with result: " + resultId);

        // Resets cursor lock and time scale so the next scene does not inherit them.
        Cursor.visible = true;
        Cursor.lockState = CursorLockMode.None;
        Time.timeScale = 1f;

        // The router does the loading if present. The direct load runs only without a router, and
        // uses "Game" when the name is blank.
        var router = Object.FindFirstObjectByType<VNSceneRouter>();
        if (router != null)
        {
            router.LoadGameFromWorld();
            return;
        }

        SceneManager.LoadScene(string.IsNullOrWhiteSpace(gameSceneName) ? "Game" : gameSceneName);
    }

    public string ResolveResultId()
    {
        if (gameManager == null)
        {
            Debug.LogWarning("[WorldResultExitResolver] GameManager not found. Using fallback result: " + fallbackResultId);
            return string.IsNullOrWhiteSpace(fallbackResultId) ? "bad" : fallbackResultId;
        }

        string result = gameManager.GetResultForVN();

        if (string.IsNullOrWhiteSpace(result))
        {
            result = fallbackResultId;
        }

        if (string.IsNullOrWhiteSpace(result))
        {
            result = "bad";
        }

        return result;
    }
}
