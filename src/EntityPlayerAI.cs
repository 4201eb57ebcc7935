/*
 * Drives one computer-controlled EntityPlayer, frame by frame, from the elapsed milliseconds
 * handed to calcFrame. Each frame it clears the wanted speed and recomputes which item kinds are
 * needed. It then runs a two-state mission (idle search, or walking to a target) that picks a move
 * target through findEntityMoveTarget and steers through moveToCurrentMoveToEntity. For those two
 * missions it finishes in rotateOrAttackTarget, which picks an attack target, tracks line of sight
 * over time, chooses a weapon by distance and ammo, turns the view with noisy aim and sets the
 * attack flags. The methods share state through instance fields: millisecond countdowns, targets,
 * a waypoint, stuck-detection fields and one reused entity buffer.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;


namespace SelroBex
{
    /// <summary>
    /// Each instance holds the timers, targets and randomized personality of one bot; a new
    /// instance has timeToUpdate at 0, so the first calcFrame searches for a target at once.
    /// </summary>
    public class EntityPlayerAI
    {
        /// <summary>
        /// Mask handed to castLine in lineOfSight; a target counts as visible only when the first
        /// entity the cast line reports is the target itself.
        /// </summary>
        protected const int PATHFINDING_COLLISION_FLAGS = (1 << 1) | (1 << 16) | (1 << 17); /*the console can't collide with entities of type ENTITY_TYPE_PLAYER, so
                                                                                    test every entity for matching flags*/

        private const int IDLE_UPDATE_TIME = 500;
        /// <summary>
        /// After an idle search that found nothing, the next search waits IDLE_UPDATE_TIME plus
        /// random.randI of this value, so bots don't all search on the same frame.
        /// </summary>
        private const int IDLE_UPDATE_RAND_TIME = 250;
        /// <summary>
        /// Shared by move and attack retargeting: the next re-search comes after this many ms plus
        /// random.randI(RETARGET_RAND_INTERVAL).
        /// </summary>
        private const int RETARGET_INTERVAL = 2000;
        private const int RETARGET_RAND_INTERVAL = 1000;
        /// <summary>
        /// lineOfSightDiminishMs is set back to this on every frame the attack target is visible;
        /// once it counts below zero, a new attack target is chosen, and attacking also needs it
        /// above zero.
        /// </summary>
        private const int LINE_OF_SIGHT_COOLDOWN = 5000;
        /// <summary>
        /// lineOfSightDurationMs must be strictly above this before weapon choice and aiming start;
        /// at 16 ms frames that takes 26 frames of unbroken sight (25 frames give exactly 400).
        /// </summary>
        private const int MIN_LINE_OF_SIGHT_DURATION_FOR_ATTACK = 400;
    
        /// <summary>
        /// Upper bound on the pitch aim error, 0.1π ≈ 0.314 rad, used as is when the target is
        /// within 1 unit and as a cap on the distance-based value.
        /// </summary>
        private const float MAX_TARGETTING_RADIANS_ERROR_PITCH = (float)System.Math.PI * 0.1f;
	    /// <summary>
	    /// Same bound for yaw, 0.2π ≈ 0.628 rad, so horizontal aim may stray twice as far as
	    /// vertical.
	    /// </summary>
	    private const float MAX_TARGETTING_RADIANS_ERROR_YAW = (float)System.Math.PI * 0.2f;

        /// <summary>
        /// The entity read and written each frame: its clWantedSpeed, angle, clCurrentWeaponFlag
        /// and clAttackFlags are set from here.
        /// </summary>
        public EntityPlayer controlledPlayer;

        //counter to the next update
        public int timeToUpdate;

        /// <summary>
        /// Counts down in rotateOrAttackTarget; below zero it makes updateAttackTarget run. Every
        /// frame a shot is allowed pushes it back again.
        /// </summary>
        public int timeToUpdateTarget; /*time to the next update of the attack target. It is usually
        more intelligent to stop shooting at an enemy running behind the wall*/

        public Entity attackTarget;
        /// <summary>
        /// Entity walked to; it may be an item or, as a fallback, the current attackTarget. It is
        /// cleared in calcFrame once flagged ENTITY_FLAG_TOBEREMOVED.
        /// </summary>
        public Entity moveTarget;

        /// <summary>
        /// Current waypoint. Path search fills it, random jitter replaces it after a failed move,
        /// and it is reset to the own position to force a new path search. When no attack is
        /// possible, the view turns toward it.
        /// </summary>
        public Vector3 moveToPosition;
        /// <summary>
        /// Set by a collision, by no movement since the last call, by a failed path search or by a
        /// player that cannot navigate. It is cleared after a normal steering step; while set, the
        /// next call picks a random nearby waypoint.
        /// </summary>
        bool previousMoveFailed; //hopefully those two tricks allow to prevent AI getting stucked at a special map location
        /// <summary>
        /// Stored at the end of each moveToCurrentMoveToEntity call; the next call treats less than
        /// 0.0001 units of movement since then as stuck.
        /// </summary>
        Vector3 previousMovePosition;

        /// <summary>
        /// calcFrame handles only MISSION_NONE and MISSION_PICKUP_ITEM; any other value makes it
        /// return before rotateOrAttackTarget, so the bot neither moves nor aims.
        /// </summary>
        public int mission; /*
        MISSION_NONE,
        MISSION_PICKUP_ITEM,
        MISSION_FIGHT,
        */

        public int previousFloorplanPolygonIndex = -1;
        /// <summary>
        /// Millisecond countdown since the attack target was last seen. It is set to -1 to force a
        /// retarget on the next check, and must be above zero for attacking.
        /// </summary>
        public int lineOfSightDiminishMs;
        /// <summary>
        /// Lets the first visible frame after a gap restart lineOfSightDurationMs from zero instead
        /// of adding to an old total.
        /// </summary>
        public bool hadLineOfSightToTarget;
        public int lineOfSightDurationMs; //attack is only allowed after some time of sight, but will go on for at least that period of time  

        //
        //properties
        //

        //the higher the more eager he is to pickup low-flag-specified items, medkits and armor will be pickuped sooner
        int conservative;

        //a multiplier of how fast he will rotate his target for attack
        float rotativeness;
        /// <summary>
        /// Multiplies the noise-driven aim offset, so a larger value gives a larger error; set to
        /// 0.75 plus random.randF(0.25).
        /// </summary>
        float accuracy;

        /// <summary>
        /// Rebuilt every frame by determineRequiredItems and copied into EntityFlagMatch.flags
        /// before each item search.
        /// </summary>
        int requiredItemFlags; //a combination of flags indicating which items the AI needs to take


        //
        //members
        //

        RandomHelper random;
        /// <summary>
        /// One-dimensional noise, sampled with the tick count, so the aim error drifts smoothly
        /// instead of jumping every frame.
        /// </summary>
        Noise targetOffset;
        /// <summary>
        /// Reused one-element input array for targetOffset.getVal, so aiming allocates nothing per
        /// frame.
        /// </summary>
        float[] targetOffsetParam = new float[1];
        

        /// <summary>
        /// Entity buffer shared by findEntityMoveTarget and updateAttackTarget and passed by ref to
        /// getEntities. Only the first nrFound entries of the last call are meaningful, so each
        /// search overwrites the other's results.
        /// </summary>
        private Entity[] EntityAI_entitiesInMap = new Entity[1];
        /// <summary>
        /// Candidate list with capacity 100, cleared and refilled on each findEntityMoveTarget
        /// call.
        /// </summary>
        private List<EntityMoveToPointTupel_t> findEntityMoveTarget_moveTargetList = new List<EntityMoveToPointTupel_t>(100);

        /// <summary>
        /// Binds the AI to its player and rolls its personality: conservative from
        /// random.randI(80), and rotativeness as 0.5 plus random.randF(0.5).
        /// </summary>
        public EntityPlayerAI(EntityPlayer player)
        {
            timeToUpdate = 0;
            moveTarget = null;
            attackTarget = null;

            mission = Define.MISSION_NONE;

            controlledPlayer = player;

            targetOffset = new Noise(1, 256);

            random = new RandomHelper();
            // Percentage threshold for item needs: with conservative 40 and a maximum of 200, a
            // value below 80 counts as low; 0 means nothing is ever low.
            conservative = random.randI(80);
            rotativeness = random.randF(0.5f) + 0.5f;
            accuracy = random.randF(0.25f) + 0.75f;
        }

        /// <summary>
        /// Sets requiredItemFlags from the player's state and falls back to
        /// ENTITY_FLAG_ITEM_RANDOM, so the search mask it leaves is never zero.
        /// </summary>
        public void determineRequiredItems()
        {
            requiredItemFlags = 0;

            // Plain assignment is enough here because the mask was just zeroed. Multiplying before
            // dividing keeps integer precision: a maximum of 100 at conservative 79 gives a
            // threshold of 79.
            if (controlledPlayer.health < ((EntityPlayer.MAX_HEALTH * conservative) / 100))
                requiredItemFlags = Define.ENTITY_FLAG_ITEM_HEALTH;
            if (controlledPlayer.armor < ((EntityPlayer.MAX_ARMOR * conservative) / 100))
                requiredItemFlags |= Define.ENTITY_FLAG_ITEM_ARMOR;

            // A weapon is wanted only when none of gauss, lightning or plasma is available.
            if (((controlledPlayer.svAvailableWeaponsFlag & Define.PLAYER_WEAPON_FLAG_GAUSS) == 0) &&
                ((controlledPlayer.svAvailableWeaponsFlag & Define.PLAYER_WEAPON_FLAG_LIGHTNING) == 0) &&
                ((controlledPlayer.svAvailableWeaponsFlag & Define.PLAYER_WEAPON_FLAG_PLASMA) == 0))
                    requiredItemFlags |= Define.ENTITY_FLAG_ITEM_WEAPON;

            // Ammo items (the bits 144) are wanted only when all four ammo counts sit below their
            // thresholds at once; one well-stocked type suppresses the request.
            if ((controlledPlayer.ammo_bullets < ((EntityPlayer.MAX_AMMO_BULLETS * conservative) / 100)) && (controlledPlayer.ammo_shells < ((EntityPlayer.MAX_AMMO_SHELLS * conservative) / 100)) && (controlledPlayer.ammo_rockets < ((EntityPlayer.MAX_AMMO_ROCKETS * conservative) / 100))  && (controlledPlayer.ammo_rod < ((EntityPlayer.MAX_AMMO_ENERGY * conservative) / 100)))
                requiredItemFlags |= 144;

            // Nothing needed, so any item flagged ENTITY_FLAG_ITEM_RANDOM becomes acceptable.
            if (requiredItemFlags == 0)
                requiredItemFlags |= Define.ENTITY_FLAG_ITEM_RANDOM;

        }

        /// <summary>
        /// Clears targets and both timers, so the next calcFrame searches for a move target and the
        /// next rotateOrAttackTarget retargets; it also sets the weapon request straight to the
        /// machinegun.
        /// </summary>
        public void reset()
        {
            moveTarget = null;
            attackTarget = null;
            timeToUpdate = 0;
            timeToUpdateTarget = 0;

            controlledPlayer.clCurrentWeaponFlag.SetValue(Define.PLAYER_WEAPON_FLAG_MACHINEGUN); /*machinegun switch time is definetly shorter than
                                                                                                   the training would last*/
        }

        /// <summary>
        /// Order matters: drop a removed move target, fall back to idle, count down, zero the
        /// speed, recompute needs, run the mission, then aim. Steering and aiming both read the
        /// state left by the earlier steps.
        /// </summary>
        public void calcFrame(int ms)
        {
            float ts = ms * 0.001f; /*in seconds*/

            if (moveTarget != null)
            {
                if ((moveTarget.flags & Define.ENTITY_FLAG_TOBEREMOVED) != 0)
                {
                    moveTarget = null;
                }
            }

            // With no move target the mission restarts at once; timeToUpdate becomes -ms below, so
            // the MISSION_NONE search runs this same frame.
            if (moveTarget == null)
            {
                mission = Define.MISSION_NONE;
                timeToUpdate = 0;
            }

            timeToUpdate -= ms;

            // Speed is zeroed each frame, and only a steering step in moveToCurrentMoveToEntity
            // writes a non-zero value, so any other path leaves the bot standing.
            controlledPlayer.clWantedSpeed = new Vector3(0.0f, 0.0f, 0.0f); //stillstand

            determineRequiredItems();

            switch (mission)
            {
                
                case Define.MISSION_NONE:
					if (timeToUpdate <= 0)
					{
						// The static flags field is set right before EntityFlagMatch.FlagMatch is
						// handed over as the filter.
						EntityFlagMatch.flags = requiredItemFlags;
						moveTarget = findEntityMoveTarget(EntityFlagMatch.FlagMatch);

						if (moveTarget == null)
						{
							EntityFlagMatch.flags = Define.ENTITY_FLAG_ITEM_RANDOM;
							moveTarget = findEntityMoveTarget(EntityFlagMatch.FlagMatch);
						}

						//otherwise attack for kicks
						if (moveTarget == null)
						{
							// No item matched, so the bot walks toward its attack target, which
							// may also be null.
							moveTarget = attackTarget;
						}

						// Resetting the waypoint to the own position makes its distance 0, below
						// unitsToMove, so the first steering call runs a path search.
						moveToPosition = controlledPlayer.location.getPosition();

						// A found target switches the mission, but timeToUpdate is still at or
						// below zero, so next frame's MISSION_PICKUP_ITEM repeats the search and
						// starts the retarget timer before moving.
						if (moveTarget != null)
							mission = Define.MISSION_PICKUP_ITEM;
						else
							timeToUpdate = IDLE_UPDATE_TIME + random.randI(IDLE_UPDATE_RAND_TIME); //to prevent busyloop
					}
					break;
                case Define.MISSION_PICKUP_ITEM:
                    Vector3 pos = controlledPlayer.location.getPosition();
                    bool targetReached = false;
                    // Every 2 to 3 seconds the target is chosen anew, so a nearer or more needed
                    // entity can replace the current one mid-walk.
                    if (timeToUpdate <= 0)
                    {
                        EntityFlagMatch.flags = requiredItemFlags;
                        moveTarget = findEntityMoveTarget(EntityFlagMatch.FlagMatch);

                        if (moveTarget == null)
                        {
                            EntityFlagMatch.flags = Define.ENTITY_FLAG_ITEM_RANDOM;
                            moveTarget = findEntityMoveTarget(EntityFlagMatch.FlagMatch);
                        }

                        //otherwise attack for kicks
                        if (moveTarget == null)
                        {
                            moveTarget = attackTarget;
                        }

                        // Forces a fresh path search toward the possibly changed target on the
                        // next steering call.
                        moveToPosition = controlledPlayer.location.getPosition();

                        if (moveTarget != null)
                            timeToUpdate = RETARGET_INTERVAL + random.randI(RETARGET_RAND_INTERVAL);
                        else
                        {
                            // break leaves only the switch; rotateOrAttackTarget still runs this
                            // frame, and timeToUpdate stays at or below zero, so the next frame
                            // searches again.
                            mission = Define.MISSION_NONE;
                            break;
                        }
                    }
                    
                    if (moveTarget != null)
                    {
                        // Units per second, used only as the threshold for reaching a waypoint: at
                        // 16 ms it gives 1.76 units. The actual walking speed is
                        // EntityPlayer.MAX_SPEED.
                        const float NAVIGATION_DISTANCE = 110;
                        // With 0 the player's box is not enlarged, so a target counts as reached
                        // only once the two collision boxes intersect.
                        const float NAVIGATION_SUCCESS_RANGE = 0.0f; /*if we are within SUCCESS_RANGE of the destination, we cancel the mission
                                                                       as the colliding entities will be able to pick us up*/

                        if (!moveToCurrentMoveToEntity(NAVIGATION_DISTANCE * ts, NAVIGATION_SUCCESS_RANGE, ref targetReached))
                        {
                            // Unreachable target: timeToUpdate 0 makes the next frame's
                            // MISSION_NONE search right away.
                            timeToUpdate = 0;
                            mission = Define.MISSION_NONE; //target unreachable
                        }
                        if (targetReached)
                        {
                            timeToUpdate = 0;
                            mission = Define.MISSION_NONE; //target reached
                        }
                    }
                    else
                    {
                        timeToUpdate = 0;
                        mission = Define.MISSION_NONE;
                    }

                    break;
                // Any other mission value returns here, skipping rotateOrAttackTarget.
                default:
                    return;
            }

            rotateOrAttackTarget(ms);
        }

        /// <summary>
        /// Needs moveTarget to be non-null, since its box is read below. Returns false only when a
        /// path search fails; otherwise it may set targetReached or a clWantedSpeed toward
        /// moveToPosition, and it always records the position for the stuck check.
        /// </summary>
        protected bool moveToCurrentMoveToEntity(float unitsToMove, float maxDistanceToTarget, ref bool targetReached)
        {
            int floorplanPolygonIndex;
            float distance;
            bool polygonChange;

            distance = 0.0f;

            // Own collision box grown by maxDistanceToTarget on every side; with 0, as calcFrame
            // passes, it matches the player's box.
            BoundingBox area;
            area = new BoundingBox();
            area.CopyFrom(controlledPlayer.collisionBBox);
            area.max = area.max + new Vector3(maxDistanceToTarget, maxDistanceToTarget, maxDistanceToTarget);
            area.min = area.min - new Vector3(maxDistanceToTarget, maxDistanceToTarget, maxDistanceToTarget);

			// A change of floorplan polygon since the last call forces a new path search; the
			// first call compares against -1.
			floorplanPolygonIndex = controlledPlayer.location.getFloorplanPolygonIndex();
			polygonChange = previousFloorplanPolygonIndex != floorplanPolygonIndex;
			previousFloorplanPolygonIndex = floorplanPolygonIndex;
	
			// Touching another entity counts as a failed move, even if the player did move.
			if (controlledPlayer.collidedWithEntity != null)
			{
				previousMoveFailed = true;
			}

			if (!previousMoveFailed)
			{
				// Less than 0.0001 units of movement since the last call counts as stuck.
				if ((previousMovePosition - controlledPlayer.location.getPosition()).Length() < 0.0001f)
				{
					previousMoveFailed = true;
				}
			}

			// Reaching the target also resets the waypoint, so the next target starts with a fresh
			// path search.
			if (area.intersect(ref moveTarget.collisionBBox))
			{
				moveToPosition = controlledPlayer.location.getPosition();
				targetReached = true;
			}
			else
			{
				// Stuck: aim at a random point offset by randF(32) - 16 on X and Z. Unless that
				// point is closer than unitsToMove or the polygon changed, the bot walks toward it
				// instead of searching a path.
				if (previousMoveFailed)
				{
					moveToPosition = controlledPlayer.location.getPosition();
					moveToPosition.X += random.randF(32) - 16;
					moveToPosition.Z += random.randF(32) - 16;
				}
	
				// Only players flagged ENTITY_FLAG_POTENTIALLY_BLOCKING steer; the else branch
				// sets no speed.
				if ((controlledPlayer.flags & Define.ENTITY_FLAG_POTENTIALLY_BLOCKING) != 0)
				{
					Vector3 direction;
					direction = moveToPosition - controlledPlayer.location.getPosition();
					direction.Y = 0;

					// A new path is searched when the waypoint is within this frame's travel
					// distance or the floorplan polygon changed; otherwise the old waypoint is
					// kept.
					if ((direction.Length() < unitsToMove) || polygonChange)
					{
                        // Failure marks the move as failed and returns false, and calcFrame then
                        // drops the mission.
                        if (!findPathToEntity(moveTarget, ref moveToPosition, ref distance))
                        {
                            previousMoveFailed = true;
                            return false;
                        }
                        
						// Direction is horizontal only (Y zeroed), so height differences never
						// slow or tilt the wanted speed.
						direction = moveToPosition - controlledPlayer.location.getPosition();
						direction.Y = 0;
					}

                    // Cleared even after a random waypoint was chosen, so the jitter lasts one
                    // call and the bot then walks on toward that point.
                    previousMoveFailed = false;

                    // Normalized and scaled to MAX_SPEED; a near-zero direction would not
                    // normalize, so the waypoint is reset instead, and next call's distance of 0
                    // triggers a path search.
                    if (direction.Length() >= 0.0001f)
                    {
                        direction.Normalize();
                        direction = direction * EntityPlayer.MAX_SPEED;
                        controlledPlayer.clWantedSpeed = direction;
                    }
                    else
                    {
                        moveToPosition = controlledPlayer.location.getPosition();
                    }
				}
				else //mobs can't navigate yet
				{
					// Mobs just record the target position and stay marked as failed, so their
					// wanted speed stays zero.
					moveToPosition = moveTarget.location.getPosition(); 
					previousMoveFailed = true;
				}
			}

            // Stored on every path that reaches here, even when the target was reached.
            previousMovePosition = controlledPlayer.location.getPosition();

            return true;
        }

        

        /// <summary>
        /// Counts down the timers, folds in the last attacker, retargets when due, tracks how long
        /// the target has been visible, then either chooses a weapon and aims with noise at the
        /// target or looks toward the waypoint. It fires only when aim is settled and no weapon
        /// switch is pending.
        /// </summary>
        public void rotateOrAttackTarget(int ms) //where attack target means move target if there's no attack target found
        {
            
            //entity
            float dirPitch = 0.0f, dirYaw = 0.0f;

	        float ts = ms * 0.001f; /*in seconds*/

	        // Turn budget per axis this frame: with rotativeness 0.75 at 16 ms, 2π × 0.75 × 0.016
	        // ≈ 0.075 rad.
	        float maxLookRotation = MathHelper.TwoPi * rotativeness * ts;

            //
            //find target
            //

            Vector3 pos = controlledPlayer.location.getPosition();

            lineOfSightDiminishMs -= ms;
            timeToUpdateTarget -= ms;

            // Cleared every call, so the bot fires only on frames where the end of this method
            // sets it again.
            controlledPlayer.clAttackFlags = 0;


            // A visible attacker becomes the target if there is none, or replaces the current one
            // when the attacker is closer or the current target is hidden.
            if (((controlledPlayer.flags & Define.ENTITY_FLAG_PREVIOUSLY_HIT) != 0) && (controlledPlayer.previousAttacker != null))
            {
                if (lineOfSight(controlledPlayer.previousAttacker))
                {
                    if (attackTarget == null)
                    {
                        attackTarget = controlledPlayer.previousAttacker;
                        // Only a fresh target restarts the cooldown here; a replacement relies on
                        // the line-of-sight check below.
                        lineOfSightDiminishMs = LINE_OF_SIGHT_COOLDOWN;
                    }
                    else
                    {
                        Vector3 other = attackTarget.location.getPosition() - controlledPlayer.location.getPosition();
                        if ((other.Length() > ((controlledPlayer.location.getPosition() - controlledPlayer.previousAttacker.location.getPosition()).Length()))
                            || (!lineOfSight(attackTarget)))
                        {
                            attackTarget = controlledPlayer.previousAttacker;
                        }
                    }
                }
            }

            // Attacker and hit flag are consumed every call, whether or not they changed the
            // target.
            controlledPlayer.previousAttacker = null;
            controlledPlayer.flags = controlledPlayer.flags & (~Define.ENTITY_FLAG_PREVIOUSLY_HIT);

            if ((attackTarget != null) && ((attackTarget.flags & Define.ENTITY_FLAG_TOBEREMOVED) != 0))
            {
                attackTarget = null;
                // -1 makes the retarget check below run this same call.
                lineOfSightDiminishMs = -1;
            }

            //retarget
            if ((lineOfSightDiminishMs < 0) || (timeToUpdateTarget < 0) || (attackTarget == null))
            {
                // updateAttackTarget may leave attackTarget null; the timer is restarted either
                // way.
                updateAttackTarget();
                timeToUpdateTarget = RETARGET_INTERVAL + random.randI(RETARGET_RAND_INTERVAL);
            }
            

            //
            //line of sight and ai target valid (or not)
            //
            bool target_line_of_sight = false;
            bool didTilt = false;
            if (attackTarget != null)
            {
                // Seen this frame: the cooldown is refreshed and the unbroken-sight duration grows
                // by ms.
                if (lineOfSight(attackTarget))
                {
                    lineOfSightDiminishMs = LINE_OF_SIGHT_COOLDOWN;
                    target_line_of_sight = true;

                    if (!hadLineOfSightToTarget)
                        lineOfSightDurationMs = 0;

                    hadLineOfSightToTarget = true;
                    lineOfSightDurationMs += ms;
                }
                else
                {
                    hadLineOfSightToTarget = false;
                    lineOfSightDurationMs = 0;
                }
            }
            else
            {
                // Without a target the sight state is cleared; -1 asks for a retarget again on the
                // next call.
                lineOfSightDiminishMs = -1;
                hadLineOfSightToTarget = false;
            }

            bool shallShootInDirection = false;
            
            // Defaults to the weapon already requested, so the tick at the end keeps the current
            // request unless a switch is chosen below.
            int switchToWeapon = controlledPlayer.clCurrentWeaponFlag.NextWantedValue();
            
            // Weapon choice and aiming at the target need a target, an unexpired cooldown and more
            // than MIN_LINE_OF_SIGHT_DURATION_FOR_ATTACK ms of unbroken sight; otherwise the bot
            // looks toward its waypoint.
            if ((attackTarget != null) && (lineOfSightDiminishMs > 0) && (lineOfSightDurationMs > MIN_LINE_OF_SIGHT_DURATION_FOR_ATTACK))
            {
                //
                //weapon "controller"
                //

                Vector3 attackTargetPos = attackTarget.location.getPosition();

                // Full 3D distance, used for weapon ranges and aim error.
                float distanceToTarget = (attackTargetPos - pos).Length();

                bool switchWeapon = false;

                // No range check while a switch is in progress, so a pending switch is not
                // overridden.
                if (!controlledPlayer.clCurrentWeaponFlag.isSwitching())
                {
                
                    // Each case asks for a switch when its ammo counter is empty or the distance
                    // is outside its band, as coded: lightning below 768, cell from 512, plasma
                    // 128 to 512, shotgun and machinegun up to 256. The BFG always switches, and
                    // the fist switches as soon as any ammo exists.
                    switch (controlledPlayer.clCurrentWeaponFlag.Value())
                    {
                        case (Define.PLAYER_WEAPON_FLAG_LIGHTNING):
                            if ((controlledPlayer.ammo_rod == 0) || (distanceToTarget >= 768))
                                switchWeapon = true;
                            break;
                            
                        case (Define.PLAYER_WEAPON_FLAG_CELL): //this machine gun spawns faster than a lightning
                            if ((controlledPlayer.ammo_rod == 0) || (distanceToTarget < 512))
                                switchWeapon = true;
                            break;
                            
                        case Define.PLAYER_WEAPON_FLAG_PLASMA:
                            if ((controlledPlayer.ammo_rockets == 0) || (distanceToTarget > 512) || (distanceToTarget < 128))
                                switchWeapon = true;
                            break;

                        case Define.PLAYER_WEAPON_FLAG_BFG:
                            switchWeapon = true;
                            break;

                        case Define.PLAYER_WEAPON_FLAG_GAUSS:
                            if ((controlledPlayer.ammo_bullets == 0) ||(distanceToTarget > 512) || ((distanceToTarget < 256) && (controlledPlayer.ammo_shells != 0)))
                                switchWeapon = true;
                            break;
                            
                        case Define.PLAYER_WEAPON_FLAG_SHOTGUN:
                            if ((controlledPlayer.ammo_shells == 0) || (distanceToTarget > 256))
                                switchWeapon = true;
                            break;
                            
                        case Define.PLAYER_WEAPON_FLAG_MACHINEGUN:
                            if ((controlledPlayer.ammo_bullets == 0) || (distanceToTarget > 256))
                                switchWeapon = true;
                            break;
                         
                        case Define.PLAYER_WEAPON_FLAG_FIST:
                            if ((controlledPlayer.ammo_bullets != 0) ||(controlledPlayer.ammo_shells != 0) ||
                                (controlledPlayer.ammo_rockets != 0) || (controlledPlayer.ammo_rod != 0))
                                    switchWeapon = true;
                            break;
                    }

                }

                // Later checks override earlier ones. At distance 600 with bullets, rockets and
                // rod ammo and every weapon available, it goes fist, then machinegun, then plasma,
                // then lightning, then cell, so cell wins. Without cell, lightning wins.
                if (switchWeapon)
                {
                    switchToWeapon = Define.PLAYER_WEAPON_FLAG_FIST;
                    if (controlledPlayer.ammo_bullets > 0)
                        switchToWeapon = Define.PLAYER_WEAPON_FLAG_MACHINEGUN;

                    if ((distanceToTarget < 512) && (controlledPlayer.ammo_bullets > 0) &&
                        ((controlledPlayer.svAvailableWeaponsFlag & Define.PLAYER_WEAPON_FLAG_GAUSS) != 0))
                        switchToWeapon = Define.PLAYER_WEAPON_FLAG_GAUSS;

                    if ((distanceToTarget < (256)) && (controlledPlayer.ammo_shells > 0) &&
                        ((controlledPlayer.svAvailableWeaponsFlag & Define.PLAYER_WEAPON_FLAG_SHOTGUN) != 0))
                        switchToWeapon = Define.PLAYER_WEAPON_FLAG_SHOTGUN;

                    if ((distanceToTarget > (128)) && (distanceToTarget < (768)) && (controlledPlayer.ammo_rockets > 0) &&
                        ((controlledPlayer.svAvailableWeaponsFlag & Define.PLAYER_WEAPON_FLAG_PLASMA) != 0))
                        switchToWeapon = Define.PLAYER_WEAPON_FLAG_PLASMA;
                        
                    if ((distanceToTarget <= 768) && (controlledPlayer.ammo_rod > 0) &&
                        ((controlledPlayer.svAvailableWeaponsFlag & Define.PLAYER_WEAPON_FLAG_LIGHTNING) != 0))                            
                        switchToWeapon = Define.PLAYER_WEAPON_FLAG_LIGHTNING;
                        
                    if ((distanceToTarget >= 512) && (controlledPlayer.ammo_rod > 0) &&
                        ((controlledPlayer.svAvailableWeaponsFlag & Define.PLAYER_WEAPON_FLAG_CELL) != 0))                            
                        switchToWeapon = Define.PLAYER_WEAPON_FLAG_CELL;
                    
                }
                // With the fist beyond 64 units the bot still aims but does not fire.
                if ((controlledPlayer.clCurrentWeaponFlag.Value() == Define.PLAYER_WEAPON_FLAG_FIST) && (distanceToTarget > 64))
                    target_line_of_sight = false;

                //
                //rotation / aim "controller"
                //

                getAngleFromTarget(ref pos, ref attackTargetPos, ref dirPitch, ref dirYaw);

                //estimate correct target
                float pitchAngleDeviation = MAX_TARGETTING_RADIANS_ERROR_PITCH;

                // Error shrinks with distance: at 1024, atan2(128, 1024) ≈ 0.124 rad. At 256 it
                // gives 0.464, which is capped to 0.314 below.
                if (distanceToTarget > 1.0f)
                    pitchAngleDeviation = (float)(System.Math.Abs(System.Math.Atan2(128.0, distanceToTarget))); //estimate vertical target width by 256

                if (pitchAngleDeviation > MAX_TARGETTING_RADIANS_ERROR_PITCH)
                    pitchAngleDeviation = MAX_TARGETTING_RADIANS_ERROR_PITCH;

                // The input advances 0.001 per millisecond and wraps every 65536 ms, so the pitch
                // error drifts smoothly over time.
                targetOffsetParam[0] = Environment.TickCount % 65536 * 0.001f; /*every 1 miliseconds*/
                float randomPitchValue = targetOffset.getVal(targetOffsetParam);

                // Signed square root enlarges magnitudes below 1, e.g. 0.25 becomes 0.5; values
                // within ±0.0001 stay unchanged.
                if (randomPitchValue > 0.0001f)
                    randomPitchValue = (float)System.Math.Sqrt(randomPitchValue);

                if (randomPitchValue < -0.0001f)
                    randomPitchValue = -(float)System.Math.Sqrt(-randomPitchValue);

                dirPitch += randomPitchValue * pitchAngleDeviation * accuracy;

                float yawAngleDeviation = MAX_TARGETTING_RADIANS_ERROR_YAW;
                // Wider tolerance than pitch: at 1024, atan2(256, 1024) ≈ 0.245 rad. At 256 it
                // gives 0.785, capped to 0.628.
                if (distanceToTarget > 1.0f)
                    yawAngleDeviation = (float)(System.Math.Abs(System.Math.Atan2(256.0, distanceToTarget))); //estimate horizontal target width by 512

                if (yawAngleDeviation > MAX_TARGETTING_RADIANS_ERROR_YAW)
                    yawAngleDeviation = MAX_TARGETTING_RADIANS_ERROR_YAW;

                // The +256 shift reads another stretch of the same noise, so yaw and pitch errors
                // don't move together.
                targetOffsetParam[0] = Environment.TickCount % 65536 * 0.001f + 256.0f;
                float randomYawValue = targetOffset.getVal(targetOffsetParam);
                
                if (randomYawValue > 0.0001f)
                    randomYawValue = (float)System.Math.Sqrt(randomYawValue);

                if (randomYawValue < -0.0001f)
                    randomYawValue = -(float)System.Math.Sqrt(-randomYawValue);

                dirYaw += randomYawValue * yawAngleDeviation * accuracy;
                
                // True only when both axes reached the noisy aim angles within this frame's turn
                // budget.
                didTilt = rotateToAngle(dirPitch, dirYaw, maxLookRotation);
            
                //if target is in sight and AI is looking at it, then shoot
                if (target_line_of_sight)
                {
                    if (didTilt)
                    {
						shallShootInDirection = true;
                        // Each shooting frame postpones the next retarget, so a target being hit
                        // keeps being attacked.
                        timeToUpdateTarget = RETARGET_INTERVAL + random.randI(RETARGET_RAND_INTERVAL); //yes, really! Because every target looked a the target 'is fair'.
                    }
                }
            }
            else
            {
                //no line of sight or no valid target point
                getAngleFromTarget(ref pos, ref moveToPosition, ref dirPitch, ref dirYaw);
                // No attack possible: the view turns toward the waypoint, with no noise and no
                // shooting.
                didTilt = rotateToAngle(dirPitch, dirYaw, maxLookRotation);
            }

            // Feeds the wanted weapon to the switching logic each frame, whether or not it
            // changed.
            controlledPlayer.clCurrentWeaponFlag.tick(switchToWeapon, ms);
            // The wanted weapon's flag, cast to byte, becomes the attack flags, and only when no
            // switch is pending.
            if (shallShootInDirection && !controlledPlayer.clCurrentWeaponFlag.isSwitching())
                controlledPlayer.clAttackFlags = (byte)switchToWeapon;
        }

        /// <summary>
        /// Returns null for players that cannot navigate. Otherwise it scores each filter match
        /// that isn't being removed and has a path, as path distance plus straight distance to the
        /// first waypoint plus the array index, and returns the lowest score. E.g. path 300,
        /// waypoint 40 away, index 2 gives 342.
        /// </summary>
        public Entity findEntityMoveTarget(Predicate<Entity> filter)
        {
            int nrFound;
			if ((controlledPlayer.flags & Define.ENTITY_FLAG_POTENTIALLY_BLOCKING) == 0)
				return null; //can't naviagate

			controlledPlayer.location.getEntities(out nrFound, ref EntityAI_entitiesInMap, filter);

            findEntityMoveTarget_moveTargetList.Clear();

            for (int i = 0; i < nrFound; i++)
            {
                float distance = 0.0f;
                Vector3 movetoPoint;
                movetoPoint = new Vector3();
                if (((EntityAI_entitiesInMap[i].flags & Define.ENTITY_FLAG_TOBEREMOVED) == 0) &&
                 (findPathToEntity(EntityAI_entitiesInMap[i], ref movetoPoint, ref distance)))
                {
                    distance += (movetoPoint - controlledPlayer.location.getPosition()).Length();
                    // Adding the index breaks ties in favour of earlier entities, since List.Sort
                    // is not stable.
                    distance += i;

					EntityMoveToPointTupel_t tp;
                    tp = new EntityMoveToPointTupel_t();
                    tp.entity = EntityAI_entitiesInMap[i];
                    tp.pointToMoveTo = movetoPoint;
                    tp.distance = distance;
                    findEntityMoveTarget_moveTargetList.Add(tp);
                }
            }

            if (findEntityMoveTarget_moveTargetList.Count != 0)
            {
                // Sorting the whole list just to read its first entry; a search that finds nothing
                // falls through to return null.
                findEntityMoveTarget_moveTargetList.Sort(new TupelDistanceCompare());
                return findEntityMoveTarget_moveTargetList[0].entity;
            }

            return null;
        }

        /// <summary>
        /// Rebuilds attackTarget from all players except itself and those being removed. Visible
        /// ones are scored by straight distance, hidden ones by path distance, and hidden players
        /// without a path are skipped. A first visible candidate beats an earlier hidden one even
        /// when farther.
        /// </summary>
        public void updateAttackTarget()
        {
            int nrFound;
            bool ls = false;
            float attackTargetDistance = 0.0f;
            bool ls_on_prev_step = false;
            // Start value, so any candidate nearer than 99999 is taken first.
            float distance_smallest = 99999.0f;

            attackTarget = null;

            controlledPlayer.location.getEntities(out nrFound, ref EntityAI_entitiesInMap, EntityOfTypePlayer.OfType);

            for (int i = 0; i < nrFound; i++)
            {
                Vector3 dummy;
                dummy = new Vector3();
                if (((EntityAI_entitiesInMap[i].flags & Define.ENTITY_FLAG_TOBEREMOVED) == 0) && (EntityAI_entitiesInMap[i] != controlledPlayer))
                {
                    ls = lineOfSight(EntityAI_entitiesInMap[i]);

                    if (!ls)
                    {
                        // A result of 0 means no path, so the hidden player is ignored.
                        if (controlledPlayer.location.findPath(EntityAI_entitiesInMap[i].location, ref attackTargetDistance, ref dummy) == 0)
                            continue;
                    }
                    else
                    {
                        attackTargetDistance = (EntityAI_entitiesInMap[i].location.getPosition() - controlledPlayer.location.getPosition()).Length();
                    }

                    // Traced: hidden at path 200, then visible at 500, takes the visible one. A
                    // later hidden one at 300 still replaces it, because only the distance clause
                    // then holds.
                    if ((distance_smallest > attackTargetDistance) ||
                     ((ls) && (ls_on_prev_step == false)))
                    {
                        attackTarget = EntityAI_entitiesInMap[i];

                        distance_smallest = attackTargetDistance;
                        ls_on_prev_step = ls;
                    }

                }


            }
        }

        /// <summary>
        /// Thin wrapper on location.findPath: true for a non-zero result, with the waypoint and
        /// distance written through the ref arguments.
        /// </summary>
        public bool findPathToEntity(Entity moveToEntity, ref Vector3 moveToPoint, ref float distance)
        {
            distance = 0.0f;

            if (controlledPlayer.location.findPath(moveToEntity.location, ref distance, ref moveToPoint) != 0)
                return true;

            return false;
        }

        /// <summary>
        /// Casts a line from the own location to the target's position, passing the own player so
        /// it is not reported as the hit. Visible means the reported entity is exactly the target;
        /// any other hit, or none, counts as hidden.
        /// </summary>
        public bool lineOfSight(Entity targetEntity)
        {
            Entity onWayTo;

            Vector3 targetPos = targetEntity.location.getPosition();

            Vector3 dummy;
            dummy = new Vector3();

            controlledPlayer.location.castLine(ref targetPos, PATHFINDING_COLLISION_FLAGS, 1, ref dummy, out onWayTo, controlledPlayer);

            if (onWayTo == targetEntity)
                return true;

            return false;
        }

        /// <summary>
        /// Turns each axis toward its wanted angle by at most maxRotation, snapping when closer. It
        /// then clamps pitch to ±0.4π, normalizes the angles, and returns true only when both axes
        /// snapped this call.
        /// </summary>
        public bool rotateToAngle(float wantedTiltAngle, float wantedYawAngle, float maxRotation)
        {
            float deltaRotation;
            bool finishedPitch = false;
            bool finishedYaw = false;

            deltaRotation = wantedTiltAngle - controlledPlayer.angle.X;
            // Wraps the difference into [-π, π] so the shorter way is taken: current 0.1, wanted
            // 6.2 gives 6.1, then 6.1 − 2π ≈ −0.18, a small turn the negative way.
            while (deltaRotation > MathHelper.Pi)
                deltaRotation -= MathHelper.TwoPi;
            while (deltaRotation < -MathHelper.Pi)
                deltaRotation += MathHelper.TwoPi;

            if (Math.Abs(deltaRotation) < maxRotation)
            {
                controlledPlayer.angle.X = wantedTiltAngle;
                finishedPitch = true;
            }
            else
            {
                if (deltaRotation < 0)
                    controlledPlayer.angle.X -= maxRotation;
                else
                    controlledPlayer.angle.X += maxRotation;
            }



            deltaRotation = wantedYawAngle - controlledPlayer.angle.Y;
            while (deltaRotation > MathHelper.Pi)
                deltaRotation -= MathHelper.TwoPi;
            while (deltaRotation < -MathHelper.Pi)
                deltaRotation += MathHelper.TwoPi;

            if (Math.Abs(deltaRotation) < maxRotation)
            {
                controlledPlayer.angle.Y = wantedYawAngle;
                finishedYaw = true;
            }
            else
            {

                if (deltaRotation < 0)
                    controlledPlayer.angle.Y -= maxRotation;
                else
                    controlledPlayer.angle.Y += maxRotation;
            }

            // The clamp comes after the snap, so a wanted pitch beyond ±0.4π still reports pitch
            // as finished while the view stops at the limit.
            if (controlledPlayer.angle.X > (MathHelper.Pi * 0.4f))
                controlledPlayer.angle.X = (MathHelper.Pi * 0.4f);

            if (controlledPlayer.angle.X < -(MathHelper.Pi * 0.4f))
                controlledPlayer.angle.X = -(MathHelper.Pi * 0.4f);

            Common.normalizeAngles(ref controlledPlayer.angle);

            if (finishedPitch)
                return finishedYaw;

            return false;
        }

        /// <summary>
        /// Pitch is atan2 of the height difference over the horizontal distance. Yaw is atan2(dx,
        /// dz) plus π: a target straight along +Z gives π, one along -Z gives 2π, which
        /// rotateToAngle wraps.
        /// </summary>
        public static void getAngleFromTarget(ref Vector3 o, ref Vector3 d, ref float tiltAngle, ref float yawAngle)
        {
            //2D-vector on xz-plane
            Vector3 direction2D = d - o;
            direction2D.Y = 0.0f;

            tiltAngle = (float)System.Math.Atan2(d.Y - o.Y, direction2D.Length());
            yawAngle = (float)System.Math.Atan2(d.X - o.X, d.Z - o.Z) + MathHelper.Pi;
        }
    }

    /// <summary>
    /// Orders move candidates by ascending distance; the same entity compares equal whatever the
    /// distances.
    /// </summary>
    class TupelDistanceCompare : Comparer<EntityMoveToPointTupel_t>
    {
        public override int Compare(EntityMoveToPointTupel_t a, EntityMoveToPointTupel_t b)
        {
            if (a.entity == b.entity)
                return 0;
            else if (a.distance < b.distance)
                return -1;
            else if (a.distance > b.distance)
                return 1;

            return 0;
        }
    }
}
