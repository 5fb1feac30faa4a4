using HarmonyLib;
using Xunit;

namespace ValheimMod.Tests
{
    public class PatchTargetsTest
    {
        [Fact]
        public void EveryPatchOfTheModFindsItsTargetInTheStandIn()
        {
            var harmony = new Harmony("test.patchtargets");
            try
            {
                harmony.PatchAll(System.Reflection.Assembly.Load("ValheimMod"));
                Assert.NotEmpty(harmony.GetPatchedMethods());
            }
            finally
            {
                harmony.UnpatchAll(harmony.Id);
            }
        }
    }
}
