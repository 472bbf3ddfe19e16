/*
 * Static helpers that place geometry and hold objects back: AddProximityActivator wraps an object
 * in a new activator parent, and the two platform builders instantiate cube prefabs under a new
 * empty root set at the given position.
 */
using UnityEngine;

public partial class ProcGen
{
    /// <summary>
    /// Deactivates the instance, creates an activator object with a ProximityChildActivator at the
    /// instance's position under its old parent, and moves the instance beneath it, keeping its
    /// world position; the instance is left inactive.
    /// </summary>
    public static void AddProximityActivator(GameObject instance)
    {
        instance.SetActive(false);

        GameObject activator = new GameObject(instance.name + "_Activator");
        activator.transform.position = instance.transform.position;

        activator.transform.SetParent(instance.transform.parent, true);

        activator.AddComponent<ProximityChildActivator>();

        instance.transform.SetParent(activator.transform, true);
    }

    /// <summary>
    /// Roughly round platform of cubes on the integer grid near position. The center cells are
    /// always filled; the edge out to 1.1 radii is filled by Perlin noise, so the outline varies.
    /// Example size 4: center 1.5, radius 2. The platform goes under parent.
    /// </summary>
    public static void GeneratePlatform(Vector3 position, int size, GameObject cube, Transform parent)
    {
        GameObject platform = new GameObject("BasicPlatform");
        platform.transform.SetParent(parent);
        platform.transform.position = position;

        float center = (size - 1) / 2f;
        float radius = size / 2f;

        float randomOffsetX = UnityEngine.Random.Range(0f, 500f);
        float randomOffsetZ = UnityEngine.Random.Range(0f, 500f);

        // Cubes are instantiated at world-space grid coordinates, not relative to the root: for
        // position (10.4, 3.6, −2.2) and size 4 they cover x 8 to 11 and z −4 to −1 at y 4.
        int posX = Mathf.RoundToInt(position.x) - (size / 2);
        int posZ = Mathf.RoundToInt(position.z) - (size / 2);
        int posY = Mathf.RoundToInt(position.y);

        for (int x = 0; x < size; x++)
        {
            for (int z = 0; z < size; z++)
            {
                float distanceToCenter = Vector2.Distance(new Vector2(x, z), new Vector2(center, center));
                float normalizedDist = distanceToCenter / radius;

                // Random sampling offsets give each platform a different outline; stepping 0.3 per
                // cell keeps the noise of neighboring cells similar.
                float noise = Mathf.PerlinNoise((x * 0.3f) + randomOffsetX, (z * 0.3f) + randomOffsetZ);

                // Outer cells need more noise the farther out they lie: at size 4 an edge cell at
                // normalized distance 0.79 needs noise above 0.51, and a corner cell at 1.06 needs
                // noise above 0.69.
                if (normalizedDist <= 0.45f || (normalizedDist <= 1.1f && noise > normalizedDist * 0.65f))
                {
                    Vector3Int cubePos = new Vector3Int(posX + x, posY, posZ + z);
                    UnityEngine.Object.Instantiate(cube, cubePos, Quaternion.identity, platform.transform);
                }
            }
        }
    }

    /// <summary>
    /// Builds a box of cubes under a rotated root, laid out in the root's local space and spaced by
    /// scale. Children are created in x, then y, then z order, so a cube's child index is (x ×
    /// size.y + y) × size.z + z.
    /// </summary>
    private static GameObject SpawnVoxelPlatform(Vector3 position, Quaternion rotation, Vector3Int size, GameObject cubePrefab, Transform parent, float scale = 1f)
    {
        GameObject platform = new GameObject("VoxelPlatform");
        platform.transform.SetParent(parent);
        platform.transform.position = position;
        platform.transform.rotation = rotation;

        // Centering offset: at scale 1 with 2 cubes it is 0.5, which puts the cubes at −0.5 and
        // 0.5. Above scale 1 it no longer centers them; 5 cubes at scale 10 span −24.5 to 15.5.
        Vector3 center = new Vector3(
            (size.x * scale - 1f) * 0.5f,
            (size.y * scale - 1f) * 0.5f,
            (size.z * scale - 1f) * 0.5f
        );

        for (int x = 0; x < size.x; x++)
        {
            for (int y = 0; y < size.y; y++)
            {
                for (int z = 0; z < size.z; z++)
                {
                    GameObject cube = UnityEngine.Object.Instantiate(cubePrefab, platform.transform);
                    cube.transform.localPosition = new Vector3(x * scale, y * scale, z * scale) - center;
                    cube.transform.localRotation = Quaternion.identity;
                }
            }
        }
        return platform;
    }
}
