using System;
using System.Linq;
using UnityEngine;
using ValheimReforged;

// Plays the way a player does: keys and clicks go through the frame loop, and what the panel shows
// is read from what the GUI drew on the last frame.
public static class Play
{
    public static void Frames(int n = 1) { FrameLoop.Step(n); }

    public static void Press(KeyCode key) { Input.Press(key); FrameLoop.Step(2); }

    public static bool Shows(string text) { return GUI.Drawn.Any(d => d.Text != null && d.Text.Contains(text)); }

    public static GUI.DrawnText Find(string text)
    {
        var found = GUI.Drawn.Where(d => d.Text == text).ToList();
        if (found.Count == 0) found = GUI.Drawn.Where(d => d.Text != null && d.Text.Contains(text)).ToList();
        if (found.Count == 0) throw new InvalidOperationException("not shown: " + text);
        return found[found.Count - 1];
    }

    public static void Click(string text) { Click(Find(text).ScreenRect.center); }

    public static void Click(Vector2 point) { Input.Click(point); FrameLoop.Step(2); }

    // Opens the panel with its key, unless it is open, and clicks a tab.
    public static void OpenTab(string tabKey)
    {
        if (!Ui.Open) Press(Plugin.MenuKey.Value);
        Click(L.T(tabKey));
    }

    // Clicks the button drawn on the same panel row as a name (the panel draws before the HUD).
    public static void ClickBeside(string name, string button)
    {
        var row = GUI.Drawn.First(d => d.Text == name).ScreenRect;
        Click(GUI.Drawn.Last(d => d.Text == button && Mathf.Abs(d.ScreenRect.center.y - row.center.y) < 16f).ScreenRect.center);
    }
}
