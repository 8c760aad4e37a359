// Stand-in for the game: builds a small, ready world (Jill at full health, a few inventory items,
// three enemies, a camera, filters, costumes), registers its singletons with the REFramework.NET
// stand-in, runs the game's side of each frame and describes the world's state in one line.
using offline;
using offline.gamemastering;
using REFrameworkNET;

namespace RE3
{
    public class GameWorld
    {
        private const int KeyW = 0x57, KeyS = 0x53;

        public PlayerManager PlayerManager { get; } = new();
        public MainFlowManager MainFlow { get; } = new();
        public offline.gui.GUIMaster GuiMaster { get; } = new();
        public InventoryManager InventoryManager { get; } = new();
        public EnemyManager EnemyManager { get; } = new();
        public via.SceneManager SceneManager { get; } = new();
        public PostEffectManager PostEffects { get; } = new();
        public CostumeManager Costumes { get; } = new() { CostumeNames = new[] { "Default", "Classic", "S.T.A.R.S." } };
        public InputUnit InputUnit { get; } = new();
        public via.vec2 PushedStick { get; set; } = via.vec2.Of(0, 1);
        public string LastInput { get; private set; } = "";

        public SurvivorCondition Condition => PlayerManager.CurrentPlayerCondition;
        public HitPointController PlayerHitPoint => Condition.HitPointController;
        public via.Transform PlayerTransform => PlayerManager.CurrentPlayer.Transform;
        public via.Transform CameraTransform => SceneManager.MainView.PrimaryCamera.GameObject.Transform;
        public Inventory Inventory => InventoryManager.CurrentInventory;

        public static GameWorld Build()
        {
            var world = new GameWorld();
            world.PlayerManager.CurrentPlayer = new via.GameObject("pl2000");
            world.PlayerManager.CurrentPlayerCondition = new SurvivorCondition(1200);
            world.SceneManager.MainView.PrimaryCamera = new via.Camera(new via.GameObject("MainCamera"));

            var slots = world.Inventory._Slots;
            slots[0].WeaponType = 1;
            slots[0].Number = 15;
            world.Inventory.MainSlot = slots[0];
            (slots[1].ItemID, slots[1].Number) = (31, 15);
            (slots[2].ItemID, slots[2].Number) = (2, 1);
            (slots[3].ItemID, slots[3].Number) = (1, 1);

            world.EnemyManager.ActiveEnemyList.Add(new EnemyController("em0000", 600));
            world.EnemyManager.ActiveEnemyList.Add(new EnemyController("em0100", 600));
            world.EnemyManager.ActiveEnemyList.Add(new EnemyController("em3000", 1000));

            foreach (var filter in new[] { "Filter_Default", "Filter_Classic", "Filter_Noir", "Filter_Vivid" })
                world.PostEffects.CustomLayer.Params.Add(new PostEffectParam(filter));

            world.Register();
            return world;
        }

        public void Register()
        {
            PluginHost.ClearSingletons();
            PluginHost.RegisterSingleton("offline.PlayerManager", PlayerManager);
            PluginHost.RegisterSingleton("offline.gamemastering.MainFlowManager", MainFlow);
            PluginHost.RegisterSingleton("offline.gui.GUIMaster", GuiMaster);
            PluginHost.RegisterSingleton("offline.gamemastering.InventoryManager", InventoryManager);
            PluginHost.RegisterSingleton("offline.EnemyManager", EnemyManager);
            PluginHost.RegisterSingleton("offline.PostEffectManager", PostEffects);
            PluginHost.RegisterSingleton("offline.CostumeManager", Costumes);
            PluginHost.RegisterSingleton("via.SceneManager", SceneManager, native: true);
        }

        /// <summary>The game's update before the plug-in's: the camera follows the player.</summary>
        public void BeginFrame()
        {
            var player = PlayerTransform.Position;
            CameraTransform.Position = via.vec3.Of(player.x, player.y + 1.6f, player.z - 2f);
        }

        /// <summary>The game's input polls, through the hooks: W held and the stick pushed, the stick read twice.</summary>
        public void PollInput()
        {
            MergeDevice.HeldKeys.Clear();
            MergeDevice.HeldKeys.Add(KeyW);
            MergeDevice.AxisL = PushedStick;
            InputUnit.LStick.Axis = PushedStick;
            var keys = (MergeDevice.getKey(KeyW) ? "W" : "") + (MergeDevice.getKey(KeyS) ? "S" : "");
            var stick = InputUnit.ReadLStick();
            LastInput = $"W held->{keys} stick {PushedStick}->{MergeDevice.getAxisRaw_L()} lstick->{stick.Axis} again->{InputUnit.ReadLStick().Axis} axis->{stick.ReadAxis()}";
        }

        public string Summary()
        {
            var hp = PlayerHitPoint;
            var uv = Condition.UserVariablesUpdater;
            var enemies = string.Join(", ", EnemyManager.ActiveEnemyList.Select(e =>
                $"{e.GameObject.Name} {e.HitPoint.CurrentHitPoint}hp x{e.GameObject.Transform.LocalScale.x:0.##} speed{((via.motion.Motion)e.GameObject.Components[0]).SecondaryPlaySpeed:0.##}"));
            return $"hp {hp.CurrentHitPoint}/{hp.DefaultHitPoint}{(hp.IsDead ? " dead" : "")} poison={Condition.IsPoison} doping={Condition.DopingTimer:0.#} burn={uv.Burn}"
                + $" | slots {string.Join(" ", Inventory._Slots)} main={Inventory.MainSlot?.ToString() ?? "none"}"
                + $" | enemies {enemies}"
                + $" | player x{PlayerTransform.LocalScale.x:0.##} camera y {CameraTransform.Position.y:0.##}"
                + $" | filter {PostEffects.CustomLayer.Applied?.Name ?? "none"} | costume {Costumes.getCostumeName(Costumes.CurrentCostumeID)}"
                + $" | input {LastInput}";
        }
    }
}
