/*
 * Holds the game's global settings and constants in static fields, and saves and loads part of
 * them per signed-in gamer. The controlling gamepad index links the two: getControllingGamerIndex
 * finds that pad's gamer among the signed-in gamers, whose gamertag names the settings file, and
 * openSettingsContainer asks for a storage device for that pad. LoadSettings and SaveSettings
 * handle the same nine fields in the same order and give up silently on any failure.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Storage;

namespace SelroBex
{
    public enum GameType
    {
        Demo = 0
    }

    public static class TConfiguration
    {
        public const int MENUID_MAIN = 1;
        public const int MENUID_GAMECREATE = 2;
        public const int MENUID_JOINGAMESEARCH = 3;
        public const int MENUID_JOINGAMELIST = 5;
        public const int MENUID_INGAMEPAUSE = 7;
        public const int MENUID_CONTROLOPTIONS = 8;
        public const int MENUID_OPTIONS = 10;
        public const int MENUID_REPLAYS = 11;
        public const int MENUID_STOREDREPLAYS = 12;
        public const int MENUID_NETWORKOPTIONS = 15;
        public const int MENUID_HELP = 18;

        /// <summary>
        /// GAME_TYPE_START and GAME_TYPE_SINGLEPLAYER are both 0, and GAME_TYPE_MAX is one past the
        /// last type.
        /// </summary>
        public const int GAME_TYPE_START = 0;
        public const int GAME_TYPE_SINGLEPLAYER = 0;
        public const int GAME_TYPE_MULTIPLAYER_SYSTEM_LINK = 1;
        public const int GAME_TYPE_MULTIPLAYER_PRIVATE = 2;
        public const int GAME_TYPE_MULTIPLAYER_PUBLIC = 3;
        public const int GAME_TYPE_MAX = 4;

        public static class GAMETYPE
        {
            public const int GAMETYPE360_LINKCONNECTION = 1;
        }

        public const int MAX_PLAYERS = 8;
        public const int NUM_MAPS = 8;
        public const int MULTIPLAYER_FILTER_REGION_ANY = 0;
        public const int PROPERTY_INDEX_FOR_REGION_FILTER = 2;
        public const int version_number = 1;
        const string SETTINGS_CONTAINER = "Avatar Arena Action Settings";

        public static int gameType = GAME_TYPE_SINGLEPLAYER;
        public static int numPlayers = 4;
        public static int mapToPlay = 1;
        public static int multiplayerFilterRegion = MULTIPLAYER_FILTER_REGION_ANY;
        /// <summary>
        /// GameApp.startGame resets it to 0.
        /// </summary>
        public static volatile int loadPercentage;

        /// <summary>
        /// A value of -1 means no gamepad controls the game; SaveSettings then does nothing, and
        /// GameApp sets it back to -1 when the controlling gamer disconnects.
        /// </summary>
        public static int controllingPlayerGamePadIndex = -1;

        public static bool invertPitchAngleRotation = false;
        public static float playerRotationSpeedX = 0.7f;
        public static float playerRotationSpeedY = 0.7f;
        public static bool swapControls = false;
        public static bool allowNoAmmoAutoWeaponSwitch = true;
        public static bool muteOtherPlayers = false;
        public static bool doRecordNetdata = true;
        public static bool unlockBandwidth = false;
        public static float soundVolume = 1.0f;
        public static int crosshair_index = 0;
        public static bool localPlayerIsGod = false;
        public static bool loadNewAvatarModel = false;

        public static int getControllingGamerIndex()
        {
            return getControllingGamerIndex(controllingPlayerGamePadIndex);
        }

        /// <summary>
        /// Returns the position in SignedInGamers of the gamer on that pad, or -1 when the pad is
        /// -1 or nobody there is signed in.
        /// </summary>
        public static int getControllingGamerIndex(int padIndex)
        {
            if (padIndex == -1)
                return -1;
            for (int i = 0; i < Gamer.SignedInGamers.Count; i++)
            {
                if (Gamer.SignedInGamers[i].PlayerIndex == (PlayerIndex)padIndex)
                    return i;
            }
            return -1;
        }

        static string settingsFile()
        {
            // With no signed-in gamer on the controlling pad the index is -1 and this lookup
            // throws; both callers run it inside a try that swallows the exception.
            return Gamer.SignedInGamers[getControllingGamerIndex()].Gamertag + ".settings";
        }

        static StorageContainer openSettingsContainer()
        {
            // End is called straight after Begin, so this blocks until the device selector
            // completes; no device, or a disconnected one, gives null.
            StorageDevice device = StorageDevice.EndShowSelector(StorageDevice.BeginShowSelector((PlayerIndex)controllingPlayerGamePadIndex, null, null));
            if (device == null || !device.IsConnected)
                return null;
            return device.EndOpenContainer(device.BeginOpenContainer(SETTINGS_CONTAINER, null, null));
        }

        public static void LoadSettings()
        {
            try
            {
                using (StorageContainer container = openSettingsContainer())
                {
                    if (container == null || !container.FileExists(settingsFile()))
                        return;
                    // Fields are read in exactly the order SaveSettings writes them; a shorter
                    // file throws partway, leaving the fields read so far changed and the rest as
                    // they were.
                    using (BinaryReader reader = new BinaryReader(container.OpenFile(settingsFile(), FileMode.Open)))
                    {
                        invertPitchAngleRotation = reader.ReadBoolean();
                        playerRotationSpeedX = reader.ReadSingle();
                        playerRotationSpeedY = reader.ReadSingle();
                        swapControls = reader.ReadBoolean();
                        allowNoAmmoAutoWeaponSwitch = reader.ReadBoolean();
                        muteOtherPlayers = reader.ReadBoolean();
                        doRecordNetdata = reader.ReadBoolean();
                        multiplayerFilterRegion = reader.ReadInt32();
                        soundVolume = reader.ReadSingle();
                    }
                }
            }
            catch
            {
            }
        }

        public static void SaveSettings()
        {
            if (controllingPlayerGamePadIndex == -1)
                return;
            try
            {
                using (StorageContainer container = openSettingsContainer())
                {
                    if (container == null)
                        return;
                    // Only these nine fields are stored; gameType, numPlayers, mapToPlay,
                    // unlockBandwidth, crosshair_index and the remaining fields are not.
                    using (BinaryWriter writer = new BinaryWriter(container.CreateFile(settingsFile())))
                    {
                        writer.Write(invertPitchAngleRotation);
                        writer.Write(playerRotationSpeedX);
                        writer.Write(playerRotationSpeedY);
                        writer.Write(swapControls);
                        writer.Write(allowNoAmmoAutoWeaponSwitch);
                        writer.Write(muteOtherPlayers);
                        writer.Write(doRecordNetdata);
                        writer.Write(multiplayerFilterRegion);
                        writer.Write(soundVolume);
                    }
                }
            }
            catch
            {
            }
        }
    }
}
