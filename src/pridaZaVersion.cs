/*
 * Variant names; undefined is zero, so it is the default value.
 */
namespace garteBex
{
    public enum pridaZaVersion
    {
        undefined,
        mTalent,
        eucionica
    }

}
