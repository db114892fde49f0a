namespace MELRAVAN.Common.Platform
{
    public interface IUrlLauncher
    {
        void Open(string uri);
    }
}
