using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Gives each live particle of its particle system a copy of TrailPrefab that follows it, so a
/// trail (a LineRenderer) streams behind every particle. The copies of particles that died go.
/// </summary>
public class ME_ParticleTrails : MonoBehaviour
{
    public GameObject TrailPrefab;

    ParticleSystem ps;
    ParticleSystem.Particle[] buf;
    readonly List<GameObject> trails = new List<GameObject>();

    void LateUpdate()
    {
        if (ps == null) ps = GetComponent<ParticleSystem>();
        if (TrailPrefab == null || ps == null) return;
        var main = ps.main;
        if (buf == null || buf.Length < main.maxParticles) buf = new ParticleSystem.Particle[main.maxParticles];
        int n = ps.GetParticles(buf);
        // Trails are matched to particles by their place in the buffer, which keeps its order
        // while particles live; the surplus copies are those of particles that died.
        for (int i = 0; i < n; i++)
        {
            if (i == trails.Count) trails.Add(Instantiate(TrailPrefab));
            Vector3 p = buf[i].position;
            trails[i].transform.position = main.simulationSpace == ParticleSystemSimulationSpace.Local ? transform.TransformPoint(p) : p;
        }
        for (int i = trails.Count - 1; i >= n; i--)
        {
            Destroy(trails[i]);
            trails.RemoveAt(i);
        }
    }

    void OnDisable()
    {
        foreach (GameObject t in trails) if (t != null) Destroy(t);
        trails.Clear();
    }
}
