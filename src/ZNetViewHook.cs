/*
 * Contract for a callback given a ZNetView; RuneProjector's version checks the view for null.
 */
namespace ValheimMod
{
    interface ZNetViewHook
    {
        void PostZNetViewAwake(ZNetView view);
    }
}
