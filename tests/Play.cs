using System;
using System.Linq;
using UnityEngine;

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
}
