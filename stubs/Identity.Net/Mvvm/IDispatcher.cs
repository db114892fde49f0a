// Stand-in for the maker's Identity.Net library (no registry serves it), written from its callers.
namespace Identity.Net.Mvvm
{
    /// <summary>Marshals work onto the UI thread; the view layer implements it (006 AvaloniaDispatcher).</summary>
    public interface IDispatcher
    {
        void Invoke(Action action);

        void Post(Action action);

        Task InvokeAsync(Func<Task> action);
    }
}
