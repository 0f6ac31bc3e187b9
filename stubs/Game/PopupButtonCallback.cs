// Stand-in for the game's own classes: PopupButtonCallback, with only the members the mod uses.

public delegate void PopupButtonCallback();
