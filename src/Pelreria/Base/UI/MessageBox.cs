/*
 * Shows a text with a caption in a Windows Forms message box.
 */
namespace Pelreria.Base.UI
{
    public static class MessageBox
    {
        public static void Show(string text, string caption)
        {
            System.Windows.Forms.MessageBox.Show(text, caption);
        }
    }
}
