using Bralarel.WelveRel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Procedural generator for boost-platform paths.
///
/// Platforms are laid out along a randomly turning path. Each next platform is
/// offset by a jump arc computed from the items the player is expected to throw
/// on that jump, and the items a platform provides are spawned on top of it.
///
/// The target is a fixed world-space height; a win button is placed above the
/// final platform of the path.
/// </summary>
public class BoostProcGen
{
    // ========== Configuration ==========

    public int targetHeight = 400;

    /// <summary>
    /// These feed ComputeLaunchSpeed and the arc maths in Generate; gravity and playerMass must be
    /// positive or Generate does nothing.
    /// </summary>
    public float baseJumpForce = 14f;
    public float gravity = 9.81f;
    public float playerMass = 1;
    public float fixedDeltaTime = 0.02f;

    /// <summary>
    /// Upper bound on the node count so the loop ends even when jumps gain too little height to
    /// reach targetHeight.
    /// </summary>
    public int hardNodeCap = 400;
    public float startPosVerticalOffset = 1.5f;
    public float startPosForwardOffset = 9;
    public float eggSpawnVerticalOffset = 1f;

    /// <summary>
    /// Per-jump limits used by SelectUsableItems; RollExcludedItems draws from minExcludedItems up
    /// to maxExcludedItems - 1 because the int Random.Range excludes its upper bound.
    /// </summary>
    public int maxItemsPerJump = 2;
    public int maxInventorySize = 10;
    public int minExcludedItems = 0;
    public int maxExcludedItems = 2;
    public int maxGroundedItemsPerJump = 2;
    public float itemLocalOffsetMin = -1f;
    public float itemLocalOffsetMax = 1f;

    public float winButtonVerticalOffset = 2.5f;
    public float winButtonRotationDeg = 45f;
    public string unlitColorShader = "Unlit/Color";
    public string tagHandhold = "Handhold";

    public string cubePrefabName = "Cube";
    public string boostPlatformName = "BoostPlatform";
    public string defaultTheme = "boost";
    public string voxelPlatformName = "VoxelPlatform";

    /// <summary>
    /// Force is added to the jump as an impulse over one physics step: a Wishbone with mass 1 and
    /// fixedDeltaTime 0.02 adds 80 * 0.02 = 1.6 to the launch speed.
    /// </summary>
    public Dictionary<string, ItemDef> itemDatabase = new()
    {
        { "Rebar", new ItemDef { Id = "Item_Rebar_Bone", Force = 12f, IsGrounded = false } },
        { "Wishbone", new ItemDef { Id = "Item_Wishbone", Force = 80f, IsGrounded = false } }
    };

    // ========== Node accessors ==========

    public string activeTheme = "boost";
    /// <summary>
    /// Static and filled once, so every BoostProcGen instance shares the nodes and genRef of
    /// whichever instance called Init first.
    /// </summary>
    private static List<BoostPathNode> availableNodes = new();
    private static bool initialized = false;

    // ========== Data structures ==========
    public class ItemDef
    {
        public string Id;
        public float Force;
        public bool IsGrounded;
    }

    // ========== Node base ==========

    /// <summary>
    /// Base class for path node types. Subclasses declare which items they
    /// provide and how to build (spawn geometry) themselves.
    /// </summary>
    public abstract class BoostPathNode
    {
        public abstract List<ItemDef> GenerateItems();
        public BoostProcGen genRef;
        public abstract Vector3 Spawn(BoostNodeData data, M_Level level);

        /// <summary>
        /// Nodes whose Theme differs from activeTheme are skipped by Init.
        /// </summary>
        public virtual string Theme => genRef != null ? genRef.defaultTheme : "boost";
        public virtual float Weight => 1;
        public virtual Vector3 Extents => new Vector3(0.5f, 0.5f, 0.5f);

        public virtual Vector3 GetExitPoint(BoostProcGen.BoostNodeData data) => data.Position;

