/*
 * Plays the intro video and loads the configured next scene when playback reaches its end or when
 * VNInputRouter reports a submit or skip press this frame.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Video;
using VN;

public class IntroManager : MonoBehaviour
{
    public string nextSceneName = "MainMenu";
    public VideoPlayer videoPlayer;

    void Start()
    {
        videoPlayer.loopPointReached += EndReached;
    }

    void Update()
    {
        var input = VNInputRouter.I;
        if (input != null && input.AnySubmitOrSkipPressedThisFrame())
            EndReached(videoPlayer);
    }

    void EndReached(VideoPlayer vp)
    {
        SceneManager.LoadScene(nextSceneName);
    }
}
