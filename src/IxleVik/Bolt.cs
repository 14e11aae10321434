/*
 * Draws a short-lived jagged line between two points. Draw lazily creates one shared material and
 * spawns a GameObject carrying a Bolt; Set adds a 12-point LineRenderer and jags it. Update then
 * re-jags the line every 0.05 s, fades its alpha to zero, and destroys the object after 0.35 s.
 */
using UnityEngine;

namespace IxleVik;

// A short-lived jagged line between two points: it re-jags every few frames and fades out over its life.
public class Bolt : MonoBehaviour
{
    private static Material mat;
    private LineRenderer line;
    private Vector3 a, b;
    private float born;
    private float next;

    private const float Life = 0.35f;

    public static void Draw(Vector3 from, Vector3 to)
    {
        if (mat == null) mat = new Material(Shader.Find("Sprites/Default"));
        new GameObject("RS_ShockBolt").AddComponent<Bolt>().Set(from, to);
    }

    private void Set(Vector3 from, Vector3 to)
    {
        a = from; b = to; born = Time.time;
        line = gameObject.AddComponent<LineRenderer>();
        line.material = mat; line.positionCount = 12; line.useWorldSpace = true; line.widthMultiplier = 0.09f;
        line.startColor = line.endColor = new Color(0.75f, 0.85f, 1f); Jag();
    }

    private void Jag()
    {
        var dir = (b - a);
        var side = Vector3.Cross(dir.normalized, Vector3.up);
        // A vertical bolt makes the cross product with up near zero, so a fixed sideways axis is
        // used instead.
        if (side.sqrMagnitude < 0.01f) side = Vector3.right;
        for (int i = 0; i < line.positionCount; i++)
        {
            // With 12 points, t runs 0, 1/11, …, 1; only the inner ten points get jitter, so both
            // ends stay on a and b.
            float t = i / (float)(line.positionCount - 1);
            var p = a + dir * t;
            if (i > 0 && i < line.positionCount - 1)
                p += side * Random.Range(-0.35f, 0.35f) + Vector3.up * Random.Range(-0.3f, 0.3f);
            line.SetPosition(i, p);
        }
    }

    private void Update()
    {
        float t = Time.time - born;
        if (t >= Life) { Destroy(gameObject); return; }
        if (Time.time >= next) { next = Time.time + 0.05f; Jag(); }

        // Alpha falls linearly with age, e.g. at t = 0.175 it is 1 − 0.175/0.35 = 0.5.
        var c = new Color(0.75f, 0.85f, 1f, 1f - t / Life);
        line.startColor = line.endColor = c;
    }
}