        public static GameObject GetPrefab(string name, M_Level level = null)
        {
            return ProcGen.PathNode.GetPrefab(name, level);
        }

        /// <summary>
        /// Spawns a voxel surface of <paramref name="size"/> cubes.
        /// Cubes are centred on the platform origin along all three axes.
        /// </summary>
        protected GameObject SpawnVoxelPlatform(
            Vector3 position,
            Quaternion rotation,
            Vector3Int size,
            GameObject cubePrefab,
            Transform parent,
            float scale = 1)
        {
            string parentName = genRef != null ? genRef.voxelPlatformName : "VoxelPlatform";
            var root = new GameObject(parentName);
            root.transform.SetParent(parent);
            root.transform.position = position;
            root.transform.rotation = rotation;

            // Centres the grid on the origin: a 3-wide row at scale 1 gets offset 1, placing cubes
            // at -1, 0 and 1.
            var localOffset = new Vector3(
                (size.x * scale - 1f) * 0.5f,
                (size.y * scale - 1f) * 0.5f,
                (size.z * scale - 1f) * 0.5f);

            for (int x = 0; x < size.x; x++)
            {
                for (int y = 0; y < size.y; y++)
                {
                    for (int z = 0; z < size.z; z++)
                    {
                        var cube = UnityEngine.Object.Instantiate(cubePrefab, root.transform);
                        cube.transform.localPosition = new Vector3(
                            x * scale,
                            y * scale,
                            z * scale) - localOffset;
                        cube.transform.localRotation = Quaternion.identity;
                    }
                }
            }
            return root;
        }
    }

    public class Platform3x3 : BoostPathNode
    {
        public override float Weight => 2;

        public override Vector3 Extents => new Vector3(1.5f, 0.5f, 1.5f);

        public override List<ItemDef> GenerateItems()
        {
            var items = new List<ItemDef>();
            // Integer Range excludes 5, so a 3x3 platform provides 0 to 4 rebars.
            int rebarCount = UnityEngine.Random.Range(0, 5);
            for (int i = 0; i < rebarCount; i++)
            {
                if (genRef != null && genRef.itemDatabase.TryGetValue("Rebar", out var def))
                    items.Add(new ItemDef { Id = def.Id, Force = def.Force, IsGrounded = def.IsGrounded });
            }
            return items;
        }
        public override Vector3 Spawn(BoostNodeData data, M_Level level)
        {
            var cubePrefab = GetPrefab(genRef != null ? genRef.cubePrefabName : "Cube", level);
            if (cubePrefab == null)
                return data.Position;

            var root = SpawnVoxelPlatform(
                data.Position, data.Rotation,
                new Vector3Int(3, 1, 3),
                cubePrefab, level.transform);
            root.name = data.ParentName;

            // Only the lower bound comes from configuration; the upper bound of the offset is
            // fixed at 1.
            float itemOffsetMin = genRef != null ? genRef.itemLocalOffsetMin : -1f;

            foreach (var item in data.ProvidedItems)
            {
                var cachedItem = EndlessConfiguration.GetCachedObject<Item_Object>(item.Id);
                GameObject prefab = cachedItem != null ? cachedItem.gameObject : null;
                // Local XZ offset within the platform footprint
                var localOff = new Vector3(UnityEngine.Random.Range(itemOffsetMin, 1f), 1f, UnityEngine.Random.Range(itemOffsetMin, 1f));
                var spawnPos = data.Position + data.Rotation * localOff;
                if (prefab != null)
                {
                    var instance = UnityEngine.Object.Instantiate(prefab, spawnPos, data.Rotation, root.transform);
                    var rb = instance.GetComponent<Rigidbody>();
                    // Gravity is turned off so spawned items stay in place on the platform until
                    // picked up.
                    if (rb != null) rb.useGravity = false;
                }
                else
                    WishboneStuff.SpawnWishbone(spawnPos);
            }

            return data.Position;
        }
    }

    public class Platform1x1 : BoostPathNode
    {
        public override float Weight => 1;
        public override Vector3 Extents => new Vector3(0.5f, 0.5f, 0.5f);

