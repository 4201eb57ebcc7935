using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Storage;
using SelroBex;

namespace SelroBex
{
    public class PlayerInputKeypad
    {
        static bool didJump = false;

        private static byte getBestWeaponWithAmmoForPlayer(EntityPlayer player)
        {
            int currentWeapon = player.clCurrentWeaponFlag.ValueThreshhold50();
            int availableWeapons = player.clCurrentSvAvailableWeaponsFlag;
            if ((availableWeapons & 64) != 0 && player.ammo_rod != 0)
                return 64;
            if (currentWeapon == 2 || currentWeapon == 8)
            {
                if ((availableWeapons & 4) != 0 && player.ammo_shells != 0)
                    return 4;
                if ((availableWeapons & 32) != 0 && player.ammo_rockets != 0)
                    return 32;
                if ((availableWeapons & 16) != 0 && player.ammo_rockets != 0)
                    return 16;
            }
            if (currentWeapon == 4)
            {
                if ((availableWeapons & 8) != 0 && player.ammo_bullets != 0)
                    return 8;
                if ((availableWeapons & 32) != 0 && player.ammo_rockets != 0)
                    return 32;
                if ((availableWeapons & 16) != 0 && player.ammo_rockets != 0)
                    return 16;
            }
            if (currentWeapon == 16 || currentWeapon == 32)
            {
                if ((availableWeapons & 4) != 0 && player.ammo_shells != 0)
                    return 4;
                if ((availableWeapons & 8) != 0 && player.ammo_bullets != 0)
                    return 8;
                if ((availableWeapons & 2) != 0 && player.ammo_bullets != 0)
                    return 2;
            }
            if (currentWeapon == 64 || currentWeapon == 128)
            {
                if ((availableWeapons & 8) != 0 && player.ammo_bullets != 0)
                    return 8;
                if ((availableWeapons & 4) != 0 && player.ammo_shells != 0)
                    return 4;
                if ((availableWeapons & 2) != 0 && player.ammo_bullets != 0)
                    return 2;
                if ((availableWeapons & 32) != 0 && player.ammo_rockets != 0)
                    return 32;
                if ((availableWeapons & 16) != 0 && player.ammo_rockets != 0)
                    return 16;
            }
            return 1;
        }

