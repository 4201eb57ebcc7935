/*
 * Turns one gamepad snapshot per call into a player's wanted movement, jump, look rotation, weapon
 * request and attack state, written into the player's cl fields. Movement and look come from the
 * two thumbsticks and jump and fire from the triggers, all swapped by TConfiguration.swapControls.
 * Weapon picks come from the face buttons and D-pad, with the right shoulder choosing a second
 * mapping. The weapon request passes through pickup auto-switch, button choice, an availability
 * check and an empty-ammo fallback, in that order, before the weapon flag is ticked.
 */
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
        /// <summary>
        /// True when the jump trigger was past its threshold on the previous call, so a held
        /// trigger jumps only once; being static, it is one flag shared by every call.
        /// </summary>
        static bool didJump = false;

        /// <summary>
        /// Picks a replacement weapon for an empty one. An owned pulse rifle with nonzero ammo_rod
        /// always wins; otherwise the candidates depend on the current weapon's group and are tried
        /// in order, each needing its bit in the available flags and nonzero ammo. The launchers
        /// share ammo_rockets, and the pistol and machine gun share ammo_bullets. If nothing
        /// matches, including whenever the current weapon is the knife, the knife is returned.
        /// </summary>
        private static byte getBestWeaponWithAmmoForPlayer(EntityPlayer player)
        {
            int currentWeapon = player.clCurrentWeaponFlag.ValueThreshhold50();
            int availableWeapons = player.clCurrentSvAvailableWeaponsFlag;
            if ((availableWeapons & (int)EntityPlayer.PlayerAttackFlags.PULSE_RIFLE) != 0 && player.ammo_rod != 0)
                return (byte)EntityPlayer.PlayerAttackFlags.PULSE_RIFLE;
            if (currentWeapon == (int)EntityPlayer.PlayerAttackFlags.PISTOL || currentWeapon == (int)EntityPlayer.PlayerAttackFlags.MACHINE_GUN)
            {
                if ((availableWeapons & (int)EntityPlayer.PlayerAttackFlags.SHOTGUN) != 0 && player.ammo_shells != 0)
                    return (byte)EntityPlayer.PlayerAttackFlags.SHOTGUN;
                if ((availableWeapons & (int)EntityPlayer.PlayerAttackFlags.ROCKET_LAUNCHER) != 0 && player.ammo_rockets != 0)
                    return (byte)EntityPlayer.PlayerAttackFlags.ROCKET_LAUNCHER;
                if ((availableWeapons & (int)EntityPlayer.PlayerAttackFlags.GRENADE_LAUNCHER) != 0 && player.ammo_rockets != 0)
                    return (byte)EntityPlayer.PlayerAttackFlags.GRENADE_LAUNCHER;
            }
            // Example: with the shotgun current, the machine gun owned with bullets and no usable
            // pulse rifle, the result is MACHINE_GUN even if rockets are also loaded.
            if (currentWeapon == (int)EntityPlayer.PlayerAttackFlags.SHOTGUN)
            {
                if ((availableWeapons & (int)EntityPlayer.PlayerAttackFlags.MACHINE_GUN) != 0 && player.ammo_bullets != 0)
                    return (byte)EntityPlayer.PlayerAttackFlags.MACHINE_GUN;
                if ((availableWeapons & (int)EntityPlayer.PlayerAttackFlags.ROCKET_LAUNCHER) != 0 && player.ammo_rockets != 0)
                    return (byte)EntityPlayer.PlayerAttackFlags.ROCKET_LAUNCHER;
                if ((availableWeapons & (int)EntityPlayer.PlayerAttackFlags.GRENADE_LAUNCHER) != 0 && player.ammo_rockets != 0)
                    return (byte)EntityPlayer.PlayerAttackFlags.GRENADE_LAUNCHER;
            }
            if (currentWeapon == (int)EntityPlayer.PlayerAttackFlags.GRENADE_LAUNCHER || currentWeapon == (int)EntityPlayer.PlayerAttackFlags.ROCKET_LAUNCHER)
            {
                if ((availableWeapons & (int)EntityPlayer.PlayerAttackFlags.SHOTGUN) != 0 && player.ammo_shells != 0)
                    return (byte)EntityPlayer.PlayerAttackFlags.SHOTGUN;
                if ((availableWeapons & (int)EntityPlayer.PlayerAttackFlags.MACHINE_GUN) != 0 && player.ammo_bullets != 0)
                    return (byte)EntityPlayer.PlayerAttackFlags.MACHINE_GUN;
                if ((availableWeapons & (int)EntityPlayer.PlayerAttackFlags.PISTOL) != 0 && player.ammo_bullets != 0)
                    return (byte)EntityPlayer.PlayerAttackFlags.PISTOL;
            }
            // The pulse rifle reaches this block only when it is unowned or ammo_rod is zero,
            // since the first check would otherwise have returned it.
            if (currentWeapon == (int)EntityPlayer.PlayerAttackFlags.PULSE_RIFLE || currentWeapon == (int)EntityPlayer.PlayerAttackFlags.RAY_OF_DEATH)
            {
                if ((availableWeapons & (int)EntityPlayer.PlayerAttackFlags.MACHINE_GUN) != 0 && player.ammo_bullets != 0)
                    return (byte)EntityPlayer.PlayerAttackFlags.MACHINE_GUN;
                if ((availableWeapons & (int)EntityPlayer.PlayerAttackFlags.SHOTGUN) != 0 && player.ammo_shells != 0)
                    return (byte)EntityPlayer.PlayerAttackFlags.SHOTGUN;
                if ((availableWeapons & (int)EntityPlayer.PlayerAttackFlags.PISTOL) != 0 && player.ammo_bullets != 0)
                    return (byte)EntityPlayer.PlayerAttackFlags.PISTOL;
                if ((availableWeapons & (int)EntityPlayer.PlayerAttackFlags.ROCKET_LAUNCHER) != 0 && player.ammo_rockets != 0)
                    return (byte)EntityPlayer.PlayerAttackFlags.ROCKET_LAUNCHER;
                if ((availableWeapons & (int)EntityPlayer.PlayerAttackFlags.GRENADE_LAUNCHER) != 0 && player.ammo_rockets != 0)
                    return (byte)EntityPlayer.PlayerAttackFlags.GRENADE_LAUNCHER;
            }
            return (byte)EntityPlayer.PlayerAttackFlags.KNIFE;
        }

        /// <summary>
        /// Every cl field written here is overwritten in full on each call, so only didJump and
        /// clPreviousSvAvailableWeaponsFlag carry anything to the next call; ms is only passed on
        /// to the weapon flag's tick.
        /// </summary>
        public static void setInput(GamePadState gamePadState, EntityPlayer controlledPlayer, int ms)
        {
            // Both vectors start at zero, so an axis inside the dead zone requests nothing.
            Vector3 wantedRelativeSpeed = new Vector3();
            Vector3 wantedDeltaAngle = new Vector3();
            // Each movement axis is ignored until its magnitude exceeds 0.1.
            if (!TConfiguration.swapControls)
            {
                if (Math.Abs(gamePadState.ThumbSticks.Left.X) > 0.1)
                    wantedRelativeSpeed.X = gamePadState.ThumbSticks.Left.X * EntityPlayer.MAX_SPEED;
                // Stick Y is negated into Z because pushing up gives positive Y while XNA's
                // forward is negative Z; full up (1.0) becomes -MAX_SPEED in Z.
                if (Math.Abs(gamePadState.ThumbSticks.Left.Y) > 0.1f)
                    wantedRelativeSpeed.Z = -gamePadState.ThumbSticks.Left.Y * EntityPlayer.MAX_SPEED;
            }
            else
            {
                if (Math.Abs(gamePadState.ThumbSticks.Right.X) > 0.1)
                    wantedRelativeSpeed.X = gamePadState.ThumbSticks.Right.X * EntityPlayer.MAX_SPEED;
                if (Math.Abs(gamePadState.ThumbSticks.Right.Y) > 0.1f)
                    wantedRelativeSpeed.Z = -gamePadState.ThumbSticks.Right.Y * EntityPlayer.MAX_SPEED;
            }
            // && binds tighter than ||, so each side pairs a swap state with its own trigger.
            if (!TConfiguration.swapControls && gamePadState.Triggers.Left > 0.1f || TConfiguration.swapControls && gamePadState.Triggers.Right > 0.1f)
            {
                // JUMP_SPEED is set only on the call where the trigger first crosses 0.1; while it
                // stays held, Y stays zero, and releasing it re-arms the jump.
                if (!didJump)
                    wantedRelativeSpeed.Y = EntityPlayer.JUMP_SPEED;
                didJump = true;
            }
            else
                didJump = false;
            controlledPlayer.clWantedRelativeSpeed = wantedRelativeSpeed;
            // Stick X becomes yaw in Y, negated, and stick Y becomes pitch in X.
            if (!TConfiguration.swapControls)
            {
                if (Math.Abs(gamePadState.ThumbSticks.Right.X) > 0.1)
                    wantedDeltaAngle.Y = -gamePadState.ThumbSticks.Right.X;
                if (Math.Abs(gamePadState.ThumbSticks.Right.Y) > 0.1f)
                {
                    // With inversion on, subtracting from the zero start gives the negated value,
                    // so stick Y 0.5 gives pitch -0.5.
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
            // Clicking either stick doubles both look rates, so yaw -0.6 becomes -1.2.
            if (gamePadState.Buttons.RightStick == ButtonState.Pressed || gamePadState.Buttons.LeftStick == ButtonState.Pressed)
            {
                wantedDeltaAngle.X *= 2f;
                wantedDeltaAngle.Y *= 2f;
            }
            // wantedWeapon starts as NextWantedValue, the same value clearInput ticks with, so
            // with no pickup or button it is passed back unchanged.
            int currentWeapon = controlledPlayer.clCurrentWeaponFlag.ValueThreshhold50();
            int wantedWeapon = controlledPlayer.clCurrentWeaponFlag.NextWantedValue();
            int availableWeapons = controlledPlayer.clCurrentSvAvailableWeaponsFlag;
            // Pickup auto-switch runs only when the available bitmask grew as an integer since the
            // last call and auto switching is allowed. The first newly set bit in the order pulse
            // rifle, rocket launcher, machine gun is chosen, if the current weapon's flag value is
            // numerically lower and that weapon has ammo.
            if (controlledPlayer.clCurrentSvAvailableWeaponsFlag > controlledPlayer.clPreviousSvAvailableWeaponsFlag && TConfiguration.allowNoAmmoAutoWeaponSwitch)
            {
                if ((controlledPlayer.clPreviousSvAvailableWeaponsFlag & (int)EntityPlayer.PlayerAttackFlags.PULSE_RIFLE) == 0 && (controlledPlayer.clCurrentSvAvailableWeaponsFlag & (int)EntityPlayer.PlayerAttackFlags.PULSE_RIFLE) != 0 && currentWeapon < (int)EntityPlayer.PlayerAttackFlags.PULSE_RIFLE && controlledPlayer.ammo_rod > 0)
                    wantedWeapon = (int)EntityPlayer.PlayerAttackFlags.PULSE_RIFLE;
                else if ((controlledPlayer.clPreviousSvAvailableWeaponsFlag & (int)EntityPlayer.PlayerAttackFlags.ROCKET_LAUNCHER) == 0 && (controlledPlayer.clCurrentSvAvailableWeaponsFlag & (int)EntityPlayer.PlayerAttackFlags.ROCKET_LAUNCHER) != 0 && currentWeapon < (int)EntityPlayer.PlayerAttackFlags.ROCKET_LAUNCHER && controlledPlayer.ammo_rockets > 0)
                    wantedWeapon = (int)EntityPlayer.PlayerAttackFlags.ROCKET_LAUNCHER;
                else if ((controlledPlayer.clPreviousSvAvailableWeaponsFlag & (int)EntityPlayer.PlayerAttackFlags.MACHINE_GUN) == 0 && (controlledPlayer.clCurrentSvAvailableWeaponsFlag & (int)EntityPlayer.PlayerAttackFlags.MACHINE_GUN) != 0 && currentWeapon < (int)EntityPlayer.PlayerAttackFlags.MACHINE_GUN && controlledPlayer.ammo_bullets > 0)
                    wantedWeapon = (int)EntityPlayer.PlayerAttackFlags.MACHINE_GUN;
            }
            // Stored on every call, so a given pickup is compared only once.
            controlledPlayer.clPreviousSvAvailableWeaponsFlag = controlledPlayer.clCurrentSvAvailableWeaponsFlag;
            // With the right shoulder released one mapping applies; holding it selects the
            // alternate set below. The checks run in turn, so if several are pressed the last
            // matching one wins.
            if (gamePadState.Buttons.RightShoulder == ButtonState.Released)
            {
                if (gamePadState.Buttons.Y == ButtonState.Pressed || gamePadState.DPad.Up == ButtonState.Pressed)
                {
                    if (currentWeapon != (int)EntityPlayer.PlayerAttackFlags.PISTOL)
                        wantedWeapon = (int)EntityPlayer.PlayerAttackFlags.PISTOL;
                    else
                        wantedWeapon = (int)EntityPlayer.PlayerAttackFlags.KNIFE;
                }
                // Cycles shotgun to machine gun to grenade launcher; any other weapon, including
                // the grenade launcher, goes to the shotgun.
                if (gamePadState.Buttons.B == ButtonState.Pressed || gamePadState.DPad.Right == ButtonState.Pressed)
                {
                    if (currentWeapon == (int)EntityPlayer.PlayerAttackFlags.SHOTGUN)
                        wantedWeapon = (int)EntityPlayer.PlayerAttackFlags.MACHINE_GUN;
                    else if (currentWeapon == (int)EntityPlayer.PlayerAttackFlags.MACHINE_GUN)
                        wantedWeapon = (int)EntityPlayer.PlayerAttackFlags.GRENADE_LAUNCHER;
                    else
                        wantedWeapon = (int)EntityPlayer.PlayerAttackFlags.SHOTGUN;
                }
                if (gamePadState.Buttons.X == ButtonState.Pressed || gamePadState.DPad.Left == ButtonState.Pressed)
                    wantedWeapon = (int)EntityPlayer.PlayerAttackFlags.ROCKET_LAUNCHER;
                if (gamePadState.Buttons.A == ButtonState.Pressed || gamePadState.DPad.Down == ButtonState.Pressed)
                {
                    if (currentWeapon != (int)EntityPlayer.PlayerAttackFlags.PULSE_RIFLE)
                        wantedWeapon = (int)EntityPlayer.PlayerAttackFlags.PULSE_RIFLE;
                    else
                        wantedWeapon = (int)EntityPlayer.PlayerAttackFlags.RAY_OF_DEATH;
                }
            }
            else
            {
                if (gamePadState.Buttons.Y == ButtonState.Pressed || gamePadState.DPad.Up == ButtonState.Pressed)
                {
                    if (currentWeapon != (int)EntityPlayer.PlayerAttackFlags.KNIFE)
                        wantedWeapon = (int)EntityPlayer.PlayerAttackFlags.KNIFE;
                    else
                        wantedWeapon = (int)EntityPlayer.PlayerAttackFlags.PISTOL;
                }
                // Cycles machine gun to shotgun to grenade launcher; any other weapon goes back to
                // the machine gun.
                if (gamePadState.Buttons.B == ButtonState.Pressed || gamePadState.DPad.Right == ButtonState.Pressed)
                {
                    if (currentWeapon == (int)EntityPlayer.PlayerAttackFlags.MACHINE_GUN)
                        wantedWeapon = (int)EntityPlayer.PlayerAttackFlags.SHOTGUN;
                    else if (currentWeapon == (int)EntityPlayer.PlayerAttackFlags.SHOTGUN)
                        wantedWeapon = (int)EntityPlayer.PlayerAttackFlags.GRENADE_LAUNCHER;
                    else
                        wantedWeapon = (int)EntityPlayer.PlayerAttackFlags.MACHINE_GUN;
                }
                if (gamePadState.Buttons.X == ButtonState.Pressed || gamePadState.DPad.Left == ButtonState.Pressed)
                    wantedWeapon = (int)EntityPlayer.PlayerAttackFlags.GRENADE_LAUNCHER;
                // A/Down toggles pulse rifle and ray of death in both mappings.
                if (gamePadState.Buttons.A == ButtonState.Pressed || gamePadState.DPad.Down == ButtonState.Pressed)
                {
                    if (currentWeapon != (int)EntityPlayer.PlayerAttackFlags.PULSE_RIFLE)
                        wantedWeapon = (int)EntityPlayer.PlayerAttackFlags.PULSE_RIFLE;
                    else
                        wantedWeapon = (int)EntityPlayer.PlayerAttackFlags.RAY_OF_DEATH;
                }
            }
            // A request whose bit is absent from the available flags falls back to
            // NextWantedValue; pressing X without the rocket launcher leaves the request as it
            // was.
            if ((wantedWeapon & availableWeapons) == 0)
                wantedWeapon = controlledPlayer.clCurrentWeaponFlag.NextWantedValue();
    // Fire uses the right trigger, or the left when swapped, and sets clAttackButtonPressed for as
    // long as it is held.
    if (!TConfiguration.swapControls && gamePadState.Triggers.Right > 0.1f || TConfiguration.swapControls && gamePadState.Triggers.Left > 0.1f)
            {
                // While firing with auto switching allowed, an empty pool for the current weapon
                // makes the fallback pick replace any button choice from this call; this runs
                // after the availability check, not through it.
                if (TConfiguration.allowNoAmmoAutoWeaponSwitch && (currentWeapon == (int)EntityPlayer.PlayerAttackFlags.PISTOL && controlledPlayer.ammo_bullets == 0 || currentWeapon == (int)EntityPlayer.PlayerAttackFlags.SHOTGUN && controlledPlayer.ammo_shells == 0 || (currentWeapon == (int)EntityPlayer.PlayerAttackFlags.MACHINE_GUN && controlledPlayer.ammo_bullets == 0 || currentWeapon == (int)EntityPlayer.PlayerAttackFlags.GRENADE_LAUNCHER && controlledPlayer.ammo_rockets == 0) || (currentWeapon == (int)EntityPlayer.PlayerAttackFlags.ROCKET_LAUNCHER && controlledPlayer.ammo_rockets == 0 || currentWeapon == (int)EntityPlayer.PlayerAttackFlags.PULSE_RIFLE && controlledPlayer.ammo_rod == 0 || currentWeapon == (int)EntityPlayer.PlayerAttackFlags.RAY_OF_DEATH && controlledPlayer.ammo_rod == 0)))
                {
                    wantedWeapon = getBestWeaponWithAmmoForPlayer(controlledPlayer);
                }
        controlledPlayer.clAttackButtonPressed = true;
            }
            else
            controlledPlayer.clAttackButtonPressed = false;
            // Ticked exactly once per call with the final request.
            controlledPlayer.clCurrentWeaponFlag.tick(wantedWeapon, ms);
            controlledPlayer.clWantedDeltaAngle = wantedDeltaAngle;
        }

        /// <summary>
        /// Neutral frame: zero movement and look, attack released, and the weapon flag still ticked
        /// with ms using its own NextWantedValue, so no new weapon is requested. didJump and the
        /// previous-available flags are left untouched.
        /// </summary>
        public static void clearInput(EntityPlayer controlledPlayer, int ms)
        {
            controlledPlayer.clWantedRelativeSpeed = Vector3.Zero;
            controlledPlayer.clWantedDeltaAngle = Vector3.Zero;
        controlledPlayer.clAttackButtonPressed = false;
            controlledPlayer.clCurrentWeaponFlag.tick(controlledPlayer.clCurrentWeaponFlag.NextWantedValue(), ms);
        }
    }
}
