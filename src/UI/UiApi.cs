using Jotunn.Managers;
using UnityEngine;

namespace TenthWorld.UI
{
    /// <summary>Tiny helpers other TenthWorld code calls instead of reaching into MessageHud itself.</summary>
    public static class UiApi
    {
        /// <summary>Text in the middle of the screen.</summary>
        public static void Toast(string text)
        {
            // Before MessageHud exists the text is silently dropped.
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, text);
        }

        /// <summary>A notice in the top-left message stream.</summary>
        public static void Notify(string text)
        {
            // Same as Toast: nothing is shown while MessageHud.instance is null.
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, text);
        }

        /// <summary>Open the TenthWorld character sheet. The open is requested through
        /// <see cref="UiController"/> rather than done here.</summary>
        public static void OpenCharacterSheet()
        {
            // Goes through the same request path as the console command.
            UiController.RequestOpen();
        }

        public static void CloseCharacterSheet()
        {
            CharacterSheet.Close();
        }

        public static bool IsCharacterSheetOpen => CharacterSheet.IsOpen;
    }
}
