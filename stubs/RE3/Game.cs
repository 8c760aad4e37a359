// Stand-in for the game: the offline.* managers and objects the plug-in reaches through
// REFramework.NET (player, condition, hit points, enemies, inventory, flow, GUI, post effects,
// costumes), plain classes holding the state the plug-in's calls change.
namespace offline
{
    public class HitPointController
    {
        private int _current;

        public HitPointController(int hitPoint) => _current = DefaultHitPoint = hitPoint;

        public int DefaultHitPoint { get; set; }
        public bool Invincible { get; set; }
        public bool NoDamage { get; set; }
        public bool IsDead => _current <= 0;

        public int CurrentHitPoint
        {
            get => _current;
            set => _current = Math.Max(0, value);
        }

        /// <summary>Damage is ignored while Invincible or NoDamage is set.</summary>
        public void addDamage(int damage)
        {
            if (!Invincible && !NoDamage)
                CurrentHitPoint = Math.Min(DefaultHitPoint, _current - damage);
        }

        /// <summary>A dead controller isn't revived.</summary>
        public void recovery(int amount)
        {
            if (!IsDead)
                CurrentHitPoint = Math.Min(DefaultHitPoint, _current + amount);
        }

        public void resetHitPoint(int hitPoint) => CurrentHitPoint = hitPoint;

        public void dead() => CurrentHitPoint = 0;
    }

    public class UserVariablesUpdater
    {
        public bool Fire { get; set; }
        public bool Burn { get; set; }
        public float FireSlur { get; set; }
    }

    public class SurvivorCondition
    {
        public SurvivorCondition(int hitPoint) => HitPointController = new HitPointController(hitPoint);

        public HitPointController HitPointController { get; }
        public UserVariablesUpdater UserVariablesUpdater { get; } = new();
        public bool IsEvent { get; set; }
        public bool IsHold { get; set; }
        public bool IsPoison { get; set; }
        public float PoisonTimer { get; set; }
        public float PoisonAutoRecoveryTimer { get; set; }
        public float DopingTimer { get; set; }
    }

    public class PlayerManager
    {
        public via.GameObject CurrentPlayer { get; set; }
        public SurvivorCondition CurrentPlayerCondition { get; set; }

        public void damageCurrentPlayer(int damage) => CurrentPlayerCondition?.HitPointController.addDamage(damage);
    }

    public class EnemyController
    {
        public EnemyController(string name, int hitPoint)
        {
            GameObject = new via.GameObject(name);
            GameObject.Components.Add(new via.motion.Motion());
            HitPoint = new HitPointController(hitPoint);
        }

        public via.GameObject GameObject { get; }
        public HitPointController HitPoint { get; }
    }

    /// <summary>The game's managed list of active enemies: its size is the mSize field.</summary>
    public class ActiveEnemyList : List<EnemyController>
    {
        public int mSize => Count;
    }

    public class EnemyManager
    {
        public ActiveEnemyList ActiveEnemyList { get; } = new();
    }

    public class PostEffectParam
    {
        public PostEffectParam(string name) => Name = name;

        public string Name { get; }
    }

    public class PostEffectCustomLayer
    {
        public List<PostEffectParam> Params { get; } = new();
        public PostEffectParam CurrentParam { get; set; }
        public PostEffectParam Applied { get; private set; }

        public void applyPostEffectParam(PostEffectParam param) => Applied = param;
    }

    public class PostEffectManager
    {
        public PostEffectCustomLayer CustomLayer { get; } = new();
    }

    public class CostumeManager
    {
        public string[] CostumeNames { get; set; } = Array.Empty<string>();
        public int CostumeCount => CostumeNames.Length;
        public int CurrentCostumeID { get; private set; }
        public (int Body, int Head, int Hair) Parts { get; private set; }

        /// <summary>An id the manager doesn't hold is ignored.</summary>
        public void requestCostumeChange(int costumeId)
        {
            if (costumeId >= 0 && costumeId < CostumeCount)
                CurrentCostumeID = costumeId;
        }

        public void requestPartsChange(int body, int head, int hair) => Parts = (body, head, hair);

        public string getCostumeName(int costumeId) => CostumeNames[costumeId];
    }
}

namespace offline.gamemastering
{
    public class MainFlowManager
    {
        /// <summary>6 while the game is being played.</summary>
        public int _CurrentMainState = 6;
    }

    public class InventorySlot
    {
        public int ItemID { get; set; }
        public int Number { get; set; }
        public int MaxNumber { get; set; } = 60;
        public int WeaponType { get; set; } = -1;
        public int BulletID { get; set; }
        public bool IsBlank => ItemID <= 0 && WeaponType < 0;

        public void clear()
        {
            ItemID = 0;
            Number = 0;
            WeaponType = -1;
            BulletID = 0;
        }

        public override string ToString() => IsBlank ? "-" : WeaponType >= 0 ? $"wp{WeaponType}({Number})" : $"{ItemID}x{Number}";
    }

    public class Inventory
    {
        public int _CurrentSlotSize;
        public List<InventorySlot> _Slots = new();

        public Inventory(int slotSize)
        {
            _CurrentSlotSize = slotSize;
            for (int i = 0; i < slotSize; i++)
                _Slots.Add(new InventorySlot());
        }

        public InventorySlot MainSlot { get; set; }
    }

    public class InventoryManager
    {
        public Inventory CurrentInventory { get; set; } = new(8);

        /// <summary>Puts the weapon, loaded, in the first blank slot and equips it.</summary>
        public void addAndEquipMainWeapon(int weaponType, int number, int bulletId)
        {
            var slot = CurrentInventory._Slots.FirstOrDefault(s => s.IsBlank);
            if (slot == null)
                return;
            slot.WeaponType = weaponType;
            slot.Number = number;
            slot.BulletID = bulletId;
            CurrentInventory.MainSlot = slot;
        }

        public void removeWeapon(int weaponType)
        {
            var slot = CurrentInventory._Slots.FirstOrDefault(s => s.WeaponType == weaponType);
            slot?.clear();
            if (CurrentInventory.MainSlot == slot)
                CurrentInventory.MainSlot = null;
        }
    }
}

namespace offline.gui
{
    public class GUIMaster
    {
        public bool IsOpenInventory { get; set; }
        public bool IsOpenMap { get; set; }
        public bool IsOpenPause { get; set; }
        public bool IsOpenPauseForEvent { get; set; }
    }
}
