/*
 * Switches scenes by name and quits the app. Time.timeScale is reset to 1 before each load because
 * it is global and carries over, so a paused 0 would freeze the next scene.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace VN
{
    public sealed class VNSceneRouter : MonoBehaviour
    {
        [Header("Scene Names (must be in Build Settings)")]
        [SerializeField] private string mainMenuSceneName = "MainMenu";
        [SerializeField] private string gameSceneName = "Game";

        public void LoadMainMenu()
        {
            Time.timeScale = 1f;
            // Only this route clears VNBoot; LoadGame and LoadGameFromWorld keep pending flags for
            // VNGameEntry to read.
            VNBoot.Clear();
            SceneManager.LoadScene(mainMenuSceneName);
        }

        public void LoadGame()
        {
            Time.timeScale = 1f;
            SceneManager.LoadScene(gameSceneName);
        }

        public void LoadWorld(string worldSceneName)
        {
            Time.timeScale = 1f;
            if (string.IsNullOrWhiteSpace(worldSceneName))
            {
                Debug.LogError("[VNSceneRouter] LoadWorld called with empty scene name.");
                return;
            }
            SceneManager.LoadScene(worldSceneName);
        }

        public void LoadGameFromWorld()
        {
            Time.timeScale = 1f;
            SceneManager.LoadScene(gameSceneName);
        }

        public void Quit()
        {
            Application.Quit();
        }
    }
}
