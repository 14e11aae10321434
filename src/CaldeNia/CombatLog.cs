using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CaldeNia;

// A running diagnostics tap for combat, gated by the CombatLog config entry.
// It records what is spent and what is dealt, with a few seconds of history
// and a running total, and draws it as a plain text box at the screen's
// right edge.
internal static class CombatLog
{
    public static bool On => Settings.CombatLog != null && Settings.CombatLog.Value;

    private static readonly List<Entry> Stamina = new(), Damage = new();

    public static void SpentStamina(string what, float amount)
    {
        // Zero and negative spends are dropped, while Dealt keeps any amount.
        if (!On || amount <= 0f)
            return;
        if (what == "sprint" && Stamina.Count > 0 &&
            Stamina[^1].What == "sprint" && Time.time - Stamina[^1].At < 0.25f)
        {
            // sprint spends every frame; one line that accrues is a log, not noise
            var last = Stamina[^1];
            last.Amount += amount;
            // Moving At forward keeps a sprint on one line for as long as it keeps spending within
            // 0.25s of its last frame.
            last.At = Time.time;
            // Entry is a struct, so the indexer hands back a copy. Without writing it back, the
            // added amount and the new time would be lost.
            Stamina[^1] = last;
        }
        else
            Stamina.Add(new Entry { At = Time.time, What = Localize(what), Amount = amount });
        _staminaTotal += amount;
        Trim(Stamina);
    }

    public static void Dealt(string what, float amount)
    {
        if (!On)
            return;
        Damage.Add(new Entry { At = Time.time, What = Localize(what), Amount = amount });
        _damageTotal += amount;
        Trim(Damage);
    }

    // Every source name lands as an English literal; in any other language it
    // would show as English next to the user's own data.
    private static string Localize(string s) =>
        Localization.instance is not { } l ? s : l.Localize(s);

    private static void Trim(List<Entry> list)
    {
        // Drops the oldest entries first. The totals are kept apart and do not fall.
        while (list.Count > 200)
            list.RemoveAt(0);
    }

    private struct Entry { public float At; public string What; public float Amount; }

    // everything ever spent this session, trimmed entries included, so the
    // running number never jumps about when old lines are thrown away
    private static float _staminaTotal, _damageTotal;

    private const int SHOWN = 12; // per list
    private const float WINDOW = 10f; // for the per-second figures
    private static bool _was;
    private static GUIStyle _style;

    public static void OnGUI()
    {
        if (!On)
        {
            // Clears only once, on the first frame after the log is switched off.
            if (_was)
            {
                // old entries would otherwise reappear when the log is turned on again
                Stamina.Clear();
                Damage.Clear();
                _staminaTotal = _damageTotal = 0f;
                _was = false;
            }
            return;
        }
        _was = true;
        // fontSize belongs to the style, not the call: GUI.Box takes none, so
        // without this it inherits the skin's and the box cannot be made larger
        _style ??= new GUIStyle(GUI.skin.box) { alignment = TextAnchor.UpperLeft, fontSize = 13, richText = true };
        float now = Time.time;
        const int w = 470;
        var text = Section("Stamina used", Stamina, _staminaTotal, "", now) + "\n\n" +
            Section("Damage dealt (before the target's resistances)", Damage, _damageTotal, "", now);
        // 20px from the right edge, so on a 1920-wide screen the box spans x 1430 to 1900.
        GUI.Box(new Rect(Screen.width - w - 20, 260, w, 502), text, _style);
    }

    private static string Section(string title, List<Entry> list, float total,
        string unit, float now)
    {
        float recent = list.Where(e => now - e.At <= WINDOW).Sum(e => e.Amount);
        // Keeps only the newest SHOWN entries, newest first. With 30 entries held, the first 18
        // are skipped.
        var rows = list.Skip(System.Math.Max(0, list.Count - SHOWN)).Reverse()
            .Select(e => $"{now - e.At,5:0.0}s ago  {e.Amount,6:0.0}  {e.What}");
        return $"<b>{title}</b>  total {total:0.0}{unit}, last {WINDOW:0}s {recent:0.0}{unit}\n" +
            string.Join("\n", rows);
    }
}
