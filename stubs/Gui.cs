// Stand-in for the engine, written for this project: Time, Input and immediate-mode GUI.
// Time and the keys are set by EngineDriver each frame; GUI draws nothing, it records label
// texts in EngineDriver.Labels and hands controls back the value they were given.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public enum KeyCode
    {
        None = 0,
        Tab = 9,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273,
        DownArrow = 274,
        RightShift = 303,
        LeftShift = 304
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        public static bool GetKey(KeyCode key) => held.Contains(key);
    }

    public class GUIContent
    {
        public string text { get; set; }

        public GUIContent(string text)
        {
            this.text = text;
        }
    }

    public static class GUI
    {
        // Nobody clicks: a toggle keeps its value.
        public static bool Toggle(Rect position, bool value, string text) => value;

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            return Math.Max(Math.Min(leftValue, rightValue), Math.Min(Math.Max(leftValue, rightValue), value));
        }

        public static void Label(Rect position, string text)
        {
            EngineDriver.Labels.Add(text);
        }

        public static void Label(Rect position, GUIContent content)
        {
            EngineDriver.Labels.Add(content.text);
        }
    }
}
