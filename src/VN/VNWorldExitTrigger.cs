using UnityEngine;

namespace VN
{
    /// <summary>
    /// Place this on a trigger collider in the World scene (e.g. door, column, invisible zone).
    /// When the player enters, it sets VNBoot.PendingResultId, restores timeScale,
    /// and returns to the Game scene (through VNSceneRouter if present).
    /// </summary>
    public sealed class VNWorldExitTrigger : MonoBehaviour
    {
        [Header("Return To VN")]
        [Tooltip("Result id written into VNBoot.PendingResultId (e.g. win/fail/ok).")]
        public string resultId = "win";

        [Tooltip("Game scene name (must be in Build Settings). Used if VNSceneRouter is not present in this scene.")]
        public string gameSceneName = "Game";

        [Header("Trigger Filter")]
        [Tooltip("Only triggers when collider has this tag. Leave empty to accept any.")]
        public string requiredTag = "Player";

        [Tooltip("If true, disables this trigger after first use.")]
        public bool oneShot = true;

        private bool _used;

        private void OnTriggerEnter(Collider other)
        {
            Debug.Log("3D Trigger detected: " + other.name);
            Debug.Log("RESOLVER CALLING RETURN");
            // The guard follows the log lines, so every contact is still logged after the trigger
            // is spent.
            if (_used) return;

            // An empty tag accepts any collider, including non-player objects.
            if (!string.IsNullOrEmpty(requiredTag) && !other.CompareTag(requiredTag))
                return;

            ReturnToVN();
        }

        // Used when the world relies on 2D triggers.
        private void OnTriggerEnter2D(Collider2D other)
        {
            Debug.Log("2D Trigger detected: " + other.name);
            if (_used) return;

            if (!string.IsNullOrEmpty(requiredTag) && !other.CompareTag(requiredTag))
                return;

            ReturnToVN();
        }

        public void ReturnToVN()
        {
            // Without oneShot, _used stays false and every qualifying entry reloads the scene.
            if (_used) return;

            if (oneShot)
                _used = true;

            // Safety: if time was paused by gameplay pause menus
            Time.timeScale = 1f;

            // Only warns; the result id is still written and the return still happens.
            if (!VNBoot.ReturningFromWorld)
            {
                Debug.LogWarning("[VNWorldExitTrigger] ReturningFromWorld is false. Did you call VNBoot.SetWorldReturn(...) before entering the world?");
            }

            // Written before either load path so the Game scene can read it on arrival.
            VNBoot.PendingResultId = resultId;

            // If the scene has VNSceneRouter, return through it.
            var router = FindFirstObjectByType<VNSceneRouter>();
            if (router != null)
            {
                router.LoadGameFromWorld();
                return;
            }

            // Fallback: load Game directly
            if (string.IsNullOrWhiteSpace(gameSceneName))
                gameSceneName = "Game";

            UnityEngine.SceneManagement.SceneManager.LoadScene(gameSceneName);
        }
    }
}
