/*
 * Contract for getting and setting a rune's size as a float.
 */
namespace ValheimMod
{
    interface ResizableRune
    {
        void setSize(float size);
        float getSize();
    }
}
