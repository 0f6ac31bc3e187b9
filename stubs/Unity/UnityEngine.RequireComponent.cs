// Stand-in for Unity engine (UnityEngine core): UnityEngine.RequireComponent, with only the members the mod uses.

namespace UnityEngine
{
    // AddComponent adds the required components first when they are missing.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public Type m_Type0;
        public Type m_Type1;
        public Type m_Type2;

        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }
}
