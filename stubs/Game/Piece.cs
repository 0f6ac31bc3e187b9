// Stand-in for the game's own classes: Piece, a buildable piece, and its Requirement, one material of a piece or
// recipe: m_amount to make it, m_amountPerLevel for each quality level above the first.

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}
