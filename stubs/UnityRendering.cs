// Stand-in for Unity's rendering settings namespace (UnityEngine.Rendering).
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
