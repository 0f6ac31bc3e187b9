// Stand-in for the game's own classes: Hoverable, what the HUD asks for the text under the crosshair.

public interface Hoverable
{
    string GetHoverText();
}