        public override List<ItemDef> GenerateItems()
        {
            var items = new List<ItemDef>();
            if (genRef != null && genRef.itemDatabase.TryGetValue("Wishbone", out var def))
                items.Add(new ItemDef { Id = def.Id, Force = def.Force, IsGrounded = def.IsGrounded });
            return items;
        }

        public override Vector3 Spawn(BoostNodeData data, M_Level level)
        {
            var cubePrefab = GetPrefab("Cube", level);
            if (cubePrefab == null)
                return data.Position;

            var root = SpawnVoxelPlatform(
                data.Position, data.Rotation,
                new Vector3Int(1, 1, 1),
                cubePrefab, level.transform);
            root.name = data.ParentName;

            float eggOffset = genRef != null ? genRef.eggSpawnVerticalOffset : 1f;

            foreach (var item in data.ProvidedItems)
            {
                var cachedItem = EndlessConfiguration.GetCachedObject<Item_Object>(item.Id);
                GameObject prefab = cachedItem != null ? cachedItem.gameObject : null;
                var spawnPos = data.Position + data.Rotation * new Vector3(0f, eggOffset, 0f);
                if (prefab != null)
                {
                    var instance = UnityEngine.Object.Instantiate(prefab, spawnPos, data.Rotation, root.transform);
                    var rb = instance.GetComponent<Rigidbody>();
                    if (rb != null) rb.useGravity = false;
                }
                else
                    WishboneStuff.SpawnWishbone(spawnPos);
            }

            return data.Position;
        }
    }

    // ========== Node data ==========

    public class BoostNodeData
    {
        public BoostPathNode NodeType;
        public Vector3 Position;
        public Quaternion Rotation;
        public BoostNodeData PathPrev;
        public BoostNodeData PathNext;
        public Vector3 GetExitPoint() => NodeType.GetExitPoint(this);

        public List<ItemDef> ProvidedItems = new();
        public string ParentName = "BoostPlatform";
    }

    // ========== Generation ==========

    /// <summary>
    /// Populates the static node list and flags initialization as complete.
    /// If Generate() is invoked without it, Init() is triggered inline so
    /// random selection still has nodes to pick from.
    /// </summary>
    public void Init()
    {
        if (initialized) return;
        // The flag is set before the scan, so the list is never rebuilt, even if it ends up empty.
        initialized = true;

        availableNodes.Clear();

        // Reflection finds every concrete BoostPathNode subclass in this assembly; each needs a
        // public parameterless constructor.
        var nodeTypes = Assembly.GetExecutingAssembly()
            .GetTypes()
            .Where(t => typeof(BoostPathNode).IsAssignableFrom(t) && !t.IsAbstract);

        foreach (var t in nodeTypes)
        {
            if (Activator.CreateInstance(t) is BoostPathNode node)
            {
                node.genRef = this;
                if (node.Theme == activeTheme)
                    availableNodes.Add(node);
            }
        }
    }

    BoostPathNode GetRandomNode()
    {
        // Check Weights
        var totalWeight = availableNodes.Sum(n => n.Weight);
        // Roulette selection: with weights 2 and 1 the 3x3 platform is chosen about two thirds of
        // the time.
        var randomPoint = UnityEngine.Random.Range(0f, totalWeight);
        var currentWeight = 0f;
        foreach (var node in availableNodes)
        {
            currentWeight += node.Weight;
            if (randomPoint <= currentWeight)
                return node;
        }
        // Fallback for the case where float rounding leaves randomPoint just above the running
        // sum.
        return availableNodes.Last();
    }

