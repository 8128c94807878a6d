/*
 * Starts the novel VM when the Game scene begins, checking VNBoot in order: a return from the
 * World scene, then a pending menu load, then a new game; if none is set it does nothing. Each
 * path clears VNBoot before acting so its flags are not reused.
 */
using UnityEngine;

namespace VN
{
    public sealed class VNGameEntry : MonoBehaviour
    {
        public NovelVM vm;

        void Start()
        {
            if (vm == null) vm = FindFirstObjectByType<NovelVM>();
            if (vm == null) return;

            // Highest priority:
            if (VNBoot.ReturningFromWorld)
            {
                // Values are copied out before VNBoot.Clear, which resets all of them.
                int slot = VNBoot.PendingLoadSlot;
                string returnLabel = VNBoot.PendingReturnLabel;
                string resultVar = VNBoot.PendingResultVar;
                string resultId = VNBoot.PendingResultId;

                VNBoot.Clear();

                if (!string.IsNullOrWhiteSpace(returnLabel))
                    vm.SetPostLoadWorldReturn(returnLabel, resultVar, resultId);

                if (slot >= 0)
                    vm.LoadFromSlot(slot);
                else
                    vm.Run(vm.startFile, vm.startLabel);

                return;
            }

            // Normal menu load
            if (VNBoot.PendingLoadSlot > 0)
            {
                int slot = VNBoot.PendingLoadSlot;
                VNBoot.Clear();
                vm.LoadFromSlot(slot);
                return;
            }

            // New Game
            if (VNBoot.StartNewGame)
            {
                VNBoot.Clear();
                vm.Run(vm.startFile, vm.startLabel);
                return;
            }
        }
    }
}
