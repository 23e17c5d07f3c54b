using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace ShockwaveGrenade
{
    // Draws the throw from the player's hand: the path the grenade will fly (from
    // ShockwaveGrenadeItem.Simulate) and where it will land. Line renderers on an unlit HDRP
    // material, no textures and no decals.
    internal static class AimArc
    {
        // The path is laid down either as a line (flight) or as flat rings (hit point and centre).
        // Each of them has a dark, wider outline drawn just before it, so the thin bright line
        // stays readable against any ground.
        private static GameObject _root;
        private static LineRenderer _line, _ring, _inner;
        private static LineRenderer _lineEdge, _ringEdge, _innerEdge;
        private static Material _mat, _edgeMat;
        private static UnityEngine.Object _owner;
        internal static Vector3 LastLanding;
        internal static bool LastHit;
        internal static int LastPoints;

        internal static Color LineColor = new Color(0.55f, 0.85f, 1f, 1f);
        internal static Color RingColor = new Color(0.55f, 0.85f, 1f, 1f);
        internal static Color EdgeColor = new Color(0.02f, 0.035f, 0.06f, 1f);
        internal static float Brightness = 1.6f;
        internal static float WidthPerMetre = 0.0042f;    // line width constant on screen
        internal const float EdgeScale = 1.9f;            // the dark outline under each line
        internal static bool Visible => _root != null && _root.activeSelf;

        internal const float SkipStart = 0.3f;   // the first metres of the flight are inside the
                                                 // player / held item and only cluster at the screen
        internal const float HandBlend = 2.6f;   // the drawn flight starts at the hand and eases
                                                 // back onto the simulated path over this distance

        internal const float RingRadius = 0.55f;
        internal const float InnerRadius = 0.12f;
        private const int RingPoints = 48;
        private const int InnerPoints = 16;
        private const int HitMask = ShockwaveGrenadeItem.ThrowMask;

        private static readonly List<Vector3> Path = new List<Vector3>(320);
        private static readonly List<Vector3> Trimmed = new List<Vector3>(320);

        internal static void Show(UnityEngine.Object owner, Vector3 from, Vector3 vel, Transform cam, Vector3 hand)
        {
            if (!Build()) return;
            _owner = owner;   // the holder it was drawn for; Hide(owner) ignores other players

            var f = ShockwaveGrenadeItem.Simulate(from, vel, Path);
            LastLanding = f.To; LastHit = f.Hit;
            if (Path.Count > 1)
            {
                var offset = hand - Path[0];
                float walked = 0;
                var prev = Path[0];
                for (int i = 0; i < Path.Count; i++)
                {
                    if (i > 0) { walked += Vector3.Distance(prev, Path[i]); prev = Path[i]; }
                    float t = Mathf.Clamp01(walked / HandBlend);
                    // The smoothstep weight pulls the start of the path onto the hand. At 0 m
                    // walked the full offset applies, at 1.3 m walked the weight is 0.5 so half of
                    // it remains, and from 2.6 m on the drawn path equals the simulated one.
                    Path[i] += offset * (1f - (t * t * (3f - 2f * t)));   // smoothstep back onto the path
                }
            }

            Trimmed.Clear();
            float acc = 0;
            for (int i = 1; i < Path.Count; i++)
            {
                float d = Vector3.Distance(Path[i - 1], Path[i]);
                if (acc + d >= SkipStart)
                {
                    // The first kept point is placed exactly SkipStart along the path. For
                    // example, with acc 0.2 and d 0.25 it sits 0.4 of the way along that segment.
                    // The Max keeps a zero-length segment from dividing by zero.
                    if (Trimmed.Count == 0) Trimmed.Add(Vector3.Lerp(Path[i - 1], Path[i], Mathf.Clamp01((SkipStart - acc) / Mathf.Max(0.0001f, d))));
                    Trimmed.Add(Path[i]);
                }
                acc += d;
            }

            LastPoints = Trimmed.Count;
            if (Trimmed.Count >= 2)
            {
                // The width along the line comes from at most 24 keys, each set by the camera's
                // distance to that point, so the line keeps its width on screen.
                var keys = new Keyframe[Mathf.Min(Trimmed.Count, 24)];
                float total = 0;
                for (int i = 1; i < Trimmed.Count; i++) total += Vector3.Distance(Trimmed[i - 1], Trimmed[i]);
                float walked = 0;
                // A key is taken every step points. With 100 points and 24 keys, step is 99 / 23 =
                // 4, so keys fall on points 0, 4, 8 and so on.
                int k = 0; int step = Mathf.Max(1, (Trimmed.Count - 1) / (keys.Length - 1));
                for (int i = 0; i < Trimmed.Count && k < keys.Length; i++)
                {
                    if (i > 0) walked += Vector3.Distance(Trimmed[i - 1], Trimmed[i]);
                    if (i % step != 0 && i != Trimmed.Count - 1) continue;
                    // The last key slot is held back for the final point, so the width curve
                    // always ends at time 1.
                    if (k == keys.Length - 1 && i != Trimmed.Count - 1) continue;
                    float d = cam != null ? Vector3.Distance(cam.position, Trimmed[i]) : 5f;
                    // Key times run from 0 to 1 along the line's length. Width is the camera
                    // distance times 0.0042, so a point 10 m away gets 0.042, with a floor of
                    // 0.004. Without a camera, 5 m is assumed.
                    keys[k++] = new Keyframe(total > 0 ? walked / total : 0f, Mathf.Max(0.004f, d * WidthPerMetre));
                }
                // Fewer keys than slots are filled when the step skips past the end, and unfilled
                // slots would be zero keys at time 0.
                if (k < keys.Length) Array.Resize(ref keys, k);   // drop the unused keys

                SetLine(_line, keys, 1f);
                SetLine(_lineEdge, keys, EdgeScale);
            }
            else { _line.enabled = _lineEdge.enabled = false; }

            if (f.Hit)
            {
                // A zero or near-zero normal falls back to up, so the ring still gets a plane.
                var n = f.Normal.sqrMagnitude > 0.5f ? f.Normal : Vector3.up;
                float d = cam != null ? Vector3.Distance(cam.position, f.To) : 5f;
                float w = Mathf.Max(0.02f, d * WidthPerMetre * 1.2f);
                LayRing(_ring, _ringEdge, RingPoints, f.To, n, RingRadius, w);
                LayRing(_inner, _innerEdge, InnerPoints, f.To, n, InnerRadius, w);
            }
            else { _ring.enabled = _ringEdge.enabled = _inner.enabled = _innerEdge.enabled = false; }

            if (!_root.activeSelf) _root.SetActive(true);
        }

        private static void SetLine(LineRenderer lr, Keyframe[] keys, float scale)
        {
            lr.positionCount = Trimmed.Count;
            for (int i = 0; i < Trimmed.Count; i++) lr.SetPosition(i, Trimmed[i]);
            // The keys are copied before scaling, so the outline's wider values never reach the
            // array that the bright line also uses.
            var scaled = (Keyframe[])keys.Clone();
            for (int i = 0; i < scaled.Length; i++) scaled[i].value *= scale;
            lr.widthCurve = new AnimationCurve(scaled);
            lr.widthMultiplier = 1f;
            lr.enabled = true;
        }

        private static void LayRing(LineRenderer lr, LineRenderer edge, int count, Vector3 centre, Vector3 normal,
            float radius, float width)
        {
            // Crossing with up gives no direction when the normal is near vertical, so forward is
            // used there. Tangent and bitangent then span the surface plane.
            var tangent = Vector3.Cross(normal, Mathf.Abs(normal.y) < 0.9f ? Vector3.up : Vector3.forward).normalized;
            var bitangent = Vector3.Cross(normal, tangent);
            lr.positionCount = count;
            edge.positionCount = count;
            for (int i = 0; i < count; i++)
            {
                float a = i * Mathf.PI * 2f / count;
                var p = centre + (tangent * Mathf.Cos(a) + bitangent * Mathf.Sin(a)) * radius;
                // Each ring point is dropped onto whatever surface lies within 0.6 m above or
                // below it, so the ring follows uneven ground. Points that miss keep their flat
                // position.
                if (Physics.Raycast(p + normal * 0.6f, -normal, out var hit, 1.2f, HitMask, QueryTriggerInteraction.Ignore))
                    p = hit.point;
                // The 4 cm lift keeps the ring above the surface it was snapped to, so the depth
                // test doesn't hide it.
                p += normal * 0.04f;
                lr.SetPosition(i, p);
                edge.SetPosition(i, p);
            }
            lr.widthMultiplier = width;
            edge.widthMultiplier = width * EdgeScale;
            lr.enabled = edge.enabled = true;
        }

        internal static void Hide(UnityEngine.Object owner)
        {
            // A null owner always hides. Any other owner hides only the arc drawn for it.
            if (_root == null || (owner != null && owner != _owner)) return;
            if (_root.activeSelf) _root.SetActive(false);
            _owner = null;
        }

        // A re-join loads a fresh copy of the game; the old copy's marker object is gone with its
        // scene, so the reference has to be dropped or the next throw inherits a dead object.
        internal static void Reset()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _line = _ring = _inner = _lineEdge = _ringEdge = _innerEdge = null;
            _root = null; _owner = null;
        }

        private static bool Build()
        {
            // The materials outlive Reset, so a rebuild only recreates the objects.
            if (_root != null) return true;
            if (_mat == null)
            {
                var shader = Shader.Find("HDRP/Unlit");
                if (shader == null) return false;
                // Translucent, no depth write, drawn after the solid geometry.
                _mat = new Material(shader) { name = "ShockwaveAimArc" };
                _edgeMat = new Material(shader) { name = "ShockwaveAimArcEdge" };
                // The translucency fog disabled so the arc stays as bright far away as close by.
                // The outline is drawn just under the line: a line only a few pixels wide
                // disappears against a bright, busy ground.
                AfterSceneNoFog(_edgeMat, 3010);
                AfterSceneNoFog(_mat, 3011);
            }
            _root = new GameObject("ShockwaveAimArc");
            // The root survives scene loads; Reset destroys it explicitly.
            UnityEngine.Object.DontDestroyOnLoad(_root);
            _lineEdge = NewLine("ArcEdge", false, EdgeColor, _edgeMat);
            _ringEdge = NewLine("RingEdge", true, EdgeColor, _edgeMat);
            _innerEdge = NewLine("CentreEdge", true, EdgeColor, _edgeMat);
            _line = NewLine("Arc", false, LineColor, _mat);
            _ring = NewLine("Ring", true, RingColor, _mat);
            _inner = NewLine("Centre", true, RingColor, _mat);
            ApplyColours();
            _root.SetActive(false);
            return true;
        }

        internal static void ApplyColours()
        {
            if (_mat == null) return;
            // Brightness scales alpha along with the colour, so alpha is set back to 1. Values
            // above 1 only brighten the unlit colour.
            var c = LineColor * Brightness;
            c.a = 1;
            _mat.SetColor("_UnlitColor", c);
            if (_mat.HasProperty("_BaseColor")) _mat.SetColor("_BaseColor", c);
            if (_edgeMat != null)
            {
                _edgeMat.SetColor("_UnlitColor", EdgeColor);
                if (_edgeMat.HasProperty("_BaseColor")) _edgeMat.SetColor("_BaseColor", EdgeColor);
            }
        }

        private static void AfterSceneNoFog(Material m, int queue)
        {
            m.SetFloat("_SurfaceType", 1);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.DisableKeyword("_ENABLE_FOG_ON_TRANSPARENT");
            if (m.HasProperty("_EnableFogOnTransparent")) m.SetFloat("_EnableFogOnTransparent", 0);
            // Source One with OneMinusSrcAlpha: with alpha 1 the line covers what is behind it.
            m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
            m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            m.SetFloat("_AlphaSrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
            m.SetFloat("_AlphaDstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            m.SetFloat("_ZWrite", 0);
            m.SetFloat("_TransparentZWrite", 0);
            m.SetFloat("_ZTestTransparent", (float)UnityEngine.Rendering.CompareFunction.LessEqual);
            m.SetFloat("_CullMode", (float)UnityEngine.Rendering.CullMode.Off);        // two-sided
            m.SetFloat("_CullModeForward", (float)UnityEngine.Rendering.CullMode.Off);
            m.SetOverrideTag("RenderType", "Transparent");
            m.SetShaderPassEnabled("DepthForwardOnly", false);
            m.SetShaderPassEnabled("MotionVectors", false);
            m.renderQueue = queue;
        }

        private static LineRenderer NewLine(string name, bool loop, Color c, Material mat)
        {
            var o = new GameObject(name);
            o.transform.SetParent(_root.transform, false);
            o.layer = 0;
            var lr = o.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.loop = loop;
            lr.sharedMaterial = mat;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            lr.numCapVertices = 2;
            lr.numCornerVertices = 2;
            // View alignment turns the flat strip toward the camera from every angle.
            lr.alignment = LineAlignment.View;
            lr.startColor = lr.endColor = c;
            lr.enabled = false;
            return lr;
        }
    }
}
