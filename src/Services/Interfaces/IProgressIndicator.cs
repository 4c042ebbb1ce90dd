namespace Elbevo.Services.Interfaces
{
    /// <summary>
    /// Modal "please wait" overlay. The UI panel is injected through SetView at
    /// boot, so this service and its callers never reference a concrete screen.
    /// </summary>
    public interface IProgressIndicator
    {
        /// <summary>
        /// A null message shows the overlay without text.
        /// </summary>
        void Show(string message = null);

        void SetMessage(string message);

        void Hide();

        /// <summary>
        /// Must be set before Show can display anything.
        /// </summary>
        void SetView(IProgressIndicatorView view);
    }
}
