// Stand-in for the game's own assembly: characters, items, combat, status effects and HUDs (global namespace).
// A plain game that lets the mod's code run.
using System;
using UnityEngine;

public class Character : MonoBehaviour { }
public class Humanoid : Character { }
public class Player : Humanoid { }
public class ItemDrop : MonoBehaviour { }
public class CharacterAnimEvent : MonoBehaviour { }
public class Skills : MonoBehaviour { }
public class InventoryGui : MonoBehaviour { }
public class InventoryGrid : MonoBehaviour { }
public class Game : MonoBehaviour { }
public class GameCamera : MonoBehaviour { }
public class Hud : MonoBehaviour { }
public class MessageHud : MonoBehaviour { }
public class EnemyHud : MonoBehaviour { }
public class DamageText : MonoBehaviour { }
public class BaseAI : MonoBehaviour { }
public class MonsterAI : BaseAI { }
public class AnimalAI : BaseAI { }
public class Tameable : MonoBehaviour { }
public class Procreation : MonoBehaviour { }
public class Growup : MonoBehaviour { }
public class EggGrow : MonoBehaviour { }
public class CharacterDrop : MonoBehaviour { }
public class Sadle : MonoBehaviour { }
public class Valkyrie : MonoBehaviour { }
public class Projectile : MonoBehaviour { }
public class VisEquipment : MonoBehaviour { }
public class FootStep : MonoBehaviour { }
public class MeleeWeaponTrail : MonoBehaviour { }
public class PlayerController : MonoBehaviour { }
public class StatusEffect : ScriptableObject { }
public class SE_Stats : StatusEffect { }
public class HitData { }
public class Attack { }
public class SEMan { }
public class Inventory { }
public class Localization { }
public class EffectList { }
public class DropTable { }
public class PlayerProfile { }
public enum PlayerStatType { }
