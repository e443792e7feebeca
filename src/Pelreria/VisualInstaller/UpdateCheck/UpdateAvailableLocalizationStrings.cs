/*
 * Carries the seven caller-supplied texts of the update dialog as read-only fields set once by the
 * constructor.
 */
namespace Pelreria.VisualInstaller.UpdateCheck
{
    /// <summary>
    /// The texts of the update dialog.
    /// </summary>
    public class UpdateAvailableLocalizationStrings
    {
        /// <summary>
        /// CheckForUpdate shows Heading, Message and UpdateInformationLabel as labels in that
        /// order, and uses the others for the title, the buttons and the checkbox.
        /// </summary>
        public readonly string WindowTitle, Heading, Message, UpdateButton, RemindLaterButton, UpdateInformationLabel, NeverRemind;

        public UpdateAvailableLocalizationStrings(string windowTitle, string heading, string message, string updateButton, string remindLaterButton, string updateInformationLabel, string neverRemind)
        {
            WindowTitle = windowTitle;
            Heading = heading;
            Message = message;
            UpdateButton = updateButton;
            RemindLaterButton = remindLaterButton;
            UpdateInformationLabel = updateInformationLabel;
            NeverRemind = neverRemind;
        }
    }
}
