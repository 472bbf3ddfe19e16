// Stand-in only: the blank game content the Prototype course and the wishbone look up by name.
using UnityEngine;

namespace StandIn
{
    public static partial class Placeholders
    {
        /// <summary>In the base database, the item Item_Artifact_Remote (its hand item with a sprite and a view sway) and the
        /// denizen Denizen_Barnacle_Small (its geo and one tongue); and the remote's handhold Item_Artifact_Remote_Handhold,
        /// with a two-hand jump boost (10, FOV 1), a timer, a timed destroy, a mesh and particles.</summary>
        public static void AddPrototypeContent()
        {
            WKAssetDatabase database = CL_AssetManager.GetBaseAssetDatabase();
            var remoteHand = Prefab("HandItem_Artifact_Remote", typeof(HandItem), typeof(SpriteRenderer), typeof(ViewSway)).GetComponent<HandItem>();
            database.itemPrefabs.Add(ItemPrefab("Item_Artifact_Remote", remoteHand));
            var handhold = Prefab("Item_Artifact_Remote_Handhold", typeof(CL_Handhold), typeof(UT_Timer), typeof(UT_DestroyAfterTime), typeof(MeshRenderer)).GetComponent<CL_Handhold>();
            handhold.modules.Add(new HandholdModule_JumpBoost { jumpBoost = 10f, fovAdjust = 1f, doubleHandBoost = true });
            Child<ParticleSystemRenderer>(handhold, "Particles").gameObject.AddComponent<ParticleSystem>();
            var barnacle = Prefab("Denizen_Barnacle_Small", typeof(DEN_Barnacle), typeof(SkinnedMeshRenderer), typeof(Animator)).GetComponent<DEN_Barnacle>();
            barnacle.geo = Child<Transform>(barnacle, "Geo");
            barnacle.tongueInterface = new Barnacle_Tongue_Interface_Module_Basic { tongues = { new Barnacle_Tongue_Basic { tongue = Child<Transform>(barnacle, "Barnacle_Tongue_0") } } };
            database.entityPrefabs.Add(barnacle.gameObject);
            CL_AssetManager.RefreshDatabaseList();
        }
    }
}
