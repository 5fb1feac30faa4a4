/*
 * Declares an empty class in the patches namespace; it holds no members.
 */
using HarmonyLib;
using ValheimMod.Monobehaviours;

namespace ValheimMod.Patches
{
    internal class MonoUpdatersPatch
    {
    }
}
