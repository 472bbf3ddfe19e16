using UnityEngine;

namespace Bralarel.WelveRel;

/// <summary>
/// An Unseen: a shadow creature kept near the player, helpful or not. It also holds the shadow art
/// the Cimim is drawn with (shadow frames, eye, leg segments and leg tips). The frames and the eye
/// are blank placeholder sprites.
/// </summary>
public sealed class Unseen : MonoBehaviour
{
    private const int ShadowFrameCount = 4;
    private static Sprite[] shadowFrames;
    private static Sprite eyeSprite;
    private static Material overlayMaterial;
    private static Material eyeMaterial;

    public bool IsHelpful { get; private set; }

    public static int SharedCimimShadowFrameCount => ShadowFrameCount;

    public static Unseen Spawn(Vector3 position, M_Level level, bool helpful)
    {
        var root = new GameObject("Unseen");
        root.transform.position = position;
        root.transform.SetParent(level.transform, true);
        var unseen = root.AddComponent<Unseen>();
        unseen.IsHelpful = helpful;
        var shadow = new GameObject("UnseenShadow");
        shadow.transform.SetParent(root.transform, false);
        var shadowRenderer = shadow.AddComponent<SpriteRenderer>();
        shadowRenderer.sprite = GetSharedCimimShadowFrame(0);
        shadowRenderer.color = Color.black;
        shadowRenderer.sharedMaterial = GetOverlayMaterial();
        return unseen;
    }

    public static Sprite GetSharedCimimShadowFrame(int index)
    {
        if (shadowFrames == null)
        {
            shadowFrames = new Sprite[ShadowFrameCount];
            for (var i = 0; i < ShadowFrameCount; i++) shadowFrames[i] = CreateBlankSprite("UnseenShadow_" + i);
        }
        return shadowFrames[index];
    }

    public static Sprite GetUnseenEyeSprite()
    {
        if (eyeSprite == null) eyeSprite = CreateBlankSprite("UnseenEye");
        return eyeSprite;
    }

    public static Material GetOverlayMaterial()
    {
        if (overlayMaterial == null) overlayMaterial = new Material(Shader.Find("Sprites/Default")) { name = "UnseenOverlay" };
        return overlayMaterial;
    }

    public static Material GetEyeMaterial()
    {
        if (eyeMaterial == null) eyeMaterial = new Material(Shader.Find("Sprites/Default")) { name = "UnseenEye" };
        return eyeMaterial;
    }

    /// <summary>A thin black line under the parent, drawn from one joint to the next.</summary>
    public static Transform CreateSharedLegSegment(Transform parent, string name)
    {
        var segment = new GameObject(name);
        segment.transform.SetParent(parent, false);
        var line = segment.AddComponent<LineRenderer>();
        line.sharedMaterial = GetOverlayMaterial();
        line.positionCount = 2;
        line.startWidth = 0.08f;
        line.endWidth = 0.08f;
        return segment.transform;
    }

    public static void UpdateSharedLegSegment(Transform segment, Vector3 from, Vector3 to)
    {
        if (segment == null) return;
        var line = segment.GetComponent<LineRenderer>();
        line.SetPosition(0, from);
        line.SetPosition(1, to);
    }

    public static void ReleaseSharedLegSegment(Transform segment)
    {
        if (segment != null) Destroy(segment.gameObject);
    }

    /// <summary>A four-sided point one unit long along z, scaled by its user to the tip's size.</summary>
    public static Mesh CreateTipMesh()
    {
        var mesh = new Mesh { name = "UnseenTip" };
        mesh.vertices = new[]
        {
            new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(0.5f, -0.5f, -0.5f), new Vector3(0.5f, 0.5f, -0.5f),
            new Vector3(-0.5f, 0.5f, -0.5f), new Vector3(0f, 0f, 0.5f)
        };
        mesh.triangles = new[] { 0, 2, 1, 0, 3, 2, 0, 1, 4, 1, 2, 4, 2, 3, 4, 3, 0, 4 };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>Places the eye ahead of the body along its look direction, facing that way, at the given size and height.</summary>
    public static void UpdateSharedEyePose(SpriteRenderer eye, Transform body, Vector3 direction, float forwardOffset, float size, float height)
    {
        if (eye == null || body == null) return;
        eye.transform.position = body.position + direction * forwardOffset + Vector3.up * height;
        eye.transform.rotation = Quaternion.LookRotation(-direction, Vector3.up);
        eye.transform.localScale = Vector3.one * size;
    }

    private static Sprite CreateBlankSprite(string name)
    {
        var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        var sprite = Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 1f);
        sprite.name = name;
        return sprite;
    }
}
