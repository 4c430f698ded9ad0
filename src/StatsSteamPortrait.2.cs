using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CyveTix
{
    // Resolves the local player's Steam avatar by reflection over Steamworks, so no
    // extra assembly dependency is needed and a missing/changed API simply yields
    // no texture instead of failing.
    internal static class StatsSteamPortrait
    {
        /// <summary>
        /// Set once on the first lookup and never reset, so a failed lookup is not retried for the
        /// rest of the session.
        /// </summary>
        private static bool _looked;
        private static Type _steamIdType;
        private static MethodInfo _getSteamId;
        private static MethodInfo _getAvatar;
        private static MethodInfo _getImageSize;
        private static MethodInfo _getImageRgba;

        /// <summary>
        /// Returns false rather than throwing whenever Steam is unavailable, the avatar is not
        /// loaded yet, or any reflected call fails.
        /// </summary>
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
                // Zero or a negative handle means there is no avatar image to read yet, so the
                // call ends with no texture.
                int handle = (int)_getAvatar.Invoke(null, new[] { steamId });
                if (handle <= 0)
                {
                    return false;
                }
                // The width and height are out parameters, so they are read back from this array
                // after the call.
                object[] size = { handle, (uint)0, (uint)0 };
                if (!(bool)_getImageSize.Invoke(null, size))
                {
                    return false;
                }
                uint width = (uint)size[1];
                uint height = (uint)size[2];
                // The 2048 cap keeps width * height * 4 well inside int range. For example, 2048 *
                // 2048 * 4 = 16,777,216 bytes.
                if (width < 1 || height < 1 || width > 2048 || height > 2048)
                {
                    return false;
                }
                int bytes = (int)(width * height) * 4;
                byte[] rgba = new byte[bytes];
                if (!(bool)_getImageRgba.Invoke(null, new object[] { handle, rgba, bytes }))
                {
                    return false;
                }
                // Steam returns the image top-down; Unity textures sample bottom-up.
                FlipVertical(rgba, (int)width, (int)height);
                // A single mip level keeps the texture at exactly width * height * 4 bytes, which
                // is the length LoadRawTextureData expects for RGBA32.
                Texture2D result = new Texture2D((int)width, (int)height, TextureFormat.RGBA32, false);
                result.LoadRawTextureData(rgba);
                // Passing true for the second argument makes the texture non-readable after the
                // upload, so its pixels cannot be read back on the CPU.
                result.Apply(false, true);
                texture = result;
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
            byte[] row = new byte[rowBytes];
            // Rows are swapped in pairs, so a middle row in an odd height stays where it is. With
            // height 5, rows 0↔4 and 1↔3 are swapped.
            for (int y = 0; y < height / 2; y++)
            {
                int top = y * rowBytes;
                int bottom = (height - 1 - y) * rowBytes;
                System.Buffer.BlockCopy(rgba, top, row, 0, rowBytes);
                System.Buffer.BlockCopy(rgba, bottom, rgba, top, rowBytes);
                System.Buffer.BlockCopy(row, 0, rgba, bottom, rowBytes);
            }
        }

        private static bool Lookup()
        {
            if (_looked)
            {
                // A cached success is reported only by _getSteamId here, even though the first
                // call required all four methods.
                return _getSteamId != null;
            }
            _looked = true;
            Type friends = AccessTools.TypeByName("Steamworks.SteamFriends");
            Type user = AccessTools.TypeByName("Steamworks.SteamUser");
            Type utils = AccessTools.TypeByName("Steamworks.SteamUtils");
            _steamIdType = AccessTools.TypeByName("Steamworks.CSteamID");
            _getSteamId = user != null ? AccessTools.Method(user, "GetSteamID") : null;
            _getAvatar = friends != null && _steamIdType != null
                ? AccessTools.Method(friends, "GetMediumFriendAvatar", new[] { _steamIdType })
                : null;
            _getImageSize = utils != null ? AccessTools.Method(utils, "GetImageSize") : null;
            _getImageRgba = utils != null ? AccessTools.Method(utils, "GetImageRGBA") : null;
            return _getSteamId != null && _getAvatar != null && _getImageSize != null && _getImageRgba != null;
        }
    }
}
