/*
 * Keeps one shared two-second allowance of free passive rune time: each drain adds its dt to the
 * spent amount and resets the idle clock, and update refills the allowance after more than two
 * idle seconds.
 */
using System;

namespace ValheimMod.ScriptableObjects
{
    class GracePeriodManager
    {
        private const float GRACE_PERIOD_SECONDS = 2f;
        private static float timeSinceGracePeriodUsed = 0;
        private static float expendedGracePeriod = 0;

        public static void update(float dt)
        {
            timeSinceGracePeriodUsed += dt;
            if (timeSinceGracePeriodUsed > GRACE_PERIOD_SECONDS)
            {
                expendedGracePeriod = 0;
            }
        }

        public static void drainGracePeriod(StatusEffect se, float dt)
        {
            timeSinceGracePeriodUsed = 0;
            expendedGracePeriod += dt;

            try
            {
                ValheimMod.analytics.updatePassiveRuneTime(se, dt);
            }
            catch (Exception e)
            {
                ValheimMod.DevModeLog(e);
            }
        }

        public static bool inGracePeriod()
        {
            // Uses <=, so exactly two spent seconds still counts as inside the grace period.
            return expendedGracePeriod <= GRACE_PERIOD_SECONDS;
        }
    }
}
