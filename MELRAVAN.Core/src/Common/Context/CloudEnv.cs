/*
 * Cloud environments with fixed values; prd is 0 and so is the default.
 */
namespace MELRAVAN.Common.Context
{
    public enum CloudEnv
    {
        prd = 0,
        stg = 1,
        dev = 2
    }

}
