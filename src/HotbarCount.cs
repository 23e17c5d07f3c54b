using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ShockwaveGrenade;

/// The hotbar slot badge for the shockwave grenade: how many charges are left.
///
/// A component on HUDManager, run in LateUpdate: each hotbar icon frame whose slot holds a grenade with charges left
/// gets a count badge in its bottom-right corner. Badges of other slots are hidden, and badges whose frame is gone are
/// dropped.
internal class HotbarCount : MonoBehaviour
{
    /// <summary>
    /// Adds at most one instance to the HUD.
    /// </summary>
    internal static void Ensure()
    {
        HUDManager hud = HUDManager.Instance;
        if (hud != null && hud.GetComponent<HotbarCount>() == null) hud.gameObject.AddComponent<HotbarCount>();
    }

    private void LateUpdate()
    {
        _used.Clear();
        // Shown reflects only the current frame.
        Shown.Clear();
        HUDManager hud = HUDManager.Instance;
        PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        // With no live local player, no slot is shown and every badge is hidden below.
        if (hud != null && local != null && !local.isPlayerDead)
        {
            GrabbableObject[] slots = local.ItemSlots;
            Image[] frames = hud.itemSlotIconFrames;
            if (slots != null && frames != null)
            {
                // Stops at the shorter of the two arrays.
                for (int i = 0; i < slots.Length && i < frames.Length; i++)
                {
                    Show(frames[i], slots[i] as ShockwaveGrenadeItem, i);
                }
            }
            Show(hud.itemOnlySlotIconFrame, local.ItemOnlySlot as ShockwaveGrenadeItem, -1);
        }
        _gone.Clear();
        foreach (KeyValuePair<Image, TextMeshProUGUI> kv in _badges)
        {
            // Destroyed frames or badges are collected and removed after the loop, because
            // removing during enumeration would throw.
            if (kv.Key == null || kv.Value == null)
            {
                _gone.Add(kv.Key);
            }
            else if (!_used.Contains(kv.Key) && kv.Value.gameObject.activeSelf)
            {
                kv.Value.gameObject.SetActive(false);
            }
        }
        foreach (Image key in _gone) _badges.Remove(key);
    }

    /// One slot: shows the count badge on the frame when the slot holds a grenade with charges left.
    private void Show(Image frame, ShockwaveGrenadeItem g, int index)
    {
        // Inactive frames and empty grenades get no badge. Their badge is hidden later because it
        // is not marked used.
        if (frame == null || g == null || g.ChargesLeft <= 0 || !frame.gameObject.activeInHierarchy) return;
        TextMeshProUGUI badge = Badge(frame);
        if (badge == null) return;
        string text = g.ChargesLeft.ToString();
        if (badge.text != text) badge.text = text;
        if (!badge.gameObject.activeSelf) badge.gameObject.SetActive(true);
        _used.Add(frame);
        Shown[index] = text;
    }

    private TextMeshProUGUI Badge(Image frame)
    {
        // A destroyed badge is rebuilt.
        if (_badges.TryGetValue(frame, out TextMeshProUGUI badge) && badge != null) return badge;

        HUDManager hud = HUDManager.Instance;
        // The font is copied from the weight counter, or else the first control tip line. Without
        // either, TextMeshPro's default applies.
        TextMeshProUGUI source = hud.weightCounter != null ? hud.weightCounter
            : (hud.controlTipLines != null && hud.controlTipLines.Length > 0 ? hud.controlTipLines[0] : null);
        var go = new GameObject("ShockwaveCount", typeof(RectTransform)) { layer = frame.gameObject.layer };
        var rt = (RectTransform)go.transform;
        rt.SetParent(frame.transform, false);
        rt.anchorMin = rt.anchorMax = new Vector2(1f, 0f);
        rt.pivot = new Vector2(1f, 0f);
        Rect r = ((RectTransform)frame.transform).rect;
        // Side is at least 8. A 60×60 frame gives a 36×30 badge with font size 25.2, inset 3.6
        // left and 2.4 up.
        float side = Mathf.Max(8f, Mathf.Min(r.width, r.height));
        rt.sizeDelta = new Vector2(side * 0.6f, side * 0.5f);
        rt.anchoredPosition = new Vector2(-side * 0.06f, side * 0.04f);

        badge = go.AddComponent<TextMeshProUGUI>();
        if (source != null)
        {
            badge.font = source.font;
            badge.fontSharedMaterial = source.fontSharedMaterial;
        }
        badge.fontSize = side * 0.42f;
        badge.enableWordWrapping = false;
        badge.alignment = TextAlignmentOptions.BottomRight;
        badge.color = new Color(1f, 0.93f, 0.8f, 1f);
        // Keeps the badge from catching pointer events.
        badge.raycastTarget = false;
        _badges[frame] = badge;
        Plugin.Log.LogInfo($"Shockwave: hotbar count badge on {frame.name} ({r.width:0}x{r.height:0}, font {(source != null ? source.font?.name : "default")}).");
        return badge;
    }

    /// Count text shown this frame, per slot index (-1 for the item-only slot).
    internal static readonly Dictionary<int, string> Shown = new();

    private readonly Dictionary<Image, TextMeshProUGUI> _badges = new();
    private readonly HashSet<Image> _used = new();
    private readonly List<Image> _gone = new();
}
