/*
 * Panel that IProgressIndicator drives: Display shows a message and Hide removes it.
 */
namespace Elbevo.Services.Interfaces
{
    public interface IProgressIndicatorView
    {
        void Display(string message);

        void Hide();
    }
}
