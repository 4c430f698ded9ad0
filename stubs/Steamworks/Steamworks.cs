// Stand-in for Steamworks.NET: the local user's id and a medium avatar, a 64x64 RGBA image the
// stand-in makes (a diagonal gradient), served through the image handle calls the game uses.
namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
    }

    public static class SteamAPI
    {
        public static bool Initialized { get; private set; }
        public static bool Init() => Initialized = true;
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() => new CSteamID(76561190000000001UL);
    }

    public static class SteamFriends
    {
        internal const int AvatarHandle = 7;

        /// <summary>The avatar's image handle; 0 before Steam is up.</summary>
        public static int GetMediumFriendAvatar(CSteamID id) => SteamAPI.Initialized ? AvatarHandle : 0;
    }

    public static class SteamUtils
    {
        public const int AvatarSize = 64;

        public static bool GetImageSize(int image, out uint width, out uint height)
        {
            width = height = image == SteamFriends.AvatarHandle ? (uint)AvatarSize : 0u;
            return width > 0;
        }

        public static bool GetImageRGBA(int image, byte[] dest, int destBufferSize)
        {
            if (image != SteamFriends.AvatarHandle || destBufferSize < AvatarSize * AvatarSize * 4) return false;
            for (int y = 0; y < AvatarSize; y++)
                for (int x = 0; x < AvatarSize; x++)
                {
                    int i = (y * AvatarSize + x) * 4;
                    dest[i] = (byte)(x * 4);
                    dest[i + 1] = (byte)(y * 4);
                    dest[i + 2] = 160;
                    dest[i + 3] = 255;
                }
            return true;
        }
    }
}
