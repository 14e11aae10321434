/*
 * Puts a LineRenderer and an ME_TrailRendererNoise on the given object and returns the noise
 * component, inactive, for the caller to switch on. The line's width tapers from the given width
 * at its head to zero at its tail.
 */
using UnityEngine;

namespace IxleVik {
    // A weapon trail: a LineRenderer driven by ME_TrailRendererNoise, which
    // bends it with noise and gravity and fades it over its life. Starts
    // inactive.
    public static class SwingTrail {
        public static ME_TrailRendererNoise Make(Transform at, float width,
                Gradient color, Material mat, float life = 0.3f, float amplitude = 1.4f) {
            var lr = at.gameObject.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.positionCount = 0;
            // Eases from width at the start of the line to 0 at its end.
            lr.widthCurve = AnimationCurve.EaseInOut(0, width, 1, 0);
            lr.colorGradient = color;
            lr.textureMode = LineTextureMode.Stretch;
            // The line faces the camera.
            lr.alignment = LineAlignment.View;
            lr.numCapVertices = 2;
            lr.numCornerVertices = 2;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            // Null keeps the renderer's default material.
            if (mat != null) { lr.sharedMaterial = mat; }
            var me = at.gameObject.AddComponent<ME_TrailRendererNoise>();
            me.MinVertexDistance = 0.03f;
            // Vertex time and total lifetime share one value, 0.3 s by default.
            me.VertexTime = life;
            me.TotalLifeTime = life;
            me.Frequency = 1.2f;
            me.TimeScale = 0.6f;
            me.Amplitude = amplitude;
            me.Gravity = 0.25f;
            me.TurbulenceStrength = 1.0f;
            me.SmoothCurves = false;
            me.IsRibbon = false;
            // The trail is not destroyed when inactive, so the caller can toggle IsActive again
            // and again.
            me.AutodestructWhenNotActive = false;
            me.IsActive = false;
            return me;
        }
    }
}
