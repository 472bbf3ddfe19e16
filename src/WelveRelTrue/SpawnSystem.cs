/*
 * Samples the space around the line from entryPoint to exitPoint and leaves InBoundsSpawner
 * objects at points between opposite walls, then answers spawn queries by raycasting from one of
 * them. GenerateSpawners must run before QueryRandomSpawner can succeed. It fills recordedHits by
 * casting a ring of rays at each step along the line, then casts back along each hit normal and
 * puts a spawner at the midpoint of the two hits. Every raycast uses layers 0 and 7 with a
 * 1000-unit range, and the debug flag draws each ray as a world-space line.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WelveRelTrue
{
    /// <summary>
    /// One surface found by a ray from the line: where the ray struck and the surface normal at
    /// that point.
    /// </summary>
    public struct WallHit
    {
        public Vector3 location;
        public Vector3 normal;
    }

    /// <summary>
    /// When success is false, location and normal keep their zero defaults.
    /// </summary>
    public struct SpawnerResult
    {
        public bool success;
        public Vector3 location;
        public Vector3 normal;
    }

    public class SpawnSystem : MonoBehaviour
    {
        public Vector3 entryPoint;
        public Vector3 exitPoint;
        public bool debug;
        /// <summary>
        /// The spacing between samples along the line. It must be positive, or the sampling loop
        /// never ends.
        /// </summary>
        public float stepX = 1f;

        public List<WallHit> recordedHits = new List<WallHit>();
        public List<InBoundsSpawner> spawners = new List<InBoundsSpawner>();

        private Material debugMaterial;

        public SpawnerResult QueryRandomSpawner()
        {
            if (spawners == null || spawners.Count == 0)
            {
                return new SpawnerResult { success = false };
            }

            // Random.Range with int arguments excludes the upper bound, so every spawner is
            // equally likely to be picked.
            InBoundsSpawner spawner = spawners[Random.Range(0, spawners.Count)];
            return spawner.QuerySpawner();
        }

        private Material GetDebugMaterial()
        {
            if (debugMaterial == null)
            {
                Shader shader = Shader.Find("Hidden/Internal-Colored");
                if (shader == null) shader = Shader.Find("Sprites/Default");
                // Created once per component and reused by every debug line that component draws.
                debugMaterial = new Material(shader);
            }
            return debugMaterial;
        }

        private void DrawRuntimeLine(Vector3 start, Vector3 end, Color color, float width = 0.02f)
        {
            GameObject lineObj = new GameObject("DebugLine");
            LineRenderer lr = lineObj.AddComponent<LineRenderer>();
            lr.material = GetDebugMaterial();
            lr.startColor = color;
            lr.endColor = color;
            lr.startWidth = width;
            lr.endWidth = width;
            lr.positionCount = 2;
            lr.SetPosition(0, start);
            lr.SetPosition(1, end);
            lr.useWorldSpace = true;
        }

        public void GenerateSpawners()
        {
            recordedHits.Clear();
            // Destroy takes effect at the end of the frame, but the list is cleared at once, so
            // new spawners never mix with old ones.
            foreach (InBoundsSpawner old in spawners) if (old != null) Destroy(old.gameObject);
            spawners.Clear();

            Vector3 lineDir = (exitPoint - entryPoint).normalized;
            float lineLength = Vector3.Distance(entryPoint, exitPoint);

            Vector3 up = Vector3.up;
            // When the line is nearly vertical, crossing it with Vector3.up would give a near-zero
            // vector, so forward is used to get a usable perpendicular.
            if (Mathf.Abs(Vector3.Dot(lineDir, up)) > 0.99f)
            {
                up = Vector3.forward;
            }

            Vector3 radialDir = Vector3.Cross(up, lineDir).normalized;

            for (float stepDist = 0f; stepDist <= lineLength; stepDist += stepX)
            {
                Vector3 stepPos = entryPoint + lineDir * stepDist;

                // Twelve rays 30 degrees apart sweep a full circle around the line. The break
                // keeps only the first hit, so each step records at most one wall.
                for (int i = 0; i < 12; i++)
                {
                    float angle = i * 30f;
                    Vector3 rotatedDir = Quaternion.AngleAxis(angle, lineDir) * radialDir;

                    if (Physics.Raycast(stepPos, rotatedDir, out RaycastHit hit, 1000f, 1 | (1 << 7)))
                    {
                        recordedHits.Add(new WallHit { location = hit.point, normal = hit.normal });
                        if (debug)
                        {
                            DrawRuntimeLine(stepPos, hit.point, Color.red, 0.02f);
                        }
                        break;
                    }
                }
            }

            foreach (WallHit hit in recordedHits)
            {
                // Starting 0.01 units off the surface keeps the back ray from striking the wall it
                // starts on.
                Vector3 startPos = hit.location + hit.normal * 0.01f;
                if (Physics.Raycast(startPos, hit.normal, out RaycastHit backHit, 1000f, 1 | (1 << 7)))
                {
                    if (debug)
                    {
                        DrawRuntimeLine(startPos, backHit.point, Color.green, 0.02f);
                    }

                    // Example: a wall hit at x = -2 whose back ray lands at x = 3 gives a spawner
                    // at x = 0.5. A hit with no back hit gets no spawner, so there can be fewer
                    // spawners than recorded hits.
                    Vector3 midPoint = (hit.location + backHit.point) / 2f;

                    GameObject spawnerObj = new GameObject("InBoundsSpawner");
                    spawnerObj.transform.position = midPoint;
                    InBoundsSpawner spawner = spawnerObj.AddComponent<InBoundsSpawner>();
                    spawner.debug = this.debug;

                    spawners.Add(spawner);

                    if (debug)
                    {
                        // Draw a small cross for the point
                        float crossSize = 0.25f;
                        DrawRuntimeLine(midPoint - Vector3.up * crossSize, midPoint + Vector3.up * crossSize, Color.blue, 0.02f);
                        DrawRuntimeLine(midPoint - Vector3.right * crossSize, midPoint + Vector3.right * crossSize, Color.blue, 0.02f);
                        DrawRuntimeLine(midPoint - Vector3.forward * crossSize, midPoint + Vector3.forward * crossSize, Color.blue, 0.02f);
                    }
                }
            }
        }
    }

    public class InBoundsSpawner : MonoBehaviour
    {
        public bool debug;
        private Material debugMaterial;

        private Material GetDebugMaterial()
        {
            if (debugMaterial == null)
            {
                Shader shader = Shader.Find("Hidden/Internal-Colored");
                if (shader == null) shader = Shader.Find("Sprites/Default");
                debugMaterial = new Material(shader);
            }
            return debugMaterial;
        }

        private void DrawRuntimeLine(Vector3 start, Vector3 end, Color color, float width = 0.02f)
        {
            GameObject lineObj = new GameObject("DebugLine");
            LineRenderer lr = lineObj.AddComponent<LineRenderer>();
            lr.material = GetDebugMaterial();
            lr.startColor = color;
            lr.endColor = color;
            lr.startWidth = width;
            lr.endWidth = width;
            lr.positionCount = 2;
            lr.SetPosition(0, start);
            lr.SetPosition(1, end);
            lr.useWorldSpace = true;
        }

        public SpawnerResult QuerySpawner()
        {
            // The direction is uniform over the sphere and may miss all geometry. On a miss,
            // success stays false with zero vectors, and debug draws a 10-unit magenta stub
            // instead.
            Vector3 dir = Random.onUnitSphere;
            SpawnerResult result = new SpawnerResult();

            if (Physics.Raycast(transform.position, dir, out RaycastHit hit, 1000f, 1 | (1 << 7)))
            {
                result.success = true;
                result.location = hit.point;
                result.normal = hit.normal;

                if (debug)
                {
                    DrawRuntimeLine(transform.position, hit.point, Color.yellow, 0.02f);
                }
            }
            else
            {
                result.success = false;
                if (debug)
                {
                    DrawRuntimeLine(transform.position, transform.position + dir * 10f, Color.magenta, 0.02f);
                }
            }

            return result;
        }
    }
}
