// Stand-in of the game host: the engine types that the mod uses. Not the game itself: only what the mod and its files use.
namespace UnityEngine;

public record struct Vector3(float x, float y, float z) { public static Vector3 zero => default; }
public class Texture2D { public string name; public override string ToString() => name; }
public static class Mathf
{
    public static int RoundToInt(float f) => (int)Math.Round(f);
    public static int Min(int a, int b) => Math.Min(a, b);
    public static float Max(float a, float b) => Math.Max(a, b);
}
