/*
 * The game's radius damage (P_RadiusAttack): a blast hurts a target by its strength less the
 * target's distance, measured on the larger axis and less the target's radius.
 */
using System;

namespace DoomLoader.Doom
{
    public static class BarrelRules
    {
        public static int DamageAt(double dx, double dy, double targetRadius, int blast)
        {
            // For example, blast 128 on a target of radius 20 at (100, 30) gives 128 - 80 = 48.
            int dist = Math.Max(0, (int)(Math.Max(Math.Abs(dx), Math.Abs(dy)) - targetRadius));
            return dist < blast ? blast - dist : 0;
        }
    }
}
