/*
 * A single callback that receives a standard id to check resources for.
 */
namespace MELRAVAN.Common.Context
{
    internal interface IResourceCheck
    {
        void OnResourceCheck(string standardId);
    }
}
