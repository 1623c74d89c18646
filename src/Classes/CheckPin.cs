/*
 * Checks the contact list from the KontoTicker data for any account with a disabled PIN or a blank
 * PIN. If it finds one, it shows a single balloon info message and returns false; otherwise it
 * returns true. Clicking the message opens the popup on the accounts tab.
 */
using System.Linq;
using Rendazo.Kontoticker.Classes.Commands;
using Rendazo.MeinGeld.Services.Base;
using Rendazo.Utils.Interfaces;


namespace Rendazo.Kontoticker.Classes
{
    public static class CheckPin
    {
        public static bool CheckPins()
        {
            var kontakte = Data.KontoTickerData.Instance.GetKontakteClone();
            var pinGesperrt = kontakte.Any(k => k.PinDisabled);
            // A PIN that is null, empty or whitespace only counts as missing.
            var pinFehlt = kontakte.Any(k => string.IsNullOrWhiteSpace(k.Pin));
            if (pinFehlt || pinGesperrt)
            {
                var msgProvider = new BubbleMessageProvider(KontotickerConstants.Titel);

                // Exactly one message is sent: the combined text when both conditions hold,
                // otherwise the text for whichever one holds, and every branch returns false.
                if (pinFehlt)
                {
                    if (pinGesperrt)
                    {
                        msgProvider.SendMessage(
                            "Bitte entsperren Sie PINs und tragen fehlende PINs auf der Karteikarte \"Konten\" ein.",
                            UI.Controls.BalloonIcon.Info, CheckPinsMessageClick_Execute);
                        return false;
                    }
                    msgProvider.SendMessage("Bitte tragen Sie fehlende PINs auf der Karteikarte \"Konten\" ein.",
                        UI.Controls.BalloonIcon.Info, CheckPinsMessageClick_Execute);
                    return false;
                }
                msgProvider.SendMessage("Bitte entsperren Sie PINs auf der Karteikarte \"Konten\".",
                    UI.Controls.BalloonIcon.Info, CheckPinsMessageClick_Execute);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Click handler passed with each message; its argument is ignored and the popup opens at
        /// KontoTabIndex.
        /// </summary>
        private static void CheckPinsMessageClick_Execute(object obj)
        {
            KontenCommands.OpenPopupCommand.Execute(KontotickerConstants.KontoTabIndex);
        }
    }
}
