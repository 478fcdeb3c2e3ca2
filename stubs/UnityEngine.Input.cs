/*
 * Stand-in for the Unity engine's frame state: Screen, Input, Time, KeyCode, Cursor, Event and a
 * perspective Camera with its Transform. The engine fills these each frame; here the host's side
 * (the example or a test, acting as the player and the engine) sets them through the setters and
 * NewFrame, and the plugin reads them through the engine's own members.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Input
    {
        // Screen pixels, y up from the bottom edge, as the engine reports them.
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }

        // Host side: what happened to the buttons and keys in this frame.
        public static readonly HashSet<int> buttonsDown = new HashSet<int>();
        public static readonly HashSet<int> buttonsUp = new HashSet<int>();
        public static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();

        public static bool GetMouseButtonDown(int button) => buttonsDown.Contains(button);
        public static bool GetMouseButtonUp(int button) => buttonsUp.Contains(button);
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);

        // Host side: presses, releases and the wheel last one frame; the pointer stays put.
        public static void NewFrame()
        {
            buttonsDown.Clear();
            buttonsUp.Clear();
            keysDown.Clear();
            mouseScrollDelta = Vector2.zero;
        }
    }

    public static class Time
    {
        public static int frameCount { get; set; }
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
    }

    // The engine's codes: the top-row digits and the keypad digits each run consecutively.
    public enum KeyCode
    {
        Backspace = 8,
        Return = 13,
        Escape = 27,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271
    }

    public enum CursorLockMode
    {
        None,
        Locked
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
    }

    public enum EventType
    {
        Repaint
    }

    public class Event
    {
        public EventType type;

        public static Event current { get; set; }
    }

    public class Transform
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
    }

    public class Camera
    {
        public float fieldOfView = 60f;
        public readonly Transform transform = new Transform();

        // Perspective projection onto the whole screen: x and y in pixels from the bottom left, z
        // the depth along the view axis, negative behind the camera.
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float pixelsPerUnit = Screen.height * 0.5f
                / ((float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * local.z);
            return new Vector3(Screen.width * 0.5f + local.x * pixelsPerUnit,
                Screen.height * 0.5f + local.y * pixelsPerUnit, local.z);
        }
    }
}
