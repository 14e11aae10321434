// Stand-in for the game's own assembly: network, world objects, pieces, object database, console and menus
// (global namespace). A plain game that lets the mod's code run.
using System;
using UnityEngine;

public class ObjectDB : MonoBehaviour { }
public class Piece : MonoBehaviour { }
public class PieceTable : MonoBehaviour { }
public class CraftingStation : MonoBehaviour { }
public class StationExtension : MonoBehaviour { }
public class ZNet : MonoBehaviour { }
public class ZNetView : MonoBehaviour { }
public class ZNetScene : MonoBehaviour { }
public class ZSFX : MonoBehaviour { }
public class ZSyncAnimation : MonoBehaviour { }
public class Minimap : MonoBehaviour { }
public class Terminal : MonoBehaviour { }
public class Chat : Terminal { }
public class Console : Terminal { }
public class FejdStartup : MonoBehaviour { }
public class Menu : MonoBehaviour { }
public class UnifiedPopup : MonoBehaviour { }
public class TextInput : MonoBehaviour { }
public class Heightmap : MonoBehaviour { }
public class ZoneSystem : MonoBehaviour { }
public class Location : MonoBehaviour { }
public class DungeonGenerator : MonoBehaviour { }
public class DungeonDB : MonoBehaviour { }
public class Container : MonoBehaviour { }
public class Pickable : MonoBehaviour { }
public class Plant : MonoBehaviour { }
public class Beehive : MonoBehaviour { }
public class Fermenter : MonoBehaviour { }
public class Smelter : MonoBehaviour { }
public class CookingStation : MonoBehaviour { }
public class Feast : MonoBehaviour { }
public class Fish : MonoBehaviour { }
public class FishingFloat : MonoBehaviour { }
public class Trader : MonoBehaviour { }
public class StoreGui : MonoBehaviour { }
public class TeleportWorld : MonoBehaviour { }
public class Teleport : MonoBehaviour { }
public class Ship : MonoBehaviour { }
public class Vagon : MonoBehaviour { }
public class Vegvisir : MonoBehaviour { }
public class TombStone : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class TreeBase : MonoBehaviour { }
public class TreeLog : MonoBehaviour { }
public class Destructible : MonoBehaviour { }
public class Settings : MonoBehaviour { }
public class ServerOptionsGUI : MonoBehaviour { }
public class GrapplingPoint : MonoBehaviour { }
public class Recipe : ScriptableObject { }
public class ZDO { }
public class ZDOMan { }
public class ZPackage { }
public class ZRoutedRpc { }
public class ZRpc { }
public class ZNetPeer { }
public class ZInput { }
public class WorldGenerator { }
public struct ZDOID { }
public static class ZDOVars { }
public static class SaveSystem { }
public static class StringExtensionMethods { }
public enum GlobalKeys { }
public enum SaveDataType { }
public interface Interactable { }
public interface Hoverable { }
public interface TextReceiver { }
public interface IDestructible { }
