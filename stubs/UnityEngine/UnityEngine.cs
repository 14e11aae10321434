// Stand-in for the Unity engine (namespace UnityEngine): a plain engine that lets the mod's code run.
// Skeleton of the types; their members are filled from the mod's callers.
using System;

namespace UnityEngine
{
    public class Object { }
    public class GameObject : Object { }
    public class Component : Object { }
    public class Transform : Component { }
    public class RectTransform : Transform { }
    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
    public class ScriptableObject : Object { }
    public class Renderer : Component { }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class LineRenderer : Renderer { }
    public class TrailRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }
    public class ParticleSystem : Component { }
    public class MeshFilter : Component { }
    public class Mesh : Object { }
    public class Material : Object { }
    public class Shader : Object { }
    public class Texture : Object { }
    public class Texture2D : Texture { }
    public class RenderTexture : Texture { }
    public class Sprite : Object { }
    public class Light : Behaviour { }
    public class Camera : Behaviour { }
    public class Animator : Behaviour { }
    public class AudioSource : Behaviour { }
    public class AudioClip : Object { }
    public class Rigidbody : Component { }
    public class Collider : Component { }
    public class CapsuleCollider : Collider { }
    public class BoxCollider : Collider { }
    public class SphereCollider : Collider { }
    public class MeshCollider : Collider { }
    public class TextMesh : Component { }
    public class Font : Object { }
    public class AssetBundle : Object { }
    public class Canvas : Behaviour { }
    public class CanvasGroup : Behaviour { }
    public class Cloth : Component { }
    public class Terrain : Behaviour { }
    public class AnimationClip : Object { }
    public class Avatar : Object { }
    public class LightProbes : Object { }
    public class Gradient { }
    public class AnimationCurve { }
    public class GUIStyle { }
    public class GUIContent { }
    public class Event { }
    public class Coroutine { }
    public class YieldInstruction { }
    public class MaterialPropertyBlock { }
    public class WaitForSeconds : YieldInstruction { }
    public class WaitForSecondsRealtime : YieldInstruction { }
    public class WaitForEndOfFrame : YieldInstruction { }
    public class WaitForFixedUpdate : YieldInstruction { }
    public struct Vector2 { }
    public struct Vector3 { }
    public struct Vector4 { }
    public struct Vector2Int { }
    public struct Vector3Int { }
    public struct Quaternion { }
    public struct Color { }
    public struct Color32 { }
    public struct Matrix4x4 { }
    public struct Bounds { }
    public struct Rect { }
    public struct Ray { }
    public struct RaycastHit { }
    public struct LayerMask { }
    public struct GradientColorKey { }
    public struct GradientAlphaKey { }
    public struct Keyframe { }
    public struct ContactPoint { }
    public struct BoneWeight { }
    public struct AnimatorStateInfo { }
    public static class Mathf { }
    public static class Time { }
    public static class Input { }
    public static class Physics { }
    public static class Debug { }
    public static class Application { }
    public static class Screen { }
    public static class Resources { }
    public static class Random { }
    public static class Graphics { }
    public static class ImageConversion { }
    public static class Cursor { }
    public static class SystemInfo { }
    public static class GUI { }
    public static class GUILayout { }
    public static class RenderSettings { }
    public enum KeyCode { }
    public enum HideFlags { }
    public enum TextureFormat { }
    public enum RenderTextureFormat { }
    public enum RenderTextureReadWrite { }
    public enum FilterMode { }
    public enum TextureWrapMode { }
    public enum TextAnchor { }
    public enum QueryTriggerInteraction { }
    public enum Space { }
    public enum CursorLockMode { }
    public enum LightType { }
    public enum LightShadows { }
    public enum FontStyle { }
    public enum EventType { }
    public enum ParticleSystemRenderMode { }
    public enum ParticleSystemSimulationSpace { }
    public enum ParticleSystemStopBehavior { }
    public enum ParticleSystemScalingMode { }
    public enum ParticleSystemShapeType { }
    public enum ParticleSystemCurveMode { }
    public enum ParticleSystemGradientMode { }
    public enum AudioType { }
    public enum AudioRolloffMode { }
    public enum MeshTopology { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteInEditMode : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
}
