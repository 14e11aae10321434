// Stand-in for the MagicaCloth2 cloth package. Plain: a cloth component holds its settings; there is no cloth
// simulation, so the manager's simulation and team data are absent (null) and beforeLateUpdateDelegate is called
// by the frame loop just before LateUpdate, where the package would call it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Mathematics;
using UnityEngine;

namespace MagicaCloth2
{
    public enum ClothUpdateMode { Normal = 0, Unscaled = 2 }
    public enum ClothType { MeshCloth = 0 }

    /// <summary>A cloth on a mesh or bones.</summary>
    public class MagicaCloth : MonoBehaviour
    {
        [SerializeField] private ClothSerializeData serializeData = new ClothSerializeData();
        public ClothSerializeData SerializeData => serializeData;
        /// <summary>The running cloth; none runs here.</summary>
        public ClothProcess Process => null;
        /// <summary>Tells the cloth its settings changed (nothing to rebuild here).</summary>
        public void SetParameterChange() { }
    }

    public class ClothProcess
    {
        public int TeamId { get; internal set; }
    }

    [Serializable]
    public class ClothSerializeData
    {
        public ClothType clothType;
        public ClothUpdateMode updateMode;
        public List<Transform> rootBones = new List<Transform>();
        public ColliderCollisionConstraint.SerializeData colliderCollisionConstraint = new ColliderCollisionConstraint.SerializeData();

        /// <summary>The settings as JSON: one "field": value pair per public field (objects by name).</summary>
        public string ExportJson() => Json(this);

        private static string Json(object o)
        {
            switch (o)
            {
                case null: return "null";
                case string s: return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                case bool b: return b ? "true" : "false";
                case Enum e: return Convert.ToInt32(e).ToString();
                case IFormattable f when o.GetType().IsPrimitive: return f.ToString(null, System.Globalization.CultureInfo.InvariantCulture);
                case UnityEngine.Object u: return Json(u ? u.name : null);
                case System.Collections.IEnumerable list: return "[" + string.Join(",", list.Cast<object>().Select(Json)) + "]";
            }
            var fields = o.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
            return "{" + string.Join(",", fields.Select(f => "\"" + f.Name + "\":" + Json(f.GetValue(o)))) + "}";
        }
    }

    public class ColliderCollisionConstraint
    {
        public enum Mode { None = 0, Point = 1, Edge = 2 }

        [Serializable]
        public class SerializeData
        {
            public Mode mode = Mode.Point;
            public List<ColliderComponent> colliderList = new List<ColliderComponent>();
        }
    }

    /// <summary>A collider shape for cloth.</summary>
    public abstract class ColliderComponent : MonoBehaviour
    {
        public Vector3 center;
        public abstract Vector3 GetSize();
    }

    /// <summary>A list of values as the package keeps them.</summary>
    public class ExNativeArray<T> where T : struct
    {
        private readonly List<T> m_Items = new List<T>();
        public int Count => m_Items.Count;
        public T this[int index] { get => m_Items[index]; set => m_Items[index] = value; }
    }

    public struct DataChunk
    {
        public int startIndex;
        public int dataLength;
    }

    public class SimulationManager
    {
        public ExNativeArray<float3> dispPosArray;
        public ExNativeArray<float3> basePosArray;
    }

    public class TeamManager
    {
        public struct TeamData
        {
            public DataChunk particleChunk;
            public ClothUpdateMode updateMode;
            public ClothUpdateMode originalUpdateMode;
            public int updateCount;
            public float frameDeltaTime;
        }

        public ExNativeArray<TeamData> teamDataArray;
    }

    public static class MagicaManager
    {
        public delegate void UpdateMethod();
        /// <summary>Called each frame before LateUpdate (by HostLoop.Frame).</summary>
        public static UpdateMethod beforeLateUpdateDelegate;
        /// <summary>No simulation runs in the stand-in.</summary>
        public static SimulationManager Simulation => null;
        public static TeamManager Team => null;
    }
}
