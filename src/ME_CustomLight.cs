using UnityEngine;
using UnityEngine.Rendering;

[ExecuteInEditMode]
public class ME_CustomLight : MonoBehaviour
{
    void Update()
    {
        // calculate the ambient color from the light probe
        LightProbes.GetInterpolatedProbe(transform.position, null, out SphericalHarmonicsL2 probe);
        Vector3 ambientColor = new Vector3(probe[0, 0] - probe[0, 6], probe[1, 0] - probe[1, 6], probe[2, 0] - probe[2, 6]);
        // Clamped so shaders never receive a negative ambient colour.
        ambientColor = Vector3.Max(ambientColor, Vector3.zero);
        Shader.SetGlobalVector("ME_AmbientColor", ambientColor);
    }
}
