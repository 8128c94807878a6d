/*
 * Fades the credits scene in from an opaque overlay, then, on a skip press or a finished signal,
 * fades back to opaque and loads the main menu scene. Both coroutines share the isTransitioning
 * flag, so no exit request can start during the fade-in or while a fade-out is already running.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public sealed class CreditsController : MonoBehaviour
{
    [Header("Scene")]
    [SerializeField] private string mainMenuSceneName = "MainMenu";

    [Header("Fade")]
    [SerializeField] private Image fadeOverlay;
    [SerializeField] private float fadeInDuration = 0.75f;
    [SerializeField] private float fadeOutDuration = 0.75f;

    [Header("Optional")]
    [SerializeField] private Button skipButton;

    /// <summary>
    /// Set for the whole fade-in and from the start of a fade-out. It is not cleared after a
    /// fade-out, because the scene load replaces this object.
    /// </summary>
    private bool isTransitioning;

    /// <summary>
    /// Making the overlay opaque in Awake, before the first frame renders, keeps the scene hidden
    /// until FadeInRoutine lowers the alpha.
    /// </summary>
    private void Awake()
    {
        if (fadeOverlay != null)
            SetFadeAlpha(1f);
    }

    private void Start()
    {
        StartCoroutine(FadeInRoutine());
    }

    public void OnSkipPressed()
    {
        if (isTransitioning)
            return;

        StartCoroutine(FadeOutAndLoadRoutine());
    }

    public void OnCreditsFinished()
    {
        if (isTransitioning)
            return;

        StartCoroutine(FadeOutAndLoadRoutine());
    }

    private IEnumerator FadeInRoutine()
    {
        isTransitioning = true;

        if (skipButton != null)
            skipButton.interactable = false;

        float t = 0f;

        while (t < fadeInDuration)
        {
            // Unscaled time keeps the fade moving even when Time.timeScale is zero. With a 0.75 s
            // duration and t at 0.5 s, normalized is about 0.67 and alpha about 0.33.
            t += Time.unscaledDeltaTime;
            float normalized = Mathf.Clamp01(t / fadeInDuration);

            SetFadeAlpha(1f - normalized);

            yield return null;
        }

        SetFadeAlpha(0f);

        if (skipButton != null)
            skipButton.interactable = true;

        isTransitioning = false;
    }

    private IEnumerator FadeOutAndLoadRoutine()
    {
        isTransitioning = true;

        if (skipButton != null)
            skipButton.interactable = false;

        float t = 0f;

        while (t < fadeOutDuration)
        {
            t += Time.unscaledDeltaTime;
            float normalized = Mathf.Clamp01(t / fadeOutDuration);

            SetFadeAlpha(normalized);

            yield return null;
        }

        SetFadeAlpha(1f);

        SceneManager.LoadScene(mainMenuSceneName);
    }

    private void SetFadeAlpha(float alpha)
    {
        if (fadeOverlay == null)
            return;

        Color color = fadeOverlay.color;
        color.a = alpha;
        fadeOverlay.color = color;
    }
}
