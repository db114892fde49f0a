/*
 * Release channels with fixed values, from Release as 0 up to DEV as 3.
 */
namespace MELRAVAN.Common.Context
{
    public enum ChannelEnv
    {
        Release = 0,
        Alpha = 1,
        DF = 2,
        DEV = 3
    }

}
