using UnityEngine;

/// <summary>
/// Marks a particle system of an effect whose landing particles leave marks on the ground. Body
/// effects have it stripped (MeshFx.Tame), so a burning body leaves no trail of marks; the marks
/// themselves are the effect art's, which comes from the bundle.
/// </summary>
public class ME_ParticleCollisionDecal : MonoBehaviour
{
}
