using UnityEngine;

namespace VN
{
    /// <summary>
    /// Minimal global boot flag across scenes.
    /// Menu sets PendingLoadSlot or StartNewGame, then loads Game scene.
    /// </summary>
    public static class VNBoot
    {
        // -------------------------
        // Normal Load / NewGame
        // -------------------------
        public static int PendingLoadSlot = -1;
        public static bool StartNewGame = false;

        // -------------------------
        // World -> Game resume
        // -------------------------
        /// <summary>
        /// True when returning from the World scene and the game must resume
        /// from PendingLoadSlot and continue at PendingReturnLabel.
        /// </summary>
        public static bool ReturningFromWorld = false;

        /// <summary>
        /// Label to continue from after returning from World.
        /// Example: "__choice_after"
        /// </summary>
        public static string PendingReturnLabel = null;

        /// <summary>
        /// Optional result var name/id passed back after returning from World.
        /// </summary>
        public static string PendingResultVar = null;
        public static string PendingResultId = null;

        /// <summary>
        /// Sets everything the game scene needs to resume after World. StartNewGame is cleared so
        /// the resume path wins. A loadSlot below 0 makes the game run from its start file and
        /// label instead of loading a slot.
        /// </summary>
        public static void SetWorldReturn(int loadSlot, string returnLabel, string resultVar, string resultId)
        {
            PendingLoadSlot = loadSlot;
            PendingReturnLabel = returnLabel;
            PendingResultVar = resultVar;
            PendingResultId = resultId;
            ReturningFromWorld = true;
            StartNewGame = false;
        }

        /// <summary>
        /// Leaves PendingLoadSlot and StartNewGame untouched; Clear resets those as well.
        /// </summary>
        public static void ClearWorldReturn()
        {
            ReturningFromWorld = false;
            PendingReturnLabel = null;
            PendingResultVar = null;
            PendingResultId = null;
        }

        /// <summary>
        /// Restores the no-request state: slot -1, no new game, no World return.
        /// </summary>
        public static void Clear()
        {
            PendingLoadSlot = -1;
            StartNewGame = false;
            ClearWorldReturn();
        }
    }
}
