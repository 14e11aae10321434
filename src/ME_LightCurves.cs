using UnityEngine;

/// <summary>
/// Drives its light's level along the curve the effect's art gives it: the curve's 0 to 1 runs over
/// GraphTimeMultiplier seconds from when the component is switched on, its value times
/// GraphIntensityMultiplier, the effect's own level, which MeshFxItem scales with the brightness
/// setting; past its end the curve's own wrap mode says what follows. Switching the component off
/// hands the light back to whoever fades it.
/// </summary>
public class ME_LightCurves : MonoBehaviour
{
    public AnimationCurve LightCurves = AnimationCurve.EaseInOut(0, 0, 1, 1);
    public float GraphTimeMultiplier = 1f;
    public float GraphIntensityMultiplier = 1f;

    Light lightSource;
    float startTime;

    void OnEnable()
    {
        startTime = Time.time;
    }

    void Update()
    {
        if (lightSource == null) lightSource = GetComponent<Light>();
        if (lightSource == null) return;
        float t = (Time.time - startTime) / Mathf.Max(1e-4f, GraphTimeMultiplier);
        lightSource.intensity = LightCurves.Evaluate(t) * GraphIntensityMultiplier;
    }
}
