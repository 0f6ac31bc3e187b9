// Stand-in for BepInEx (plugin loader and configuration): BepInEx.Configuration.AcceptableValueList, with only the members the mod uses.

namespace BepInEx.Configuration
{
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues)
        {
            AcceptableValues = acceptableValues;
        }

        public T[] AcceptableValues { get; }

        // A value not in the list becomes the first listed value.
        public override object Clamp(object value)
        {
            foreach (T acceptable in AcceptableValues)
                if (acceptable.Equals((T)value)) return value;
            return AcceptableValues[0];
        }
    }
}
