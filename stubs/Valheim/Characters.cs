// Stand-in for the game's own assembly: characters, items, combat, status effects and HUDs (global namespace).
// A plain game that lets the mod's code run.
using System;
using UnityEngine;

public class Humanoid : Character { }
public class Player : Humanoid { }
public class Game : MonoBehaviour { }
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
public class PlayerController : MonoBehaviour { }
public class Attack { }
public class Localization { }
public class DropTable { }
public class PlayerProfile { }
public enum PlayerStatType { }
