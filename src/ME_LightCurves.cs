using UnityEngine;

/// <summary>
/// Drives its light's level: GraphIntensityMultiplier, the effect's own level, which MeshFxItem
/// scales with the brightness setting. The curve an effect's art gives it is flat here. Switching
/// the component off hands the light back to whoever fades it.
/// </summary>
public class ME_LightCurves : MonoBehaviour
{
    public float GraphIntensityMultiplier = 1f;

    Light lightSource;

    void Update()
    {
        if (lightSource == null) lightSource = GetComponent<Light>();
        if (lightSource != null) lightSource.intensity = GraphIntensityMultiplier;
    }
}