    /// <summary>
    /// Constructs the boost path starting just ahead of <paramref name="level"/>'s position
    /// and continuing until the end platform's height reaches startY + targetHeight.
    /// Each node spawns its own geometry and parents its items inside
    /// its own root object.
    /// </summary>
    public void Generate(M_Level level)
    {
        if (!initialized)
            Init();

        if (level == null
            || availableNodes.Count == 0
            || gravity <= 0f
            || playerMass <= 0f)
            return;

        var pathStart = level.transform.position + Vector3.up * startPosVerticalOffset + Vector3.forward * startPosForwardOffset;
        // The target is relative to the path start, not absolute: a start at y 10 with
        // targetHeight 400 ends at y 410 or above.
        float finalY = pathStart.y + targetHeight;

        var nodes = new List<BoostNodeData>();
        var ownedItems = new List<ItemDef>();

        // ---- 1. Starting node ----
        var startNode = new BoostNodeData
        {
            NodeType = GetRandomNode(),
            Position = pathStart,
            Rotation = Quaternion.identity,
            ParentName = boostPlatformName
        };
        // Start-node items count as owned from the first jump.
        startNode.ProvidedItems = startNode.NodeType.GenerateItems();
        nodes.Add(startNode);
        ownedItems.AddRange(startNode.ProvidedItems);

        // ---- 2. Iterate until target height reached ---
        float currentAngle = UnityEngine.Random.Range(0f, 360f);
        var current = startNode;

        while (nodes.Count < hardNodeCap && current.Position.y < finalY)
        {
            // 1. Decide which items the player holds back from throwing this jump.
            var excluded = RollExcludedItems(ownedItems);
            //    Subtract the excluded items, then pick up to maxItemsPerJump
            //    from what remains; this jump's launch speed derives from them.
            var itemsUsed = SelectUsableItems(ownedItems, excluded);
            float launchSpeed = ComputeLaunchSpeed(itemsUsed);

            // 2. One launch angle splits the launch speed into its horizontal and
            //    vertical parts. Vertical rise is bounded by the vertical speed, so the
            //    arc height itself is a random fraction of that maximum.
            float launchAngle = UnityEngine.Random.Range(45f, 70f) * Mathf.Deg2Rad;
            float horzSpeed = launchSpeed * Mathf.Cos(launchAngle);
            float vertSpeed = launchSpeed * Mathf.Sin(launchAngle);
            float maxVertRise = vertSpeed * vertSpeed / (2f * gravity);
            float arcHeight = UnityEngine.Random.Range(0.55f, 0.85f) * maxVertRise;
            // The 1-unit floor keeps each step climbing even when the launch speed is very small.
            if (arcHeight < 1f) arcHeight = 1f;

            // 3. Horizontal travel is whatever the remaining arc time and speed allow.
            float disc = vertSpeed * vertSpeed - 2f * gravity * arcHeight;
            // Clamped because the 1-unit floor may exceed the vertical speed's reach, which would
            // make the square root NaN.
            if (disc < 0f) disc = 0f;

            // Time until the arc has risen and fallen back to arcHeight on the way down, the
            // larger root of the height equation.
            float arcTime = (vertSpeed + Mathf.Sqrt(disc)) / gravity;
            float horzDist = horzSpeed * arcTime;
            // Keeps platforms at least 3 units apart horizontally so consecutive platforms do not
            // overlap.
            if (horzDist < 3f) horzDist = 3f;
            currentAngle += UnityEngine.Random.Range(-30f, 30f);
            float rad = currentAngle * Mathf.Deg2Rad;
            var delta = new Vector3(Mathf.Cos(rad) * horzDist, arcHeight, Mathf.Sin(rad) * horzDist);
            var nextPos = current.GetExitPoint() + delta;

            var next = new BoostNodeData
            {
                NodeType = GetRandomNode(),
                Position = nextPos,
                Rotation = Quaternion.Euler(0f, currentAngle, 0f),
                ParentName = boostPlatformName
            };
            next.ProvidedItems = next.NodeType.GenerateItems();

            // 4. Remove only the items actually thrown, then add this
            //    node's pickups. Holdback items stay in inventory.
            foreach (var item in itemsUsed)
                ownedItems.Remove(item);
            ownedItems.AddRange(next.ProvidedItems);

            // 5. Enforce inventory cap - oldest items fall out when the player is full
            int cap = Mathf.Max(0, maxInventorySize);
            if (ownedItems.Count > cap)
                ownedItems.RemoveRange(0, ownedItems.Count - cap);

            current.PathNext = next;
            next.PathPrev = current;

            nodes.Add(next);
            current = next;
        }

        // ---- 3. Spawn all nodes ----
        foreach (var data in nodes)
        {
            // Spawning happens after the whole path is planned, so geometry is created only for
            // nodes that passed the height and cap checks.
            data.NodeType.Spawn(data, level);
        }

        // ---- 4. Spawn the win button above the final platform ----
        CreateWinButton(current.Position, level);
    }

