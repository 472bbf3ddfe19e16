// Stand-in only: makes the blank placeholder content that the game would load (item prefabs, levels,
// the player...), with the names and child objects the plug-in looks up. The example and the tests share it.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace StandIn
{
    public static partial class Placeholders
    {
        /// <summary>The game's own layers, from its project settings.</summary>
        static Placeholders()
        {
            Layers.Define(8, "Inventory");
            Layers.Define(9, "Scanner");
        }

        /// <summary>A gamemode with these settings in its list, made the current one by a new game manager.</summary>
        public static M_Gamemode AddGamemode(string name, params string[] settingIds)
        {
            var mode = ScriptableObject.CreateInstance<M_Gamemode>();
            mode.name = mode.gamemodeName = name;
            foreach (string id in settingIds)
            {
                var setting = ScriptableObject.CreateInstance<GamemodeSetting>();
                setting.name = setting.id = setting.title = id;
                mode.gamemodeSettings.Add(setting);
            }
            new GameObject("CL_GameManager").AddComponent<CL_GameManager>().gamemode = mode;
            return mode;
        }

        /// <summary>The gamemode screen's panel on the game's canvas (whose title text has the game's font), with its settings
        /// list and the row prefab it fills the list with.</summary>
        public static UI_GamemodeScreen_Panel AddGamemodePanel()
        {
            var canvas = new GameObject("Canvas", typeof(RectTransform)).AddComponent<Canvas>();
            Child<TMPro.TMP_Text>(canvas, "Title").font = new TMPro.TMP_FontAsset { name = "Game Font", material = new Material(new Shader("TextMeshPro/Distance Field", "_FaceColor")) };
            var row = Prefab("UI_GamemodeSetting", typeof(UI_GamemodeSetting)).GetComponent<UI_GamemodeSetting>();
            row.toggle = Child<Toggle>(row, "Toggle");
            row.titleText = Child<Text>(row, "Title");
            row.descriptionText = Child<Text>(row, "Description");
            var panel = Child<UI_GamemodeScreen_Panel>(canvas, "UI_GamemodeScreen_Panel");
            panel.settingRoot = new GameObject("Settings").transform;
            panel.settingRoot.SetParent(panel.transform, false);
            panel.settingAsset = row;
            return panel;
        }

        /// <summary>The asset manager, whose base database holds the item prefabs Item_Rubble (with a shooting
        /// hand item), Item_10mm_Ammo, Item_Piton (a piton hand placing Handhold_Piton), Item_Rebar, Item_RebarRope,
        /// Denizen_SlugGrub, Item_Hammer, Item_Beans_Eaten, Item_Artifact_Craftcube (a crafter hand with its Hand_Background, Hand_Foreground
        /// and Item_Cube_Root sprites), Item_Injector (a buff hand), Item_Food_Bar (a food hand with a buff), Item_BlinkEye,
        /// Item_Trinket_Nugget (a trinket, with a plain hand) and Item_Note_01 (a note hand), the prop Prop_Crate_Small_01
        /// (its renderer's shader has a colour), the denizen DEN_RatKing (tagged, with a damage trigger) and the Climber
        /// perks (three standard, one experimental); and the harpoon projectile prefab.</summary>
        public static CL_AssetManager AddAssetManager()
        {
            Prefab("Projectile_Harpoon", typeof(Projectile), typeof(Renderer));
            var hand = Prefab("HandItem_Rubble", typeof(HandItem_Shoot)).GetComponent<HandItem_Shoot>();
            hand.projectile = Prefab("Projectile_Rubble", typeof(Projectile), typeof(Renderer));
            hand.shootSpeed = 20f;
            var database = ScriptableObject.CreateInstance<WKAssetDatabase>();
            database.itemPrefabs.Add(ItemPrefab("Item_Rubble", hand));
            foreach (string id in new[] { "Item_10mm_Ammo", "Item_Rebar", "Item_RebarRope", "Denizen_SlugGrub", "Item_Hammer", "Item_Beans_Eaten" })
                database.itemPrefabs.Add(ItemPrefab(id, null));
            var piton = Prefab("HandItem_Piton", typeof(HandItem_Piton)).GetComponent<HandItem_Piton>();
            piton.pitonWorldObject = Prefab("Handhold_Piton", typeof(CL_Handhold), typeof(BoxCollider));
            piton.pitonWorldObject.GetComponent<CL_Handhold>().hammerEvent = new UnityEngine.Events.UnityEvent();
            database.itemPrefabs.Add(ItemPrefab("Item_Piton", piton));
            var crafter = Prefab("HandItem_Craftcube", typeof(HandItem_Crafter)).GetComponent<HandItem_Crafter>();
            foreach (string part in new[] { "Hand_Background", "Hand_Foreground" }) Child<SpriteRenderer>(crafter, part).gameObject.AddComponent<Hand_SpriteController>();
            Child<SpriteRenderer>(crafter, "Item_Cube_Root");
            database.itemPrefabs.Add(ItemPrefab("Item_Artifact_Craftcube", crafter));
            var injector = Prefab("HandItem_Injector", typeof(HandItem_Buff)).GetComponent<HandItem_Buff>();
            injector.buff = TimedBuff("Item_Injector", "addStamina", 1f);
            database.itemPrefabs.Add(ItemPrefab("Item_Injector", injector));
            var food = Prefab("HandItem_Food_Bar", typeof(HandItem_Food)).GetComponent<HandItem_Food>();
            food.buff = TimedBuff("Item_Food_Bar", "addClimb", 0.2f);
            food.useBuff = true;
            food.gripAmountAdded = 0.5f;
            database.itemPrefabs.Add(ItemPrefab("Item_Food_Bar", food));
            var blinkEye = Prefab("HandItem_BlinkEye", typeof(HandItem_BlinkEye)).GetComponent<HandItem_BlinkEye>();
            blinkEye.blinkDistance = 10f;
            database.itemPrefabs.Add(ItemPrefab("Item_BlinkEye", blinkEye));
            GameObject nugget = ItemPrefab("Item_Trinket_Nugget", Prefab("HandItem_Nugget", typeof(HandItem)).GetComponent<HandItem>());
            nugget.GetComponent<Item_Object>().itemData.itemTag = "Trinket";
            database.itemPrefabs.Add(nugget);
            database.itemPrefabs.Add(ItemPrefab("Item_Note_01", Prefab("HandItem_Note", typeof(HandItem_Note)).GetComponent<HandItem>()));
            var crate = Prefab("Prop_Crate_Small_01", typeof(CL_Prop), typeof(BoxCollider), typeof(MeshRenderer));
            crate.GetComponent<MeshRenderer>().sharedMaterial = new Material(new Shader("Prop", "_Color", "_MainTex"));
            database.entityPrefabs.Add(crate);
            var ratKing = Prefab("DEN_RatKing", typeof(GameEntity), typeof(ObjectTagger));
            Child<UT_DamageTrigger>(ratKing.transform, "Damage_Trigger").damage = 10f;
            database.entityPrefabs.Add(ratKing);
            foreach (string id in new[] { "climber_perk_1", "climber_perk_2", "climber_perk_3", "climber_experimental_perk" })
            {
                var perk = ScriptableObject.CreateInstance<Perk>();
                perk.name = perk.id = perk.title = id;
                perk.spawnPool = id.Contains("experimental") ? Perk.PerkPool.Experimental : Perk.PerkPool.Standard;
                perk.tags.Add(id.Contains("experimental") ? "experimental" : "standard");
                database.perkAssets.Add(perk);
            }
            var go = new GameObject("CL_AssetManager");
            go.SetActive(false);
            var manager = go.AddComponent<CL_AssetManager>();
            manager.baseDatabase = database;
            go.SetActive(true);
            return manager;
        }

        /// <summary>The endless content in the base database: the gamemode GM_Endless_Silos (with its win screen) over the
        /// regions Region_Silos_Endless and Region_Pipeworks_Endless, the Silos rest room region Region_Silos_Saferoom_Endless and the
        /// Body Cavity's Region_Habitation_BodyCavity, each region a start, a middle and an end group of one subregion of one level
        /// prefab; and the game's initializer, not yet awake, holding the database.</summary>
        public static CL_Initializer AddEndlessContent()
        {
            WKAssetDatabase database = CL_AssetManager.GetBaseAssetDatabase();
            var endless = ScriptableObject.CreateInstance<M_Gamemode>();
            endless.name = "GM_Endless_Silos";
            endless.gamemodeName = "Endless";
            endless.winScreen = new GameObject("Win Screen").AddComponent<UI_ScoreScreen>();
            endless.winScreen.tipText = Child<TMPro.TMP_Text>(endless.winScreen, "Tip");
            foreach (string id in new[] { "Silos_Endless", "Pipeworks_Endless", "Silos_Saferoom_Endless", "Habitation_BodyCavity" })
            {
                var level = Prefab("M_" + id + "_01", typeof(M_Level)).GetComponent<M_Level>();
                level.levelName = level.name;
                level.levelEntrance = Child<Transform>(level, "Entrance");
                level.levelExit = Child<Transform>(level, "Exit");
                level.levelExit.localPosition = new Vector3(0f, 10f, 0f);
                var subregion = ScriptableObject.CreateInstance<M_Subregion>();
                subregion.name = subregion.subregionName = id + "_Subregion";
                subregion.levelGroups.Add(new M_Subregion.LevelGroup { name = id, length = 1, levelReferences = { M_Level.LevelAssetHolder.GetNewHolderFromLevel(level) } });
                var region = ScriptableObject.CreateInstance<M_Region>();
                region.name = "Region_" + id;
                region.regionName = id;
                foreach (string part in new[] { "Start", "Middle", "End" })
                    region.subregionGroups.Add(new M_Region.SubregionGroup { name = id + "_" + part, subregions = { subregion } });
                database.regionAssets.Add(region);
                database.subRegionAssets.Add(subregion);
                if (id.EndsWith("_Endless")) endless.regions.Add(region);
            }
            database.gamemodeAssets.Add(endless);
            var go = new GameObject("CL_Initializer");
            go.SetActive(false);
            go.AddComponent<CL_Initializer>().baseDatabase = database;
            return go.GetComponent<CL_Initializer>();
        }

        /// <summary>The play pane: its tabs (a tab group) and, three levels under it, the endless variant tab whose content
        /// (with a size fitter) holds the Endless Superstructure gamemode button (a capsule, with its title and art).</summary>
        public static UI_PlayPane AddPlayPane()
        {
            var pane = new GameObject("Play Pane").AddComponent<UI_PlayPane>();
            Child<UI_TabGroup>(pane, "Tabs");
            Transform view = Child<RectTransform>(pane, "Scroll View");
            Transform variant = Child<RectTransform>(view, "Play Pane - Scroll View Tab - Endless Variant");
            Transform content = Child<ContentSizeFitter>(Child<RectTransform>(variant, "Viewport"), "Content").transform;
            var button = Child<UI_Gamemode_Button>(content, "Mode Selection Button - Endless Superstructure");
            button.gameObject.AddComponent<Button>();
            button.gameObject.AddComponent<UI_CapsuleButton>();
            Child<TMPro.TMP_Text>(button, "Title");
            Child<Image>(button, "Art");
            return pane;
        }

        /// <summary>A buff that lasts its full time (1) and wears off over 40 s, with one buff of this amount.</summary>
        static BuffContainer TimedBuff(string id, string buffId, float amount) => new BuffContainer
        {
            id = id, buffTime = 1f, loseRate = 0.025f, loseOverTime = true,
            buffs = { new BuffContainer.Buff { id = buffId, amount = amount, maxAmount = amount } },
        };

        /// <summary>The inventory, with the root its bag items are held under and the player's hands.</summary>
        public static Inventory AddInventory()
        {
            var inventory = new GameObject("Inventory").AddComponent<Inventory>();
            inventory.itemRoot = new GameObject("Item_Root").transform;
            inventory.itemRoot.SetParent(inventory.transform, false);
            LinkHands(inventory, ENT_Player.GetPlayer());
            return inventory;
        }

        /// <summary>An item of a registered prefab, lying in the world.</summary>
        public static Item SpawnItem(string prefabName)
        {
            Item_Object prefab = CL_AssetManager.GetItemObjectPrefab(prefabName);
            Item item = prefab.itemData.GetClone(prefab.itemData);
            item.GetDropObject(true).gameObject.SetActive(true);
            return item;
        }

        static GameObject ItemPrefab(string id, HandItem hand)
        {
            var obj = Prefab(id, typeof(Item_Object), typeof(Rigidbody), typeof(Renderer)).GetComponent<Item_Object>();
            obj.itemData = new Item { prefabName = id, itemName = id, inventoryScale = 1f, handItemAsset = hand };
            obj.itemData.SetItemAsset(obj);
            return obj.gameObject;
        }

        static GameObject Prefab(string name, params Type[] components)
        {
            GameObject prefab = Engine.MarkAsset(new GameObject(name));
            foreach (Type type in components) prefab.AddComponent(type);
            return prefab;
        }

        static T Child<T>(Component parent, string name) where T : Component
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            return child.AddComponent<T>();
        }

        /// <summary>A spawned level at the given rotation, with "Entrance" and "Exit" children (the exit turned by exitRotation).</summary>
        public static M_Level Level(string levelName, Quaternion rotation, Quaternion exitRotation)
        {
            var level = new GameObject(levelName).AddComponent<M_Level>();
            level.levelName = levelName;
            level.transform.rotation = rotation;
            level.levelEntrance = new GameObject("Entrance").transform;
            level.levelEntrance.SetParent(level.transform, false);
            level.levelExit = new GameObject("Exit").transform;
            level.levelExit.SetParent(level.transform, false);
            level.levelExit.localRotation = exitRotation;
            return level;
        }

        /// <summary>The game manager with its stat manager and score screen.</summary>
        public static CL_GameManager GameManager()
        {
            var gameManager = new GameObject("GameManager").AddComponent<CL_GameManager>();
            gameManager.statManager = gameManager.gameObject.AddComponent<StatManager>();
            gameManager.statManager.scoreScreen = gameManager.gameObject.AddComponent<UI_ScoreScreen>();
            return gameManager;
        }

        /// <summary>The player in the scene: a CharacterController, two hands (0 left, 1 right, the inventory's hands) and a
        /// camera looking forward; each hand's model sits under the camera with its background and foreground sprites.</summary>
        public static ENT_Player Player()
        {
            var body = new GameObject("Player");
            body.AddComponent<CharacterController>();
            var player = body.AddComponent<ENT_Player>();
            var view = new GameObject("Main Camera");
            view.transform.SetParent(body.transform, false);
            player.cam = view.AddComponent<Camera>();
            foreach (ENT_Player.Hand hand in player.hands)
            {
                hand.handModel = new GameObject(hand.id == 0 ? "Hand_Left" : "Hand_Right").transform;
                hand.handModel.SetParent(view.transform, false);
                hand.handSprite = Child<SpriteRenderer>(hand.handModel, "Hand_Sprite");
                hand.handForegroundSprite = Child<SpriteRenderer>(hand.handModel, "Hand_Foreground_Sprite");
            }
            LinkHands(Inventory.instance, player);
            return player;
        }

        /// <summary>The player's hands are the inventory's hands.</summary>
        static void LinkHands(Inventory inventory, ENT_Player player)
        {
            if (inventory == null || player == null) return;
            inventory.itemHands.Clear();
            foreach (ENT_Player.Hand hand in player.hands) inventory.itemHands.Add(hand.inventoryHand);
        }

        /// <summary>A hand item of type T as the game sets it in a hand: an animator and an item with these data strings.</summary>
        public static T HandItem<T>(ENT_Player.Hand hand, params string[] data) where T : HandItem
        {
            var model = new GameObject(typeof(T).Name);
            var handItem = model.AddComponent<T>();
            handItem.anim = model.AddComponent<Animator>();
            handItem.hand = hand;
            handItem.item = new Item { data = new List<string>(data) };
            return handItem;
        }

        /// <summary>A wide box floor whose top is at this height.</summary>
        public static BoxCollider Floor(float top)
        {
            var floor = new GameObject("Floor").AddComponent<BoxCollider>();
            floor.size = new Vector3(100f, 1f, 100f);
            floor.transform.position = new Vector3(0f, top - 0.5f, 0f);
            return floor;
        }
    }
}