        public static void setInput(GamePadState gamePadState, EntityPlayer controlledPlayer, int ms)
        {
            Vector3 wantedRelativeSpeed = new Vector3();
            Vector3 wantedDeltaAngle = new Vector3();
            if (!TConfiguration.swapControls)
            {
                if (Math.Abs(gamePadState.ThumbSticks.Left.X) > 0.1)
                    wantedRelativeSpeed.X = gamePadState.ThumbSticks.Left.X * 110f;
                if (Math.Abs(gamePadState.ThumbSticks.Left.Y) > 0.1f)
                    wantedRelativeSpeed.Z = -gamePadState.ThumbSticks.Left.Y * 110f;
            }
            else
            {
                if (Math.Abs(gamePadState.ThumbSticks.Right.X) > 0.1)
                    wantedRelativeSpeed.X = gamePadState.ThumbSticks.Right.X * 110f;
                if (Math.Abs(gamePadState.ThumbSticks.Right.Y) > 0.1f)
                    wantedRelativeSpeed.Z = -gamePadState.ThumbSticks.Right.Y * 110f;
            }
            if (!TConfiguration.swapControls && gamePadState.Triggers.Left > 0.1f || TConfiguration.swapControls && gamePadState.Triggers.Right > 0.1f)
            {
                if (!didJump)
                    wantedRelativeSpeed.Y = 110f;
                didJump = true;
            }
            else
                didJump = false;
            controlledPlayer.clWantedRelativeSpeed = wantedRelativeSpeed;
            if (!TConfiguration.swapControls)
            {
                if (Math.Abs(gamePadState.ThumbSticks.Right.X) > 0.1)
                    wantedDeltaAngle.Y = -gamePadState.ThumbSticks.Right.X;
                if (Math.Abs(gamePadState.ThumbSticks.Right.Y) > 0.1f)
                {
                    if (!TConfiguration.invertPitchAngleRotation)
                        wantedDeltaAngle.X = gamePadState.ThumbSticks.Right.Y;
                    else
                        wantedDeltaAngle.X -= gamePadState.ThumbSticks.Right.Y;
                }
            }
            else
            {
                if (Math.Abs(gamePadState.ThumbSticks.Left.X) > 0.1)
                    wantedDeltaAngle.Y = -gamePadState.ThumbSticks.Left.X;
                if (Math.Abs(gamePadState.ThumbSticks.Left.Y) > 0.1f)
                {
                    if (!TConfiguration.invertPitchAngleRotation)
                        wantedDeltaAngle.X = gamePadState.ThumbSticks.Left.Y;
                    else
                        wantedDeltaAngle.X -= gamePadState.ThumbSticks.Left.Y;
                }
            }
            if (gamePadState.Buttons.RightStick == ButtonState.Pressed || gamePadState.Buttons.LeftStick == ButtonState.Pressed)
            {
                wantedDeltaAngle.X *= 2f;
                wantedDeltaAngle.Y *= 2f;
            }
            int currentWeapon = controlledPlayer.clCurrentWeaponFlag.ValueThreshhold50();
            int wantedWeapon = controlledPlayer.clCurrentWeaponFlag.NextWantedValue();
            int availableWeapons = controlledPlayer.clCurrentSvAvailableWeaponsFlag;
            if (controlledPlayer.clCurrentSvAvailableWeaponsFlag > controlledPlayer.clPreviousSvAvailableWeaponsFlag && TConfiguration.allowNoAmmoAutoWeaponSwitch)
            {
                if ((controlledPlayer.clPreviousSvAvailableWeaponsFlag & 64) == 0 && (controlledPlayer.clCurrentSvAvailableWeaponsFlag & 64) != 0 && currentWeapon < 64 && controlledPlayer.ammo_rod > 0)
                    wantedWeapon = 64;
                else if ((controlledPlayer.clPreviousSvAvailableWeaponsFlag & 32) == 0 && (controlledPlayer.clCurrentSvAvailableWeaponsFlag & 32) != 0 && currentWeapon < 32 && controlledPlayer.ammo_rockets > 0)
                    wantedWeapon = 32;
                else if ((controlledPlayer.clPreviousSvAvailableWeaponsFlag & 8) == 0 && (controlledPlayer.clCurrentSvAvailableWeaponsFlag & 8) != 0 && currentWeapon < 8 && controlledPlayer.ammo_bullets > 0)
                    wantedWeapon = 8;
            }
            controlledPlayer.clPreviousSvAvailableWeaponsFlag = controlledPlayer.clCurrentSvAvailableWeaponsFlag;
            if (gamePadState.Buttons.RightShoulder == ButtonState.Released)
            {
                if (gamePadState.Buttons.Y == ButtonState.Pressed || gamePadState.DPad.Up == ButtonState.Pressed)
                {
                    if (currentWeapon != 2)
                        wantedWeapon = 2;
                    else
                        wantedWeapon = 1;
                }
                if (gamePadState.Buttons.B == ButtonState.Pressed || gamePadState.DPad.Right == ButtonState.Pressed)
                {
                    if (currentWeapon == 4)
                        wantedWeapon = 8;
                    else if (currentWeapon == 8)
                        wantedWeapon = 16;
                    else
                        wantedWeapon = 4;
                }
                if (gamePadState.Buttons.X == ButtonState.Pressed || gamePadState.DPad.Left == ButtonState.Pressed)
                    wantedWeapon = 32;
                if (gamePadState.Buttons.A == ButtonState.Pressed || gamePadState.DPad.Down == ButtonState.Pressed)
                {
                    if (currentWeapon != 64)
                        wantedWeapon = 64;
                    else
                        wantedWeapon = 128;
                }
            }
            else
            {
                if (gamePadState.Buttons.Y == ButtonState.Pressed || gamePadState.DPad.Up == ButtonState.Pressed)
                {
                    if (currentWeapon != 1)
                        wantedWeapon = 1;
                    else
                        wantedWeapon = 2;
                }
                if (gamePadState.Buttons.B == ButtonState.Pressed || gamePadState.DPad.Right == ButtonState.Pressed)
                {
                    if (currentWeapon == 8)
                        wantedWeapon = 4;
                    else if (currentWeapon == 4)
                        wantedWeapon = 16;
                    else
                        wantedWeapon = 8;
                }
                if (gamePadState.Buttons.X == ButtonState.Pressed || gamePadState.DPad.Left == ButtonState.Pressed)
                    wantedWeapon = 16;
                if (gamePadState.Buttons.A == ButtonState.Pressed || gamePadState.DPad.Down == ButtonState.Pressed)
                {
                    if (currentWeapon != 64)
                        wantedWeapon = 64;
                    else
                        wantedWeapon = 128;
                }
            }
            if ((wantedWeapon & availableWeapons) == 0)
                wantedWeapon = controlledPlayer.clCurrentWeaponFlag.NextWantedValue();
    if (!TConfiguration.swapControls && gamePadState.Triggers.Right > 0.1f || TConfiguration.swapControls && gamePadState.Triggers.Left > 0.1f)
            {
                if (TConfiguration.allowNoAmmoAutoWeaponSwitch && (currentWeapon == 2 && controlledPlayer.ammo_bullets == 0 || currentWeapon == 4 && controlledPlayer.ammo_shells == 0 || (currentWeapon == 8 && controlledPlayer.ammo_bullets == 0 || currentWeapon == 16 && controlledPlayer.ammo_rockets == 0) || (currentWeapon == 32 && controlledPlayer.ammo_rockets == 0 || currentWeapon == 64 && controlledPlayer.ammo_rod == 0 || currentWeapon == 128 && controlledPlayer.ammo_rod == 0)))
                {
                    wantedWeapon = getBestWeaponWithAmmoForPlayer(controlledPlayer);
                }
        controlledPlayer.clAttackButtonPressed = true;
            }
            else
            controlledPlayer.clAttackButtonPressed = false;
            controlledPlayer.clCurrentWeaponFlag.tick(wantedWeapon, ms);
            controlledPlayer.clWantedDeltaAngle = wantedDeltaAngle;
        }

        public static void clearInput(EntityPlayer controlledPlayer, int ms)
        {
            controlledPlayer.clWantedRelativeSpeed = Vector3.Zero;
            controlledPlayer.clWantedDeltaAngle = Vector3.Zero;
        controlledPlayer.clAttackButtonPressed = false;
            controlledPlayer.clCurrentWeaponFlag.tick(controlledPlayer.clCurrentWeaponFlag.NextWantedValue(), ms);
        }
    }
}
