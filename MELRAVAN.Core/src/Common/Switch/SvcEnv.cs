/*
 * Three service environments with fixed values; PRD is the zero default.
 */
namespace MELRAVAN.Common.Switch;

public enum SvcEnv
{
    PRD = 0,
    STG = 1,
    DEV = 2,
}