    /// <summary>
    /// Launch speed for a jump: the base jump force plus the impulse the thrown
    /// items add over one physics step.
    /// </summary>
    private float ComputeLaunchSpeed(List<ItemDef> items)
    {
        float totalForce = items.Sum(i => i.Force);
        float impulse = totalForce / playerMass * fixedDeltaTime;
        return baseJumpForce + impulse;
    }

    /// <summary>
    /// Random-count exclusions: from <c>minExcludedItems</c> up to, but not
    /// including, <c>maxExcludedItems</c> (capped by how many items the player
    /// owns), sampled without replacement via an ordered-shuffle pick. No rarity
    /// weighting - may include the same items on successive calls.
    /// </summary>
    private List<ItemDef> RollExcludedItems(List<ItemDef> pool)
    {
        // Ordering by fresh GUIDs gives a random permutation without using Unity's random state.
        var shuffled = pool.OrderBy(x => Guid.NewGuid()).ToList();
        int pull = Mathf.Min(
            UnityEngine.Random.Range(minExcludedItems, maxExcludedItems),
            shuffled.Count);
        return shuffled.Take(pull).ToList();
    }

    /// <summary>
    /// The actual subset of the player's inventory thrown this jump - everything
    /// they own, minus holdbacks, capped at <c>maxItemsPerJump</c>.
    /// </summary>
    private List<ItemDef> SelectUsableItems(List<ItemDef> pool, List<ItemDef> excluded)
    {
        var items = new List<ItemDef>();
        int groundedThrown = 0;

        foreach (var item in pool)
        {
            if (items.Count >= maxItemsPerJump)
                break;

            // Matches by reference, because RollExcludedItems returns elements of the same pool.
            if (excluded.Contains(item))
                continue;

            if (item.IsGrounded)
            {
                if (groundedThrown >= maxGroundedItemsPerJump)
                    continue;
                groundedThrown++;
            }

            items.Add(item);
        }

        return items;
    }

    // ========== Win condition ==========

    /// <summary>
    /// Spawns a tilted button above the final platform, tagged as a handhold;
    /// activating it wins the game.
    /// </summary>
    private void CreateWinButton(Vector3 position, M_Level level)
    {
        var button = GameObject.CreatePrimitive(PrimitiveType.Cube);
        button.transform.SetParent(level.transform);
        button.transform.position = position + new Vector3(0f, winButtonVerticalOffset, 0f);
        // Euler angles are applied in Unity's Z, X, Y order.
        button.transform.rotation = Quaternion.Euler(winButtonRotationDeg, 0f, winButtonRotationDeg); // Pseudo-standing upright

        var renderer = button.GetComponent<MeshRenderer>();
        // Shader.Find returns null if the named shader is not included in the build.
        var mat = new Material(Shader.Find(unlitColorShader));
        mat.color = Color.white;
        renderer.material = mat;

        var handhold = button.AddComponent<CL_Handhold>();
        handhold.activeEvent = new UnityEvent();
        handhold.activeEvent.AddListener(() =>
        {
            CL_GameManager.gMan.Win();
        });

        var tagger = handhold.GetComponent<ObjectTagger>()
                        ?? handhold.gameObject.AddComponent<ObjectTagger>();
        tagger.AddTag(tagHandhold);
    }
}
