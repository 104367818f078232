/*
 * Holding either Alt key frees and shows the mouse cursor, provided the combat and alt-cursor
 * options are on, the game window has focus, a local player exists and no game UI already owns the
 * cursor. Refresh recomputes Active and relocks the cursor once, when Active falls from true to
 * false. Apply re-asserts the free cursor while Active, and Tick, Update and OnBeforeRender each
 * call it.
 */
using System;
using UnityEngine;

namespace Brimevel.Iconsee;

internal static class CombatCursor
{
    /// <summary>
    /// Last frame's Active, used to find the moment the state switches off.
    /// </summary>
    private static bool _wasActive;

    internal static bool ControlsPatched;
    internal static bool Active { get; private set; }

    internal static void Tick()
    {
        Refresh();
        Apply();
    }

    internal static void OnBeforeRender()
    {
        try { Apply(); }
        catch (Exception e) { Plugin.ReportOnce("CombatCursorRender", e); }
    }

    /// <summary>
    /// Returns whether the Alt cursor is in effect after refreshing it.
    /// </summary>
    internal static bool Update()
    {
        Refresh();
        if (!Active) return false;
        Apply();
        return true;
    }

    private static void Refresh()
    {
        Active = (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) && Compute();
        // Releasing only on the falling edge keeps the cursor from being relocked every frame
        // while the feature is idle.
        if (_wasActive && !Active) Release();
        _wasActive = Active;
    }

    private static void Apply()
    {
        if (!Active) return;
        // A failing ZCursor call is ignored, so the Unity cursor settings below still apply.
        try { ZCursor.Show(); } catch { }
        UnityEngine.Cursor.lockState = CursorLockMode.None;
        UnityEngine.Cursor.visible = true;
    }

    private static void Release()
    {
        // When a game window, map, console or chat holds the cursor, it is left as the game set
        // it.
        if (GameOwnsCursor()) return;
        if (Player.m_localPlayer == null) return;
        try { ZCursor.Hide(); } catch { }
        UnityEngine.Cursor.lockState = CursorLockMode.Locked;
        UnityEngine.Cursor.visible = false;
    }

    private static bool Compute()
    {
        if (!Plugin.CombatEnabled.Value) return false;
        if (!Plugin.CombatAltCursor.Value) return false;
        if (!Application.isFocused || Player.m_localPlayer == null) return false;
        return !GameOwnsCursor();
    }

    internal static bool GameOwnsCursor()
    {
        if (MapAccess.AnyWindowOpen()) return true;
        if (MapAccess.IsMapOpen()) return true;
        if (Hud.IsPieceSelectionVisible()) return true;
        if (Console.IsVisible()) return true;
        var chat = Chat.instance;
        if (chat != null && chat.HasFocus()) return true;
        return false;
    }

    /// <summary>
    /// A separate check for text entry, covering input fields, the text prompt, console and chat.
    /// </summary>
    internal static bool Typing()
    {
        if (UiUtil.TypingInField()) return true;
        if (TextInput.IsVisible()) return true;
        if (Console.IsVisible()) return true;
        var chat = Chat.instance;
        return chat != null && chat.HasFocus();
    }
}
