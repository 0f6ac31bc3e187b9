// Stand-in for the game's own classes: ZSyncAnimation, with only the members the mod uses.

public class ZSyncAnimation : MonoBehaviour
{
    public void SetBool(string name, bool value) { }
    public void SetTrigger(string name) { }
}
