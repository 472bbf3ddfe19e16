/*
 * Supplies fallback perk sprites and a small registry that turns lists of perks into asset
 * databases. PerkFallbackSprites builds each of its three sprites on first access and caches it,
 * drawing a two-tone cell pattern that depends only on texture size and cell counts. PerkRegistry
 * collects perks per mod id; Inject builds a WKAssetDatabase from one list, stamps the spawn pool
 * and tag onto every perk in it, and adds the database to the asset manager.
 */
using UnityEngine;
using System.Collections.Generic;

namespace WelveRelTrue
{
    public static class PerkFallbackSprites
    {
        static Sprite icon;
        static Sprite card;
        static Sprite frame;

        /// <summary>
        /// The ??= operator builds each sprite on its first read and returns the cached sprite
        /// afterwards.
        /// </summary>
        public static Sprite Icon => icon ??= Create(32, 32, 6, 6);
        public static Sprite Card => card ??= Create(64, 128, 9, 18);
        public static Sprite Frame => frame ??= Create(64, 128, 12, 24);

        static Sprite Create(int width, int height, int cellsX, int cellsY)
        {
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            Color32[] pixels = new Color32[width * height];

            for(int y = 0; y < height; y++)
            {
                for(int x = 0; x < width; x++)
                {
                    // Maps the pixel to its cell; for the 32-wide icon with 6 cells, x = 20 gives
                    // 20 * 6 / 32 = 3.
                    int cell_x = x * cellsX / width;
                    int cell_y = y * cellsY / height;
                    float best = float.MaxValue;
                    int feature = 0;

                    // Searches the 3x3 block of cells around the pixel, each holding one feature
                    // point, and keeps the hash of the nearest point, which gives a Voronoi-style
                    // patchwork.
                    for(int oy = -1; oy <= 1; oy++)
                    {
                        for(int ox = -1; ox <= 1; ox++)
                        {
                            int neighbor_x = cell_x + ox;
                            int neighbor_y = cell_y + oy;
                            // The hash mixes the neighbor cell with the texture size, so a given
                            // size always yields the same pattern, and cells at -1 beyond the edge
                            // still get a point.
                            int hash = neighbor_x * 73856093 ^ neighbor_y * 19349663 ^
                                width * 83492791 ^ height * 15485863;
                            // The low byte of the hash places the point inside its cell
                            // horizontally and the next byte places it vertically, in 256 steps
                            // offset by half a step.
                            float feature_x = (neighbor_x + ((hash & 255) + .5f) / 256f) *
                                width / cellsX;
                            float feature_y = (neighbor_y + (((hash >> 8) & 255) + .5f) / 256f) *
                                height / cellsY;
                            float distance = (x - feature_x) * (x - feature_x) +
                                (y - feature_y) * (y - feature_y);
                            if(distance < best)
                            {
                                best = distance;
                                feature = hash;
                            }
                        }
                    }

                    // Bit 16 of the nearest point's hash picks grey or black, so every pixel
                    // nearest to one point gets one color.
                    pixels[y * width + x] = (feature & (1 << 16)) == 0 ?
                        new Color32(128, 128, 128, 255) :
                        new Color32(0, 0, 0, 255);
                }
            }

            texture.SetPixels32(pixels);
            // The second argument releases the CPU copy of the pixels, so the texture can't be
            // read back afterwards.
            texture.Apply(false, true);
            return Sprite.Create(texture, new Rect(0f, 0f, width, height), new Vector2(.5f, .5f), 100f);
        }
    }

    // Perk registration.
    public static class PerkRegistry
    {
        static readonly Dictionary<string, List<Perk>> Registry = new();

        /// <summary>Record a perk under a mod-defined id.</summary>
        public static void Register(string modId, Perk perk)
        {
            if(string.IsNullOrEmpty(modId) || perk == null) return;
            // Lists are created on demand per mod id, and a perk already in the list is not added
            // again.
            if(!Registry.TryGetValue(modId, out List<Perk> list)) Registry.Add(modId, list = new List<Perk>());
            if(!list.Contains(perk)) list.Add(perk);
        }

        public static IReadOnlyList<Perk> Get(string modId)
        {
            // Returns the live list for a known id, or a fresh empty list otherwise.
            return Registry.TryGetValue(modId, out List<Perk> list) ? list : new List<Perk>();
        }

        // Builds (but does not add) a WKAssetDatabase full of this mod's registered perks.
        public static WKAssetDatabase CreateDatabase(string modId, string databaseId, Perk.PerkPool pool = Perk.PerkPool.Universal, string tag = "mortar")
        {
            if(!Registry.TryGetValue(modId, out List<Perk> list) || list.Count == 0) return null;

            WKAssetDatabase db = ScriptableObject.CreateInstance<WKAssetDatabase>();
            db.id = databaseId;
            foreach(Perk perk in list)
            {
                // The perks themselves are changed, so a perk in two lists ends with the pool of
                // whichever database was built last, while its tags collect from both.
                perk.spawnPool = pool;
                perk.tags ??= new List<string>();
                if(!string.IsNullOrEmpty(tag) && !perk.tags.Contains(tag)) perk.tags.Add(tag);
            }
            db.perkAssets.AddRange(list);
            return db;
        }

        public static bool Inject(string modId, string databaseId, Perk.PerkPool pool = Perk.PerkPool.Universal, string tag = "mortar")
        {
            WKAssetDatabase db = CreateDatabase(modId, databaseId, pool, tag);
            if(db == null) return false;
            CL_AssetManager.AddNewDatabase(db.id, db);
            return true;
        }
    }

}
