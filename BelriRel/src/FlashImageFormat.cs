/*
 * Two flash image format names, TinyImg and BootImg, as enum values.
 */
namespace BelriRel
{
    public enum FlashImageFormat
    {
        TinyImg,
        BootImg
    }
}
