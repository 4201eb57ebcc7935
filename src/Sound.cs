/*
 * Plays sound effects at a volume and pan set by their position relative to a listener that
 * calcFrame updates. If audio hardware is missing, loading stops at the failure and every slot not
 * yet loaded stays null, which play treats as silence.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;

namespace SelroBex
{
    public enum SoundID
    {
        MENU_ESC = 0,
        MENU_SELECT = 1,
        MENU_ERROR = 19
    }

    public static class Sound
    {
        public const int NUM_SOUNDS = 32;
        public const int SND_EXPLOSION = 13;
        public const int SMALL_EXPLOSION = 14;
        public const int CONCUSSION_EXPLOSION = 18;
        const float HEARING_DISTANCE = 2048.0f;

        static SoundEffect[] sounds;
        static Vector3 listenerPosition;
        static Vector3 listenerRight = Vector3.Right;

        public static void Init(ContentManager content)
        {
            sounds = new SoundEffect[NUM_SOUNDS];
            try
            {
                for (int i = 0; i < NUM_SOUNDS; i++)
                    sounds[i] = content.Load<SoundEffect>("Sounds/sound" + i);
            }
            catch (NoAudioHardwareException)
            {
            }
        }

        public static void calcFrame(Vector3 listenerPos, Vector3 cameraAngle)
        {
            listenerPosition = listenerPos;
            // Only the camera's yaw turns the listener; pitch and roll are ignored.
            listenerRight = Vector3.Transform(Vector3.Right, Matrix.CreateRotationY(cameraAngle.Y));
        }

        public static void playSound(int id)
        {
            play(id, TConfiguration.soundVolume, 0.0f);
        }

        public static void playSound(int id, Vector3 pos)
        {
            Vector3 direction = pos - listenerPosition;
            float distance = direction.Length();
            // The volume falls linearly to zero at HEARING_DISTANCE: at 1024 units it is half of
            // soundVolume, and at 2048 or more play drops the sound.
            float volume = TConfiguration.soundVolume * MathHelper.Clamp(1.0f - distance / HEARING_DISTANCE, 0.0f, 1.0f);
            // The pan is the cosine between the direction to the sound and the listener's right,
            // so 1 is fully right and -1 fully left; a sound at the listener is centred.
            float pan = distance > 0.0f ? Vector3.Dot(direction / distance, listenerRight) : 0.0f;
            play(id, volume, pan);
        }

        static void play(int id, float volume, float pan)
        {
            if (sounds == null || sounds[id] == null || volume <= 0.0f)
                return;
            try
            {
                sounds[id].Play(volume, 0.0f, pan);
            }
            catch (Exception)
            {
            }
        }
    }
}
