// Stand-in for the game's own classes: YesNoPopup, a popup answered yes or no (the host answers it yes).

public class YesNoPopup : PopupBase
{
    public readonly PopupButtonCallback Yes;
    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback, bool localizeText = true, bool dismissable = true)
    {
        Header = localizeText ? Localization.instance.Localize(header) : header;
        Text = localizeText ? Localization.instance.Localize(text) : text;
        Yes = yesCallback;
    }
}
