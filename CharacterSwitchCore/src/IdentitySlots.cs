/*
 * Defines the identity slot range, with Origin at 0 and profiles at 1 through 8, plus static range
 * checks. It maps live game state and teleport requests onto that range. For example,
 * NormalizeActive(false, 12) clamps to 8 and NormalizeActive(false, 0) gives 1.
 */
using System;

namespace CharacterSwitchCore
{
    // Mod 内部 identity 槽位布局：
    //   槽 0      = 原版角色（Origin）
    //   槽 1..8   = profile 形态
    public struct IdentitySlots
    {
        public const int Origin = 0;
        public const int FirstProfile = 1;
        public const int LastProfile = 8;

        public static bool IsOrigin(int slot)
        {
            return slot == Origin;
        }

        public static bool IsProfile(int slot)
        {
            return slot >= FirstProfile && slot <= LastProfile;
        }

        public static bool IsValid(int slot)
        {
            return slot >= Origin && slot <= LastProfile;
        }

        /// <summary>
        /// 把实时游戏态规范化到统一的 active identity slot。
        /// </summary>
        public static int NormalizeActive(bool liveIsOrigin, int liveProfileSlot)
        {
            return liveIsOrigin ? Origin : Math.Max(FirstProfile, Math.Min(LastProfile, liveProfileSlot));
        }

        /// <summary>
        /// 统一表达“想回到 Origin 或某个 profile slot”的目标决议。
        /// </summary>
        public static int ResolveTeleportTarget(int activeSlot, int requestedSlot)
        {
            if (!IsProfile(requestedSlot))
                return Origin;
            // Requesting the slot that is already active sends the player back to Origin. Active 3
            // with requested 3 gives 0, and active 0 with requested 3 gives 3. Out-of-range
            // requests such as 9 have already returned Origin above.
            return activeSlot == requestedSlot ? Origin : requestedSlot;
        }
    }
}
