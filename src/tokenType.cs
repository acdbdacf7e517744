/*
 * Token kinds with explicit values; undefined is zero, the default.
 */
namespace garteBex
{
    enum tokenType
        {
            undefined = 0,
            passAndLogin = 1,
            deeplink = 2,
            pearson = 3
        };
}
