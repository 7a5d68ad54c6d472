/*
 * Minimal wrappers exposing a document's active window and its Windows Forms control.
 */
using System.Windows.Forms;

namespace ZalriLio.SqlPrompt.TabHistory.Shell
{
    public interface IDocumentWrapper
    {
        IWindowWrapper ActiveWindow();
    }

    public interface IWindowWrapper
    {
        Control GetView();
    }
}
