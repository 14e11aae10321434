using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Draws the path its object moves along on the LineRenderer beside it, head first. Each point
/// lives VertexTime seconds, sinks under Gravity and drifts on a smooth wave (Frequency, TimeScale,
/// Amplitude, TurbulenceStrength) that grows with its age, so the trail wavers like smoke as it
/// fades. Points are laid while IsActive, at least MinVertexDistance apart; once it stops, the
/// trail is gone within TotalLifeTime, and with AutodestructWhenNotActive its object goes too.
/// </summary>
public class ME_TrailRendererNoise : MonoBehaviour
{
    public float MinVertexDistance = 0.1f;
    public float VertexTime = 1f;
    public float TotalLifeTime = 1f;
    public float Frequency = 1f;
    public float TimeScale = 1f;
    public float Amplitude = 1f;
    public float Gravity = 1f;
    public float TurbulenceStrength = 1f;
    /// <summary>Adds a point halfway between each two, on the curve through their neighbours.</summary>
    public bool SmoothCurves;
    /// <summary>Lays the line flat along the object, as a ribbon, instead of facing the camera.</summary>
    public bool IsRibbon;
    public bool AutodestructWhenNotActive;
    public bool IsActive = true;

    LineRenderer line;
    readonly List<Vector3> points = new List<Vector3>();
    readonly List<float> born = new List<float>();
    readonly List<Vector3> drawn = new List<Vector3>();
    float stoppedAt = -1f;

    void LateUpdate()
    {
        if (line == null) line = GetComponent<LineRenderer>();
        if (line == null) return;
        float now = Time.time;
        if (IsActive) stoppedAt = -1f;
        else if (stoppedAt < 0f) stoppedAt = now;
        // Points older than their time go; a stopped trail goes whole once its life is over.
        while (born.Count > 0 && (now - born[0] > VertexTime || (stoppedAt >= 0f && now - stoppedAt >= TotalLifeTime)))
        {
            points.RemoveAt(0);
            born.RemoveAt(0);
        }
        Vector3 head = transform.position;
        if (IsActive && (points.Count == 0 || (head - points[points.Count - 1]).magnitude >= MinVertexDistance))
        {
            points.Add(head);
            born.Add(now);
        }
        if (!IsActive && points.Count == 0 && AutodestructWhenNotActive)
        {
            Destroy(gameObject);
            return;
        }
        drawn.Clear();
        // While active the head follows the object between laid points.
        if (IsActive) drawn.Add(head);
        for (int i = points.Count - 1; i >= 0; i--) drawn.Add(Moved(i, now));
        if (SmoothCurves) Smooth();
        if (IsRibbon) line.alignment = LineAlignment.TransformZ;
        line.positionCount = drawn.Count;
        for (int i = 0; i < drawn.Count; i++) line.SetPosition(i, drawn[i]);
    }

    /// <summary>Where point i has drifted to by now.</summary>
    Vector3 Moved(int i, float now)
    {
        float age = now - born[i];
        // Each point keeps its own phase, from when it was laid, so neighbours sway alike and the
        // line bends rather than breaks up.
        float x = (born[i] * Frequency + now * TimeScale) * 2f * Mathf.PI;
        Vector3 wave = new Vector3(Mathf.Sin(x), Mathf.Sin(x * 1.3f + 1.7f), Mathf.Sin(x * 0.7f + 3.1f));
        return points[i] + wave * (Amplitude * TurbulenceStrength * age * 0.2f) + Vector3.down * (0.5f * Gravity * age * age);
    }

    void Smooth()
    {
        int n = drawn.Count;
        if (n < 3) return;
        var smooth = new List<Vector3>(n * 2);
        for (int i = 0; i < n - 1; i++)
        {
            Vector3 p0 = drawn[Mathf.Max(i - 1, 0)], p1 = drawn[i], p2 = drawn[i + 1], p3 = drawn[Mathf.Min(i + 2, n - 1)];
            smooth.Add(p1);
            // The Catmull-Rom point halfway from p1 to p2.
            smooth.Add((-p0 + 9f * p1 + 9f * p2 - p3) / 16f);
        }
        smooth.Add(drawn[n - 1]);
        drawn.Clear();
        drawn.AddRange(smooth);
    }
}
