/*
 * Looks the Steamworks methods up once, then on each TryGetLocal asks Steam for the local user's
 * ID, the avatar handle, its size and its pixel bytes, in that order. Any missing method, refused
 * step, implausible size or thrown exception ends in false with a null texture. Each success
 * builds a new Texture2D that is no longer readable on the CPU and is handed to the caller.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CyveTix;

// Local player's Steam avatar for the Stats character card. Steamworks is reached by reflection:
// we call SteamFriends.GetMediumFriendAvatar, fetch the RGBA, and build a Texture2D.
internal static class StatsSteamPortrait
{
    private static bool _looked;
    private static Type _steamIdType;
    private static MethodInfo _getSteamId;
    private static MethodInfo _getAvatar;
    private static MethodInfo _getImageSize;
    private static MethodInfo _getImageRgba;

    public static bool TryGetLocal(out Texture2D texture)
    {
        texture = null;
        if (!Lookup())
        {
            return false;
        }

        try
        {
            object steamId = _getSteamId.Invoke(null, null);
            if (steamId == null)
            {
                return false;
            }

            // The handle is unboxed straight to int. A handle of zero or less counts as no avatar,
            // and a return of any other type throws and lands in the catch.
            int handle = (int)_getAvatar.Invoke(null, new object[] { steamId });
            if (handle <= 0)
            {
                return false;
            }

            // The two 0u entries fill the out parameters. Reflection writes the width and height
            // back into this array, and seeding them as uint keeps the unboxing below valid.
            object[] sizeArgs = { handle, 0u, 0u };
            if (!(bool)_getImageSize.Invoke(null, sizeArgs))
            {
                return false;
            }

            uint width = (uint)sizeArgs[1];
            uint height = (uint)sizeArgs[2];
            // Reject implausible sizes before allocating the pixel buffer.
            if (width < 1 || height < 1 || width > 2048 || height > 2048)
            {
                return false;
            }

            // At the 2048 cap this is 2048 × 2048 × 4 = 16,777,216 bytes, which fits in an int;
            // checked turns any overflow into an exception that the catch turns into false.
            int byteCount = checked((int)(width * height)) * 4;
            byte[] rgba = new byte[byteCount];
            if (!(bool)_getImageRgba.Invoke(null, new object[] { handle, rgba, byteCount }))
            {
                return false;
            }

            // Steam delivers rows top to bottom, while Unity's raw texture data starts at the
            // bottom row; flip in place. Both use 4 bytes per RGBA pixel.
            FlipVertical(rgba, (int)width, (int)height);

            // RGBA32 matches the four bytes per pixel. Apply with makeNoLongerReadable frees the
            // CPU copy, so the pixels can't be read back afterwards.
            Texture2D tex = new Texture2D((int)width, (int)height, TextureFormat.RGBA32, false);
            tex.LoadRawTextureData(rgba);
            tex.Apply(false, true);
            texture = tex;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static void FlipVertical(byte[] rgba, int width, int height)
    {
        int rowBytes = width * 4;
        byte[] tmp = new byte[rowBytes];
        // Only swap the first half of rows with their mirrored counterparts.
        for (int i = 0; i < height / 2; i++)
        {
            // For a height of 5, rows 0↔4 and 1↔3 swap and the middle row 2 stays put; at width 64
            // each row is 256 bytes.
            int a = i * rowBytes;
            int b = (height - 1 - i) * rowBytes;
            Buffer.BlockCopy(rgba, a, tmp, 0, rowBytes);
            Buffer.BlockCopy(rgba, b, rgba, a, rowBytes);
            Buffer.BlockCopy(tmp, 0, rgba, b, rowBytes);
        }
    }

    private static bool Lookup()
    {
        if (_looked)
        {
            return _getSteamId != null;
        }

        // Flagged before resolving, so the type search runs at most once per session even when
        // Steamworks is absent.
        _looked = true;
        Type steamFriendsType = AccessTools.TypeByName("Steamworks.SteamFriends");
        Type steamUserType = AccessTools.TypeByName("Steamworks.SteamUser");
        Type steamUtilsType = AccessTools.TypeByName("Steamworks.SteamUtils");
        _steamIdType = AccessTools.TypeByName("Steamworks.CSteamID");

        _getSteamId = steamUserType != null
            ? AccessTools.Method(steamUserType, "GetSteamID")
            : null;
        _getAvatar = steamFriendsType != null && _steamIdType != null
            ? AccessTools.Method(steamFriendsType, "GetMediumFriendAvatar", new[] { _steamIdType })
            : null;
        _getImageSize = steamUtilsType != null
            ? AccessTools.Method(steamUtilsType, "GetImageSize")
            : null;
        _getImageRgba = steamUtilsType != null
            ? AccessTools.Method(steamUtilsType, "GetImageRGBA")
            : null;

        return _getSteamId != null && _getAvatar != null && _getImageSize != null && _getImageRgba != null;
    }
}
