/*
 * Changes how shout and say text looks by patching Terminal's four-parameter AddString overloads
 * and Chat.AddInworldText with Harmony. One transpiler serves both targets. It swaps a stored
 * string.ToUpper() call for KeepTypedCase, and swaps Color.yellow and Color.white reads for
 * ShoutColor and SayColor. Case and colour are therefore decided from plugin config each time the
 * patched code runs. Hex colours from config are parsed once and cached per entry, and a prefix on
 * AddInworldText can skip the floating text for shouts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CyveTix;

/// <summary>
/// Cosmetic shout / say text. `HideOverHead` suppresses the floating world-space
/// text over characters (Talker.Type.Shout only).
/// </summary>
internal static class ChatShoutText
{
    /// <summary>
    /// Fallback say colour when the say switch is on but no valid hex value is configured.
    /// </summary>
    private static readonly Color LightGrey = new Color(0.78f, 0.78f, 0.78f, 1f);

    /// <summary>
    /// Set only by the Terminal formatter patches; success or failure of the AddInworldText patch
    /// leaves it unchanged.
    /// </summary>
    private static bool _applied;
    /// <summary>
    /// Each source/colour pair caches the last hex string parsed and its Color; the source is reset
    /// to null on empty or bad input, so the next read parses again.
    /// </summary>
    private static string _shoutHexSource;
    private static Color _shoutHex;
    private static string _sayHexSource;
    private static Color _sayHex;

    public static void Apply(Harmony harmony)
    {
        // Reset first so Applied reflects only the formatters patched by this call.
        _applied = false;
        foreach (var method in ShoutFormatters())
        {
            if (PatchToUpper(harmony, method))
            {
                _applied = true;
            }
        }

        // Gets both the shout-hiding prefix and the same transpiler; any patch exception is
        // swallowed, leaving the Terminal patches in place.
        var addInworld = AccessTools.Method(typeof(Chat), "AddInworldText");
        if (addInworld != null)
        {
            try
            {
                harmony.Patch(addInworld,
                    prefix: new HarmonyMethod(typeof(ChatShoutText), nameof(HideOverHead)),
                    transpiler: new HarmonyMethod(typeof(ChatShoutText), nameof(ReplaceToUpper)));
            }
            catch (Exception)
            {
            }
        }
    }

    public static bool Applied => _applied;

    /// <summary>
    /// Terminal's shout formatters are its four-parameter AddString overloads.
    /// </summary>
    private static IEnumerable<System.Reflection.MethodInfo> ShoutFormatters()
    {
        // Only methods declared on Terminal itself are scanned, and any overload named AddString
        // with exactly four parameters qualifies.
        foreach (var method in AccessTools.GetDeclaredMethods(typeof(Terminal)))
        {
            if (method.Name == "AddString" && method.GetParameters().Length == 4)
            {
                yield return method;
            }
        }
    }

    private static bool PatchToUpper(Harmony harmony, System.Reflection.MethodInfo target)
    {
        if (target == null)
        {
            return false;
        }

        try
        {
            // A failing patch returns false instead of throwing, so the loop in Apply goes on to
            // the next overload.
            harmony.Patch(target,
                transpiler: new HarmonyMethod(typeof(ChatShoutText), nameof(ReplaceToUpper)));
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static IEnumerable<CodeInstruction> ReplaceToUpper(IEnumerable<CodeInstruction> instructions)
    {
        // Only the parameterless ToUpper overload is matched.
        var ownToUpper = AccessTools.Method(typeof(string), nameof(string.ToUpper), Type.EmptyTypes);
        var keepTyped = AccessTools.Method(typeof(ChatShoutText), nameof(KeepTypedCase));
        var shoutColor = AccessTools.Method(typeof(ChatShoutText), nameof(ShoutColor));
        var sayColor = AccessTools.Method(typeof(ChatShoutText), nameof(SayColor));
        var white = AccessTools.PropertyGetter(typeof(Color), nameof(Color.white));
        var yellow = AccessTools.PropertyGetter(typeof(Color), nameof(Color.yellow));

        var list = instructions.ToList();
        for (var i = 0; i < list.Count; i++)
        {
            var inst = list[i];
            // The string instance is already on the stack, so a call to the static
            // KeepTypedCase(string) takes the same value and leaves a string. StoresResult limits
            // this to a ToUpper whose result is stored immediately.
            if (inst.opcode == OpCodes.Callvirt && inst.operand == (object)ownToUpper && StoresResult(list, i))
            {
                inst.opcode = OpCodes.Call;
                inst.operand = keepTyped;
                continue;
            }

            // Every Color.yellow read in the patched method becomes ShoutColor(), and every
            // Color.white read becomes SayColor(). Both take no arguments and return a Color, so
            // the stack stays balanced.
            if (yellow != null && (inst.opcode == OpCodes.Call || inst.opcode == OpCodes.Callvirt) && inst.operand == (object)yellow)
            {
                inst.opcode = OpCodes.Call;
                inst.operand = shoutColor;
                continue;
            }

            if (white != null && (inst.opcode == OpCodes.Call || inst.opcode == OpCodes.Callvirt) && inst.operand == (object)white)
            {
                inst.opcode = OpCodes.Call;
                inst.operand = sayColor;
            }
        }

        return list;
    }

    /// <summary>
    /// Shout text colour: when the shout colour switch is on, use the configured
    /// hex colour or white; otherwise keep vanilla yellow.
    /// </summary>
    public static Color ShoutColor()
    {
        // Unlike SayColor, this depends only on ShoutWhite and not on ChatSettingsOn.
        if (CyveTixPlugin.ShoutWhite != null && CyveTixPlugin.ShoutWhite.Value)
        {
            if (TryHexColor(CyveTixPlugin.ShoutColorHex, ref _shoutHexSource, ref _shoutHex, out var custom))
            {
                return custom;
            }

            return Color.white;
        }

        return Color.yellow;
    }

    /// <summary>
    /// Say text colour: when chat settings and the say colour switch are on, use
    /// the configured hex colour or light grey; otherwise keep white.
    /// </summary>
    public static Color SayColor()
    {
        if (CyveTixPlugin.ChatSettingsOn() && CyveTixPlugin.SayLightGrey != null && CyveTixPlugin.SayLightGrey.Value)
        {
            if (TryHexColor(CyveTixPlugin.SayColorHex, ref _sayHexSource, ref _sayHex, out var custom))
            {
                return custom;
            }

            return LightGrey;
        }

        return Color.white;
    }

    /// <summary>
    /// Parse a '#rrggbb' / '#rgb' / '#rrggbbaa' config value into a Color,
    /// caching the last parsed source so the per-message read stays cheap.
    /// Returns false for an empty or malformed value (caller falls back).
    /// </summary>
    private static bool TryHexColor(ConfigEntry<string> entry, ref string source, ref Color cached, out Color color)
    {
        color = default;
        // A null entry is treated the same as an empty value.
        var text = entry == null ? null : entry.Value;
        if (string.IsNullOrWhiteSpace(text))
        {
            source = null;
            return false;
        }

        // The cache compares the raw, untrimmed text, so a value that differs only by spaces is
        // parsed again.
        if (text == source)
        {
            color = cached;
            return true;
        }

        if (!TryParseHex(text, out color))
        {
            source = null;
            return false;
        }

        source = text;
        cached = color;
        return true;
    }

    private static bool TryParseHex(string text, out Color color)
    {
        color = default;
        // Surrounding whitespace and one leading '#' are removed before the length check.
        var h = text.Trim();
        if (h.StartsWith("#", StringComparison.Ordinal))
        {
            h = h.Substring(1);
        }

        if (h.Length == 3)
        {
            // Each digit is doubled, so "#f80" becomes "ff8800".
            h = new string(new[] { h[0], h[0], h[1], h[1], h[2], h[2] });
        }

        if (h.Length != 6 && h.Length != 8)
        {
            return false;
        }

        uint v;
        try
        {
            // Non-hex digits make Convert throw, and that is reported as false.
            v = Convert.ToUInt32(h, 16);
        }
        catch (Exception)
        {
            return false;
        }

        // "ff8800" gives v = 0xFF8800, so r = 1, g = 136/255 ≈ 0.53, b = 0 and a = 1. In eight
        // digits the last byte is alpha, so "ff880080" has a ≈ 0.50.
        color = h.Length == 6
            ? new Color(((v >> 16) & 0xff) / 255f, ((v >> 8) & 0xff) / 255f, (v & 0xff) / 255f, 1f)
            : new Color(((v >> 24) & 0xff) / 255f, ((v >> 16) & 0xff) / 255f, ((v >> 8) & 0xff) / 255f, (v & 0xff) / 255f);
        return true;
    }

    /// <summary>Only touch the result of the shout formatter's final assignment.</summary>
    private static bool StoresResult(List<CodeInstruction> instructions, int index)
    {
        if (index + 1 >= instructions.Count)
        {
            return false;
        }

        // Only these store opcodes count; the short stloc.0 to stloc.3 forms do not match.
        var next = instructions[index + 1].opcode;
        return next == OpCodes.Starg || next == OpCodes.Starg_S || next == OpCodes.Stloc || next == OpCodes.Stloc_S || next == OpCodes.Stfld;
    }

    /// <summary>
    /// Optionally skip only float text for shouts.
    /// </summary>
    private static bool HideOverHead(Talker.Type type)
    {
        // Harmony binds `type` by name to the original's parameter. Returning false skips
        // AddInworldText for that shout, and returning true lets it run.
        if (type != Talker.Type.Shout)
        {
            return true;
        }

        return CyveTixPlugin.HideShoutOverHead == null || !CyveTixPlugin.HideShoutOverHead.Value;
    }

    /// <summary>
    /// Only when our separate master is on; otherwise always ToUpper.
    /// </summary>
    public static string KeepTypedCase(string text)
    {
        if (text == null)
        {
            return null;
        }

        // With the master switch off, the original upper-casing is kept.
        if (!CyveTixPlugin.ChatSettingsOn())
        {
            return text.ToUpper();
        }

        // With the master switch on, a missing or false setting returns the text as typed ("Hi"
        // stays "Hi"), and only true upper-cases it.
        if (CyveTixPlugin.ShoutKeepsCapitalization == null || !CyveTixPlugin.ShoutKeepsCapitalization.Value)
        {
            return text;
        }

        return text.ToUpper();
    }
}
