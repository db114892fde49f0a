/*
 * Three pick outcomes and an async picker that returns a ScreenSourcePickResult.
 */
using System.Threading.Tasks;

namespace MELRAVAN.Common.ScreenShare;

internal enum ScreenSourcePickOutcome
{
    Selected = 0,
    Declined = 1,
    Abandoned = 2,
}

internal interface IScreenSourcePicker
{
    Task<ScreenSourcePickResult> PickAsync();
}
