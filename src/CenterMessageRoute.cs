using System.Reflection;
using HarmonyLib;
using SeneaLUI.Hud;
using UnityEngine;

namespace CyveTix;

/// <summary>
/// Routes VANILLA center popups (<c>MessageType.Center</c>) into SeneaL's Notices
/// model so they share one stack with every other notice.
///
/// <para>
/// <b>How it routes:</b> on a Center message carrying an icon, we try <c>Notices.TryMessage</c>
/// to stack it with whatever is already showing. If Notices declines or is missing, the message
/// is shown as a top-left message instead so nothing is dropped.
/// Text-only centers are never passed to Notices; vanilla keeps the message.
/// </para>
/// </summary>
internal static class CenterMessageRoute
{
    /// <summary>
    /// Null when SeneaLUI is not loaded.
    /// </summary>
    private static MethodInfo? _tryMessage;

    public static void Apply(Harmony harmony)
    {
        MethodInfo? target = AccessTools.Method(typeof(MessageHud), "ShowMessage");
        if (target == null)
        {
            return;
        }

        // Returning false from the prefix skips the stock ShowMessage.
        harmony.Patch(target, prefix: new HarmonyMethod(typeof(CenterMessageRoute), nameof(Prefix)));

        // Notices.TryMessage returns whether SeneaL claimed the message. If it is not found
        // we fall back to the top-left message.
        _tryMessage = AccessTools.Method("SeneaLUI.Hud.Notices:TryMessage");
    }

    private static bool Prefix(
        MessageHud __instance,
        MessageHud.MessageType type,
        string text,
        int amount,
        Sprite? icon)
    {
        // Off when the config entry does not exist.
        bool on = CyveTixPlugin.CenterMessageToNotices != null
                  && CyveTixPlugin.CenterMessageToNotices.Value;
        if (!on)
        {
            return true;
        }

        if (type != MessageHud.MessageType.Center || string.IsNullOrEmpty(text))
        {
            return true;
        }

        // Text-only centers stay on stock MessageHud.ShowMessage.
        if (icon == null)
        {
            return true;
        }

        bool claimed = false;
        bool tried = false;
        if (_tryMessage != null)
        {
            // The argument order must match TryMessage's parameters. A non-bool result counts as
            // declined.
            object? result = _tryMessage.Invoke(null, new object[] { __instance, type, text, amount, icon! });
            if (result is bool b)
            {
                claimed = b;
                tried = true;
            }
        }

        if (tried && claimed)
        {
            return false; // SeneaL rendered it into its notice stack.
        }

        // Notices declined or is missing: show it as a top-left message.
        __instance.ShowMessage(MessageHud.MessageType.TopLeft, text, amount, icon, false, true);
        // The nested call re-enters this prefix as TopLeft and passes through to stock code, so
        // this only suppresses the Center display.
        return false;
    }
}
