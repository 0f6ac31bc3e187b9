// Stand-in for the game's own classes: OnProjectileHit, with only the members the mod uses.

public delegate void OnProjectileHit(Collider collider, Vector3 hitPoint, bool water);
