/*
 * Holds a color with RGB channels from 0 to 1, a name, and a None/Weak/Strong strength rank.
 */
namespace RevitLiteShare.Export
{
    internal struct ResolvedColor
    {
        public ColorStrength Strength;
        public float R;     // 0..1
        public float G;
        public float B;
        public string Name;
    }

    internal enum ColorStrength
    {
        None = 0,
        Weak = 1,
        Strong = 2
    }

}
