// Stand-in for UnityEngine.Light as data: type, colour, range, intensity and shadows; nothing is lit.
namespace UnityEngine
{
    public enum LightType { Point = 2 }
    public enum LightShadows { None }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
    }
}
