/*
 * Models a player entity on both sides of the network. The server simulates movement, damage,
 * weapons, death and respawn, and each client predicts or interpolates the player and renders its
 * body, weapon, camera and effects. On the server, create builds a hidden, inactive player;
 * calcFrame runs each tick and writes an unreliable delta plus a delta of changed fields;
 * readUpdateFromClient replays the client's six buffered inputs through doMovePlayer and
 * doPlayerAttack. On the client, readNetFrameInit creates the entity and predictFrame either moves
 * the local player from input or interpolates a remote player between two server snapshots.
 * writeUpdateClient stores each input in a 256-slot ring, and readEntityDeltaPredictionUpdate
 * snaps to the server state and replays the unacknowledged slots. predictFrame, asyncCalculation,
 * draw, drawFX and Dispose lock on the instance with Monitor while they touch model, avatar and
 * animation state.
 */
using System;
using XnaVector2 = Microsoft.Xna.Framework.Vector2;
using XnaVector3 = Microsoft.Xna.Framework.Vector3;
using XnaMatrix = Microsoft.Xna.Framework.Matrix;

namespace SelroBex
{
    public class EntityPlayer : Entity
    {
        private const bool DEBUG_AVATAR_MODEL = false;
        /// <summary>
        /// One bit per weapon, so a single byte can hold either one selected weapon or the set of
        /// owned weapons (svAvailableWeaponsFlag). NORESPAWN and DORESPAWN are not weapon bits.
        /// writeUpdateClient sends them in the attack byte as observe and respawn requests, and
        /// readUpdateFromClient stores them in svDoRespawnNoRespawnIndicator. doPlayerAttack's
        /// switch has no case for them, so they never start an attack.
        /// </summary>
        public enum PlayerAttackFlags : byte
        {
            KNIFE = 1, PISTOL = 2, SHOTGUN = 4, MACHINE_GUN = 8, GRENADE_LAUNCHER = 16, ROCKET_LAUNCHER = 32, PULSE_RIFLE = 64, RAY_OF_DEATH = 128, NORESPAWN = 127, DORESPAWN = 255 }
        /// <summary>
        /// Compact 8-bit form of the entity flags, used only by the broadcast delta:
        /// writeNetFrameDelta maps each FLAGS bit to one of these and readNetFrameDelta maps it
        /// back. UPDATE_HAS_ATTACKFLAGS has no FLAGS counterpart; it announces that an attack byte
        /// follows the position and angle.
        /// </summary>
        private enum PlayerNetFlags : int
        {
            SV_FLAG_HURT = 1, SV_FLAG_RESET = 2, SV_FLAG_INACTIVE = 4, SV_FLAG_PLAYER_NO_RESPAWN = 8, SV_FLAG_GROUNDED = 16, SV_FLAG_NONSOLID = 32, SV_FLAG_INVISIBLE = 64, UPDATE_HAS_ATTACKFLAGS = 128
        }
        /// <summary>
        /// Reusable result buffer for spawn point lookups in spawn. It is cleared with NullRefArray
        /// after each use so it keeps no entity references between calls.
        /// </summary>
        private Entity[] spawn_playerSpawnEntity = new Entity[1];
        /// <summary>
        /// Per-packet scratch arrays for the six wanted speeds and six frame durations that
        /// readUpdateFromClient decodes. Index 0 is the oldest of the six updates and index 5 the
        /// newest.
        /// </summary>
        private XnaVector3[] readUpdateFromClient_clSpeed = new XnaVector3[6];
        private byte[] readUpdateFromClient_clMs = new byte[6];
        public int subType = 0;
        /// <summary>
        /// Animation indices for the current model. updateModel overwrites all of them whenever the
        /// model changes, and doMovePlayer, predictFrame and AnimationCanLoop compare against them.
        /// The defaults give several roles the same value (all movement is 2), so an equality test
        /// can match more than one role.
        /// </summary>
        public int idleAnimation = 0;
        public int forwardAnimation = 0;
        public int backwardAnimation = 0;
        public int strafeLeftAnimation = 0;
        public int strafeRightAnimation = 0;
        public int jumpAnimation = 0;
        public int attackAnimation = 0;
        public int dieAnimation = 0;

        // Player game mechanics
        public const float GRAVITY = -256;
        /// <summary>
        /// readUpdateFromClient uses this in damage = 10 * (landing speed / GRAVITY). Landing at
        /// speed.Y = -512 gives 10 * 2 = 20 damage. Only landings faster than PUSH_DISTANCE * 24 =
        /// 384 units/s downward count.
        /// </summary>
        public const int FALLING_DAMAGE_PER_GRAVITY = 10;
        public const float MAX_KICK_ANGLE = 0.4f;
        /// <summary>
        /// Ground speed cap in doMovePlayer. Ground friction removes MAX_SPEED * 4 = 440 units/s
        /// per second, air control stops adding speed above MAX_SPEED / 2 = 55, and view bob
        /// strength scales with speed / MAX_SPEED.
        /// </summary>
        public const float MAX_SPEED = 110;
        public const float JUMP_SPEED = 110;
        public const int numSpeedBits = 8;
        /// <summary>
        /// One full turn (2π) in radians. It serves as the wrap amount when angle differences are
        /// brought into [-π, π], and as the per-second rate for rotation input in predictFrame.
        /// </summary>
        public const float REFERENCE_ROTATION_SPEED = (float)(2.0 * Math.PI);
        public const float ATTACK_RANGE = 16 * 16;
        /// <summary>
        /// Besides its name, readUpdateFromClient uses it as the base of the falling damage
        /// threshold (16 * 24 = 384 units/s).
        /// </summary>
        public const float PUSH_DISTANCE = 16;
        /// <summary>
        /// Eye height above the location position, added in updateCurrentModelTransformation for
        /// the first-person transform that also carries the camera and the weapon bones.
        /// </summary>
        public const float CAMERA_HEIGHT = 16;
        /// <summary>
        /// calcFrame pins health to MAX_HEALTH in god mode. Health and armor above
        /// MAX_NORMAL_HEALTH and MAX_NORMAL_ARMOR are drained once per second by
        /// healthAndArmorReduction.
        /// </summary>
        public const int MAX_HEALTH = 200;
        public const int MAX_ARMOR = 200;
        public const int MAX_NORMAL_HEALTH = 100;
        public const int MAX_NORMAL_ARMOR = 100;
        /// <summary>
        /// A dead player waits RESPAWN_DELAY plus randI(RESPAWN_RAND_DELAY) milliseconds. AI
        /// players get the same wait when created, so they enter play about 4 to 6 seconds later.
        /// </summary>
        public const int RESPAWN_DELAY = 4000;
        public const int RESPAWN_RAND_DELAY = 2000;
        /// <summary>
        /// Velocity in units per second. Each doMovePlayer call rederives X and Z from the distance
        /// actually covered, while Y carries the jump speed and accumulated gravity.
        /// </summary>
        public XnaVector3 speed = new XnaVector3();
        public int health = 0;
        public int armor = 0;
        public int ammo_shells = 0;
        public int ammo_bullets = 0;
        public int ammo_rockets = 0;
        public int ammo_rod = 0;
        public const int MAX_AMMO_BULLETS = 100;
        public const int MAX_AMMO_SHELLS = 25;
        public const int MAX_AMMO_ROCKETS = 20;
        public const int MAX_AMMO_ENERGY = 15;
        public string name = "";
        public int score = 0;
        /// <summary>
        /// ping and packetloss are only sent to clients as changed fields in
        /// writeNetFrameDeltaReliable.
        /// </summary>
        public short ping = 0;
        public byte packetloss = 0;
        /// <summary>
        /// Damage direction multiplied by the damage amount. The server sends it alongside HURT in
        /// the prediction update; on the client, kickInfliction turns its length / 32 into camera
        /// kick and then zeroes it.
        /// </summary>
        private XnaVector3 lastDamageTakenDirection = new XnaVector3();
        public int itemFlags = 0;
        /// <summary>
        /// Base amplitudes are set in init. bobAngleAdd follows a sine while grounded and decays in
        /// the air. kickAngleAdd grows on hits and decays by kickAngleReduction radians per second,
        /// clamped to ±0.2. setUserView adds only kickAngleAdd to the first-person camera angle.
        /// </summary>
        private XnaVector3 bobAngleBase = new XnaVector3();
        private XnaVector3 bobAngleAdd = new XnaVector3();
        private XnaVector3 kickAngleBase = new XnaVector3();
        private XnaVector3 kickAngleAdd = new XnaVector3();
        private float kickAngleReduction = 0;
        public const int BOB_CYCLE_DURATION = 2000;
        private int bobCycleTime = 0; // Measure between 0 and BOB_CYCLE_DURATION
        // It makes no sense to simply use the location for the camera position, because they need to be seperated when 3rd person view
        private MapLocation cameraLocation;
        /// <summary>
        /// Output of updateCamera. It is also the start of the look trace in
        /// getTiltAndYawAdjustedAnglesForCameraView, so that method sees the position from the last
        /// updateCamera call.
        /// </summary>
        private XnaVector3 cameraPosition = new XnaVector3();
        // Local player variables
        public int controllingGamerId;
        /// <summary>
        /// Selects between prediction from input (true) and interpolation between server snapshots
        /// (false) in predictFrame. It also decides how readNetFrameDelta and
        /// readEntityDeltaPredictionUpdate treat incoming state.
        /// </summary>
        public bool isLocalPlayer = false;
        // Server player variables
        public bool svDisconnected = false;
        /// <summary>
        /// Counter of the newest client update accepted. readUpdateFromClient uses it to skip
        /// entries it already applied, and writeEntityDeltaPredictionUpdate echoes it to the client
        /// as the acknowledgement.
        /// </summary>
        private byte svLastClientUpdateCounter = 0;
        /// <summary>
        /// Origin for server-side shots. It comes from the client packet for humans and from the
        /// player position for AI. readUpdateFromClient pulls it back to the player position if it
        /// is more than 64 units away.
        /// </summary>
        private XnaVector3 svAttackWeaponPosition = new XnaVector3();
        /// <summary>
        /// 3-bit counter (0..7), advanced on every broadcast delta and packed into the top 3 bits
        /// of the attack byte. Clients use it to tell how many deltas passed since the previous
        /// attack byte.
        /// </summary>
        private byte svAttackUpdateCounter = 0;
        /// <summary>
        /// Weapon of the last attack that actually started. doPlayerAttack checks it to apply the
        /// knife hit partway through the cooldown.
        /// </summary>
        private byte svCurrentAttackAttackFlags = 0;
        /// <summary>
        /// Selected weapon as reported by the client packet or taken from clCurrentWeaponFlag for
        /// AI. It is sent to clients in the init message and in changed-field deltas.
        /// </summary>
        private byte svCurrentWeaponFlag = 0;
        /// <summary>
        /// Set of owned weapons. doPlayerAttack refuses any weapon whose bit is missing, and spawn
        /// resets it to knife and pistol.
        /// </summary>
        public byte svAvailableWeaponsFlag = 0;
        /// <summary>
        /// A started attack sets bit 0. calcFrame keeps the low 3 bits and shifts left after
        /// writing, so one shot is sent as 1, 2, 4 and 8 over four consecutive deltas and then
        /// disappears.
        /// </summary>
        private byte svAttackHistory = 0; // On which update/frames attacks occured
        /// <summary>
        /// An attack can start only once this is below 0; doPlayerAttack subtracts each update's
        /// milliseconds and reloads it from weaponDelay.
        /// </summary>
        private int svAttackDelay = 0; // Delay in milliseconds until the next shot is possible
        /// <summary>
        /// Counts down to the next once-per-second decay step in healthAndArmorReduction.
        /// </summary>
        private int svHealthAndArmorReductionTimer = 0;
        /// <summary>
        /// Latest respawn request from the client: DORESPAWN, NORESPAWN or 0. readUpdateFromClient
        /// writes it and calcFrame turns it into the PLAYER_NO_RESPAWN flag.
        /// </summary>
        private byte svDoRespawnNoRespawnIndicator = 0;
        // Server to client network variables
        private XnaVector3 svPreviousPosition = XnaVector3.Zero;
        /// <summary>
        /// Scratch bit writer shared by all three delta writers. Each one resets it, fills it,
        /// copies it to the real writer and finishes it before returning, so their calls must not
        /// interleave.
        /// </summary>
        private Writer deltaUpdateWriter = new Writer(200);
        /// <summary>
        /// Two independent last-sent sets follow: one for the unreliable stream and one (the
        /// *Reliable fields) for the reliable stream. writeNetFrameDeltaReliable sends a field on a
        /// stream only if it differs from that stream's own last-sent value.
        /// </summary>
        private int lastTransmittedHealth;
        private int lastTransmittedArmor;
        private byte lastTransmittedAvailableWeaponsFlag;
        private byte lastTransmittedCurrentWeaponFlag;
        private byte lastTransmittedAmmoShells;
        private byte lastTransmittedAmmoBullets;
        private byte lastTransmittedAmmoRockets;
        private byte lastTransmittedAmmoRod;
        private short lastTransmittedScore;
        private ushort lastTransmittedPing;
        private byte lastTransmittedPacketloss;
        private int lastTransmittedHealthReliable;
        private int lastTransmittedArmorReliable;
        private byte lastTransmittedAvailableWeaponsFlagReliable;
        private byte lastTransmittedCurrentWeaponFlagReliable;
        private byte lastTransmittedAmmoShellsReliable;
        private byte lastTransmittedAmmoBulletsReliable;
        private byte lastTransmittedAmmoRocketsReliable;
        private byte lastTransmittedAmmoRodReliable;
        private short lastTransmittedScoreReliable;
        private ushort lastTransmittedPingReliable;
        private byte lastTransmittedPacketlossReliable;
        // AI variables
        public bool isAIControlled = false;
        public EntityPlayerAI ai;
        /// <summary>
        /// Counted down by calcFrame while dead. Respawn happens once it is below 0 and
        /// PLAYER_NO_RESPAWN is clear.
        /// </summary>
        public int svRespawnDelay = 0;
        // Falling damage
        public int svFallingDamage = 0;
        // Killed players to be inquired for console feedback
        private int[] svKilledPlayerEntityId = new int[32];
        private int svNumKilledPlayers = 0;
        // Server to client, client side network variables
        private XnaVector3 clCurrentSvPosition = new XnaVector3();
        private XnaVector3 clPreviousSvPosition = new XnaVector3();
        private XnaVector3 clCurrentSvAngle = new XnaVector3();
        private XnaVector3 clCurrentSvSpeed = new XnaVector3();
        /// <summary>
        /// Milliseconds since the last broadcast delta. readNetFrameDelta resets it and
        /// predictFrame advances it, and it drives interpolation, gap detection and expiry of
        /// attack effects.
        /// </summary>
        private int clMsSinceLastSvUpdate = 0;
        /// <summary>
        /// Attack bits from the latest delta, masked to the frames that are new since the previous
        /// counter. While nonzero it triggers the attack animation, muzzle effect and sound.
        /// </summary>
        private byte clCurrentSvAttackHistory = 0;
        /// <summary>
        /// The 3-bit attack counter from the last attack byte, kept so the next attack byte can be
        /// compared with it.
        /// </summary>
        private byte clCurrentSvUpdateAttackCounter = 0;
        private byte clCurrentSvWeaponFlag = (byte)PlayerAttackFlags.KNIFE; // The weapon server authorative
        /// <summary>
        /// Flags last received from the server. They are stored for the local player as well, where
        /// predictFrame reads PLAYER_NO_RESPAWN from them and writeUpdateClient uses them for
        /// observe decisions.
        /// </summary>
        public int clCurrentSvFlags;
        public byte clCurrentSvAvailableWeaponsFlag;
        public byte clPreviousSvAvailableWeaponsFlag;
        /// <summary>
        /// predictFrame caps it at 255, because writeUpdateClient sends each frame's duration as
        /// one byte and the server must replay the same step the client predicted.
        /// </summary>
        public int clUpdateMs; // Time ms of the last client frame
        /// <summary>
        /// World-space wanted velocity. predictFrame fills it by rotating clWantedRelativeSpeed by
        /// yaw. For AI players calcFrame passes it to doMovePlayer after each ai.calcFrame step.
        /// </summary>
        public XnaVector3 clWantedSpeed = new XnaVector3();
        /// <summary>
        /// Ring of 256 buffered client frames, indexed by the byte counter clUpdateCounter so that
        /// all index arithmetic wraps with &amp; 255. writeUpdateClient fills and sends it, and
        /// readEntityDeltaPredictionUpdate replays the slots the server has not acknowledged.
        /// </summary>
        private PlayerPositionHistory[] clUpdatePositionHistory = new PlayerPositionHistory[256];
        // Client to server trasmissions are buffered up to X times as of Common.clientUpdateRate
        private struct PlayerPositionHistory
        {
            /// <summary>
            /// One buffered client frame: the duration and wanted speed needed to replay movement,
            /// plus the flags, attack bits and attack position gathered for sending.
            /// </summary>
            public XnaVector3 position;
            public XnaVector3 wantedSpeed;
            public XnaVector3 attackPosition;
            public int ms;
            public int flags;
            public byte attackFlags;
            /// <summary>
            /// Parameters do not follow field order: t is the duration and m is the attack
            /// position.
            /// </summary>
            public PlayerPositionHistory(XnaVector3 p, XnaVector3 s, int t, int f, byte a, XnaVector3 m)
            {
                position = p;
                wantedSpeed = s;
                ms = t;
                flags = f;
                attackFlags = a;
                attackPosition = m;
            }
        }
        /// <summary>
        /// Slot for the next frame's input; it wraps from 255 to 0 and so doubles as the update
        /// counter sent to the server.
        /// </summary>
        private byte clUpdateCounter = 0; // Seperate update counter for buffering, overflow
        /// <summary>
        /// Newest client counter the server reported as applied, taken from the prediction update.
        /// readNetFrameDelta sets it to 0, and writeUpdateClient's overwrite guard reads it.
        /// </summary>
        private byte clLastAcknowledgedUpdateCounter = 0;
        /// <summary>
        /// Counts writeUpdateClient calls, so a packet goes out every Common.clientUpdateRate calls
        /// while every call still fills the ring.
        /// </summary>
        private int clWriteUpdateCallCounter = 0;
        // Weapon transformation 
        public byte clWeaponFlags = (byte)PlayerAttackFlags.KNIFE; // When server does not tell me otherwise I assume the knife weapon only          
        /// <summary>
        /// The DelayedValue API (Value, WantedValue, isSwitching, weight, ValueThreshhold50) drives
        /// the first-person model choice, switch animations, scope zoom, the HUD weapon and whether
        /// firing is allowed.
        /// </summary>
        public DelayedValue clCurrentWeaponFlag = new DelayedValue((byte)PlayerAttackFlags.KNIFE, 1000); // The weapon as seen by the client
        /// <summary>
        /// Up vector for weapon world matrices. predictFrame resets it to +Y each frame and tilts
        /// it with the pitch for models 21 and 26.
        /// </summary>
        public XnaVector3 clCarriedWeaponUpVector;
        public XnaVector3 clWeaponPosition;
        public XnaVector3 clWeaponMuzzlePosition;
        public XnaVector3 clWeaponMuzzleAngle;
        /// <summary>
        /// Model drawn as the carried weapon in third person. updateWeaponAndMuzzleData picks it
        /// per weapon, and id 11 is the value it uses for the knife.
        /// </summary>
        public int clStaticWeaponModelId = 11;
        public XnaMatrix clStaticWeaponModelTransformation = XnaMatrix.Identity;
        public XnaVector3 clAverageLightDirection = XnaVector3.Zero;
        public XnaVector3 clAverageLightColor = XnaVector3.Zero;
        private XnaVector3 clKnifeBase = new XnaVector3();
        private XnaVector3 clKnifeTip = new XnaVector3();
        // General client side variables
        private EntityDecal decalShadow;
        /// <summary>
        /// Recomputed every predictFrame: true for remote players and for dead local players, false
        /// for a living local player. It selects the model transform, camera, weapon data and draw
        /// path.
        /// </summary>
        private bool cameraIsThirdPerson = false;
        /// <summary>
        /// World transform of the drawn model, rebuilt by updateCurrentModelTransformation. Weapon
        /// bones, camera placement, knife particles and the death effect all read it, so it must be
        /// current before they run.
        /// </summary>
        private XnaMatrix currentModelTransformation;
        public XnaVector3 clStaticWeaponModelPosition = new XnaVector3();
        /// <summary>
        /// Player-space input read in predictFrame: the relative speed is rotated by yaw, and the
        /// delta angle is scaled by 2π, the frame's seconds and the configured rotation speeds.
        /// </summary>
        public XnaVector3 clWantedRelativeSpeed = new XnaVector3();
        public XnaVector3 clWantedDeltaAngle = new XnaVector3();
        public int clWeaponMuzzleType = 0;
        /// <summary>
        /// Gate for client muzzle flashes and weapon sounds. An effect fires only while it is
        /// negative, then it is reloaded with weaponDelay. readNetFrameDelta sets it to -1 so a
        /// fresh server attack can fire at once.
        /// </summary>
        public int clMuzzleDelay = 0;
        /// <summary>
        /// Edge detector in predictFrame, so the death sound and dissolve effect play once on the
        /// frame health drops to 0 or below.
        /// </summary>
        public bool clPlayerWasAlive = false;
        /// <summary>
        /// Counts down every frame. draw tints the avatar while it is at least 0, fading from green
        /// to white over HIT_EFFECT_SHOW_TIME milliseconds.
        /// </summary>
        public int hitEffectTimer = -1;
        public AvatarModel avatarModel;
        public EntityParticleGroup knifeParticles;
        /// <summary>
        /// True only when the latest avatar pose update succeeded. asyncCalculation clears it
        /// first, and draw skips the avatar while it is false.
        /// </summary>
        private bool avatarModelUpdated = false;
        /// <summary>
        /// Counts down every frame, and draw shows closed eyes while it is negative. Once it falls
        /// below -AVATAR_EYE_BLINK_DURATION it restarts at AVATAR_EYE_BLINK_INTERVAL, giving a 100
        /// ms blink every 6 seconds.
        /// </summary>
        public int avatarEyeBlinkTimer = -1;
        /// <summary>
        /// svRandom is only created by create and clRandom only by readNetFrameInit, so server-only
        /// and client-only code must not swap them.
        /// </summary>
        private RandomHelper svRandom;
        private RandomHelper clRandom;
        public const int HIT_EFFECT_SHOW_TIME = 512;
        public const int AVATAR_EYE_BLINK_INTERVAL = 6000;
        public const int AVATAR_EYE_BLINK_DURATION = 100;
        // AvatarDescription
        public byte[] avatarDescriptionBytes;

        // Player input variables
        public byte clAttackFlags = 0;
        public bool clAttackButtonPressed = false;

        public EntityPlayer previousAttacker;

        /// <summary>
        /// Only sets size and collision volume; create and readNetFrameInit attach the location and
        /// call init afterwards.
        /// </summary>
        public EntityPlayer()
        {
            size = 2;
            volumeDimensions = new XnaVector3(32, 64, 32);
        }

        /// <summary>
        /// Builds a server-side player at the first spawn point the map returns, not yet in play.
        /// It returns null if the location cannot be created. Human players wait hidden with
        /// PLAYER_NO_RESPAWN until their client asks to respawn. AI players wait hidden with a
        /// random respawn delay, so calcFrame spawns them later.
        /// </summary>
        public static EntityPlayer create(MapRes iMapRes, int gamerId, string name, byte[] avatarDescription)
        {
            int spawnLen;
            // Only slot 0 is read here; the random choice among spawn points happens in spawn.
            iMapRes.iMapEntity.getEntities(out spawnLen, ref create_playerSpawnEntity, new Predicate<Entity>(EntityOfTypePlayerSpawn.OfType));
            Entity spawnPos = create_playerSpawnEntity[0];
            // Empties the shared static buffer after use so it keeps no entity reference.
            ArrayListHelper<Entity>.NullRefArray(create_playerSpawnEntity);

            EntityPlayer p = new EntityPlayer();
            p.controllingGamerId = gamerId;
            p.location = MapLocation.create(spawnPos.location, p);
            if (p.location == null)
                return null;
            p.svPreviousPosition = p.location.getPosition();
            p.angle = spawnPos.angle;
            p.name = name;
            // A negative gamer id marks an AI player, which gets a controller instead of an avatar
            // description.
            if (gamerId < 0)
            {
                p.isAIControlled = true;
                p.ai = new EntityPlayerAI(p);
            }
            else
            {
                p.avatarDescriptionBytes = avatarDescription;
            }
            // The server random source exists only on players built here; spawn and calcFrame use
            // it.
            p.svRandom = new RandomHelper();
            p.assignNextUniqueEntityId();
            // init attaches the location and sets the model, so it has to follow assigning the
            // location and angle.
            p.init();
            // With health 0 calcFrame treats the player as dead from the first tick. Because
            // INACTIVE is already set, the death branch skips the backpack and effect and only
            // counts svRespawnDelay down.
            p.health = 0;
            p.armor = 0;
            // Replaces all flags; the branches below then add the waiting-state bits.
            p.flags = (int)FLAGS.SOLID;
            // The player is initially not there
            if (gamerId >= 0)
            {
                p.flags |= (int)FLAGS.PLAYER_NO_RESPAWN; // Human players wait until their client asks to respawn
                p.flags |= (int)FLAGS.NONSOLID;
                p.flags |= (int)FLAGS.INACTIVE;
                p.flags |= (int)FLAGS.INVISIBLE;
            }
            else
            {
                p.flags |= (int)FLAGS.NONSOLID;
                p.flags |= (int)FLAGS.INACTIVE;
                p.flags |= (int)FLAGS.INVISIBLE;
                // Example: randI(2000) adds up to about 2 seconds to the 4 second base delay.
                p.svRespawnDelay = RESPAWN_DELAY + create_random.randI(RESPAWN_RAND_DELAY);
            }
            return p;
        }

        /// <summary>
        /// Shared by every call to create and emptied after each use.
        /// </summary>
        private static Entity[] create_playerSpawnEntity = new Entity[1];
        private static RandomHelper create_random = new RandomHelper();

        /// <summary>
        /// Moves the player to a random free spawn point, restores starting stats and weapons,
        /// makes it active and visible, and writes spawn effects. calcFrame calls it once the
        /// respawn delay has run out and the player is not observing.
        /// </summary>
        public void spawn(Writer writer, Writer reliableWriter)
        {
            // Spawn player randomly
            int spawnLen;
            // Fills the reusable buffer with spawn points; spawnLen is how many were found.
            location.getEntities(out spawnLen, ref spawn_playerSpawnEntity, new Predicate<Entity>(EntityOfTypePlayerSpawn.OfType));
            // Random start index. The loop walks on from there with wrap-around; for example r = 2
            // with 4 points tries 2, 3, 0, 1.
            int r = svRandom.randI(spawnLen);
            Entity spawnPos = null;
            for (int ir = 0; ir < spawnLen; ir++)
            {
                spawnPos = spawn_playerSpawnEntity[(r + ir) % spawnLen];

                // Skip spawn points occupied by an active player
                int colLen;
                Entity[] colEntities;
                // Only players that are both active and solid block a spawn point. Other entities,
                // and players waiting to respawn, do not.
                spawnPos.location.getIntersectingEntities(ref spawnPos.collisionBBox, out colLen, out colEntities);
                bool entityInSpawn = false;
                for (int ic = 0; ic < colLen; ic++)
                {
                    EntityPlayer p = colEntities[ic] as EntityPlayer;
                    if (p != null)
                        if ((p.flags & (int)FLAGS.INACTIVE) == 0 && (p.flags & (int)FLAGS.NONSOLID) == 0)
                            entityInSpawn = true;
                }
                ArrayListHelper<Entity>.NullRefArray(colEntities);

                // If every point is occupied the loop ends on the last point tried, and the player
                // spawns there anyway.
                if (!entityInSpawn)
                    break;
            }
            ArrayListHelper<Entity>.NullRefArray(spawn_playerSpawnEntity);

            // Respawn and assign weapons
            if (location.isAttached())
                location.detach();
            this.location.copyLocationDataFrom(spawnPos.location);
            this.location.attach(); // Attach to object registry (registry is not client copied)
            flags &= ~(int)FLAGS.NONSOLID;
            flags &= ~(int)FLAGS.INACTIVE;
            flags &= ~(int)FLAGS.INVISIBLE;
            // RESET lasts one tick, because calcFrame clears it at the start of the next tick.
            flags |= (int)FLAGS.RESET; // Clients must not interpolate from the old position

            // This is, after all, quake...
            health = 100;
            // Starting loadout: 100 health, no armor and 20 bullets; every other ammo type is
            // emptied, and together with the weapon reset below all pickups are lost on death.
            armor = 0;
            ammo_bullets = 20;
            ammo_shells = 0;
            ammo_rockets = 0;
            ammo_rod = 0;
            angle = spawnPos.angle;
            XnaVector3 newPosition = location.getPosition();
            // Moves the player 32 units down from the spawn point's position through moveEntity,
            // which may stop earlier on collision.
            newPosition.Y -= 32;
            location.moveEntity(ref newPosition);

            WeaponSpawn.doDamage(this, writer, reliableWriter); // Spawn effect

            // Overwrites the whole set, so every weapon other than knife and pistol is lost.
            svAvailableWeaponsFlag = (byte)(PlayerAttackFlags.KNIFE | PlayerAttackFlags.PISTOL); // The weapon server authorative

            // AI reset
            if (isAIControlled)
                this.ai.reset();

            // Eyecandy info
            EntityTeleportPop.writeNetInit(location.getPosition(), 65280, false, writer);
        }

        /// <summary>
        /// Traces 2048 units from the camera along the view direction and returns the player's
        /// angle turned toward the trace end point. Each axis may change by at most π/10 per call,
        /// so repeated calls turn the player gradually toward what the camera looks at.
        /// </summary>
        public XnaVector3 getTiltAndYawAdjustedAnglesForCameraView()
        {
            float xAngle = 0.0f;
            float yAngle = angle.Y;
            XnaVector3 dropPosition = new XnaVector3(); // Trace hit position is not used
            Entity traceEntity;

            XnaVector3 p1 = location.getPosition();
            XnaVector3 p2;
            XnaVector3 result = new XnaVector3(0, 0, 0);

            // Get end point of player looking direction trace
            MapLocation traceLocation = MapLocation.create(location, null);
            // A temporary location placed at the camera, used only for the trace and disposed at
            // the end.
            traceLocation.setPosition(cameraPosition);
            XnaVector3 traceVector = cameraPosition;
            XnaVector3 traceDirection = new XnaVector3(1, 0, 0);
            Common.yawRotate(ref traceDirection, angle.Y);
            // View direction: (0,0,-1) is rotated by roll, then yaw, then pitch about the yawed X
            // axis, and scaled to 2048 units.
            XnaMatrix m = XnaMatrix.Identity;
            m *= XnaMatrix.CreateRotationZ(angle.Z);
            m *= XnaMatrix.CreateRotationY(angle.Y);
            m *= XnaMatrix.CreateFromAxisAngle(traceDirection, angle.X);
            XnaVector3 newDirection = new XnaVector3(0, 0, -1);
            XnaVector3.Transform(ref newDirection, ref m, out newDirection);
            newDirection *= 2048;
            p2 = traceVector + newDirection;

            // The end point is passed by ref, and the angles below are computed from p2 after the
            // trace.
            traceLocation.castLine(ref p2, EntityDefines.ENTITY_CATEGORY_MASK_ALL, 1, ref dropPosition, out traceEntity, this);

            // Calculate angle
            XnaVector3 realDirection = p2 - p1;
            // Pitch is atan2 of the height difference over the horizontal distance, so the Y
            // component is dropped from the horizontal vector first.
            realDirection.Y = 0;
            xAngle = (float)Math.Atan2(p2.Y - p1.Y, realDirection.Length());
            // Adding π is needed because forward is -Z. A target straight ahead at yaw 0 gives
            // atan2(0, -d) = π, and π + π = 2π, which normalizes to 0.
            yAngle = (float)Math.Atan2(p2.X - p1.X, p2.Z - p1.Z);
            yAngle += (float)Math.PI;

            // Adjust angle to fit in quake II lerped change (delta angle) style
            XnaVector3 currentAngle = angle;
            // Both angles are normalized before subtracting, and the difference is normalized
            // again, so the turn takes the short way round.
            XnaVector3 wantedAngle = new XnaVector3(xAngle, yAngle, 0);
            Common.normalizeAngles(ref currentAngle);
            Common.normalizeAngles(ref wantedAngle);
            XnaVector3 neededAngleChange;
            neededAngleChange = (wantedAngle - currentAngle);
            // Guard for differences still above π: 1.9π becomes -(2π - 1.9π) = -0.1π, a small turn
            // the other way.
            Common.normalizeAngles(ref neededAngleChange);
            // Test extreme angle differences (in case angle was not normalized correct before)
            if (neededAngleChange.X > (float)Math.PI)
                neededAngleChange.X = -(REFERENCE_ROTATION_SPEED - neededAngleChange.X);
            if (neededAngleChange.Y > (float)Math.PI)
                neededAngleChange.Y = -(REFERENCE_ROTATION_SPEED - neededAngleChange.Y);
            if (neededAngleChange.Z > (float)Math.PI)
                neededAngleChange.Z = -(REFERENCE_ROTATION_SPEED - neededAngleChange.Z);
            // Enforce rotation speed limit
            float maxAngleChange = (float)Math.PI / 10;
            // Clamp each axis to ±π/10 (about 0.314 rad). A needed yaw change of 0.5 rad becomes
            // 0.314 rad this call.
            if (neededAngleChange.X < -maxAngleChange) 
                neededAngleChange.X = -maxAngleChange;
            if (neededAngleChange.X > maxAngleChange) 
                neededAngleChange.X = maxAngleChange;
            if(neededAngleChange.Y < -maxAngleChange) 
                neededAngleChange.Y =-maxAngleChange;
            if (neededAngleChange.Y > maxAngleChange) 
                neededAngleChange.Y = maxAngleChange;
            if (neededAngleChange.Z < -maxAngleChange)
                neededAngleChange.Z = -maxAngleChange;
            if (neededAngleChange.Z > maxAngleChange)
                neededAngleChange.Z = maxAngleChange;
            result = angle + neededAngleChange;

            traceLocation.Dispose();
            return result;
        }

        /// <summary>
        /// Applies damage with armor absorption, records the hit direction for the client kick
        /// effect, and remembers the last attacking player. It returns 1 only for the hit that
        /// brings health to 0 or below, and 0 otherwise, including for a player who is already
        /// dead.
        /// </summary>
        public int inflictDamage(Entity attacker, int damageAmount, ref XnaVector3 damageDirection)
        {
            if (health <= 0)
                return 0;

            // A NaN component would spread into the kick effect and the network vector, so the
            // direction falls back to straight up.
            if (float.IsNaN(damageDirection.X) || float.IsNaN(damageDirection.Y) || float.IsNaN(damageDirection.Z))
                damageDirection = XnaVector3.Up;
            lastDamageTakenDirection = damageDirection * (float)damageAmount;
            flags |= (int)FLAGS.HURT;

            // Armor absorbs a part of the damage
            int healthDamage = (210 - armor) * damageAmount / 210;
            // Armor scales the health loss by (210 - armor) / 210 in integer math. 40 damage at
            // 100 armor loses 110 * 40 / 210 = 20 health; at 0 armor all 40 are lost.
            health -= healthDamage;
            if (health < 0)
                health = 0;
            // Armor loses half of the raw damage (rounded down), however much of it the armor
            // absorbed.
            armor -= damageAmount >> 1;
            if (armor < 0)
                armor = 0;

            // Only players are remembered; any other attacker leaves previousAttacker unchanged.
            EntityPlayer attackingPlayer = attacker as EntityPlayer;
            if (attackingPlayer != null)
                previousAttacker = attackingPlayer;

            if (health <= 0)
                return 1; // Killed
            return 0;
        }

        // Calculate player x/z speed
        public int doMovePlayer(int ms, XnaVector3 wantedSpeed)
        {
            // Advances the player by ms milliseconds: friction on the ground or limited air
            // control, collision slide, jump and gravity on Y, and grounding from moveEntity's
            // result. Returns the animation that fits the resulting motion. Client prediction, its
            // replay, server replay of client input and AI steps all use this routine, so a change
            // here changes all of them.
            int returnAnimation = idleAnimation;
            // Seconds for this step. Server replay skips 0 ms updates, which matters because 1000f
            // / ms is taken below.
            float fMs = (ms) * 0.001f;
            float fWantedYSpeed; // Eliminate vertical movement via key presses to allow for jumping while moving
            XnaVector3 currentSpeed;
            float currentSpeedLength;

            // The Y of the wanted speed is a jump request, not movement. It is removed before the
            // horizontal math and applied after it.
            fWantedYSpeed = wantedSpeed.Y;
            wantedSpeed.Y = 0;

            // Ground friction and air control are decided from the grounded state left by the
            // previous step.
            if((flags & (int)FLAGS.GROUNDED) != 0)
            {
                // 1. Enforce deceleration
                currentSpeed = this.speed;
                currentSpeed.Y = 0;
                currentSpeedLength = currentSpeed.Length();
                if (currentSpeedLength > 0.0001f)
                {
                    // Friction removes 4 * MAX_SPEED = 440 units/s per second, then the length is
                    // capped at MAX_SPEED. Example: 110 units/s over 50 ms becomes 110 - 22 = 88.
                    currentSpeedLength -= MAX_SPEED * 4 * (fMs);
                    if (currentSpeedLength > MAX_SPEED)
                        currentSpeedLength = MAX_SPEED;
                    //Cut off
                    if(currentSpeedLength <= 0.0001f)
                    {
                        // Below the cut-off the player stops outright, instead of being scaled by
                        // a non-positive length.
                        this.speed.X = 0;
                        this.speed.Z = 0;
                    }else{ 
                        // The direction is kept and only the length changes.
                        currentSpeed.Normalize();
                        currentSpeed *= currentSpeedLength;
                        this.speed.X = currentSpeed.X;
                        this.speed.Z = currentSpeed.Z;
                    }
                }
                
            }else{
                // 2. Slow down acceleraton when already too fast in air
                currentSpeed = this.speed;
                // In the air, input only counts at 5%.
                currentSpeed.Y = 0;
                currentSpeedLength = currentSpeed.Length();
                wantedSpeed *= 0.05f;
                // Above MAX_SPEED / 2 (55 units/s), input that would increase horizontal speed is
                // discarded. Input that turns or slows the player is still applied.
                if (currentSpeedLength > MAX_SPEED / 2)
                {
                    if (currentSpeedLength < (currentSpeed + wantedSpeed).Length())
                    {
                        wantedSpeed.X = 0;
                        wantedSpeed.Y = 0;
                        wantedSpeed.Z = 0;
                    }
                }
            }

            XnaVector3 oldpos, newpos;
            currentSpeed = this.speed;
            currentSpeed.Y = 0;
            // Target = position + (speed + wanted speed) * seconds. Wanted speed is never stored
            // in speed; it only reaches speed through the displacement measured below.
            newpos = currentSpeed * fMs;
            newpos += wantedSpeed * fMs;
            newpos += location.getPosition();
            oldpos = location.getPosition();

            // If we are standing still, there is no need to calculate collision
            if(this.speed.X != 0 || this.speed.Z != 0 || wantedSpeed.X != 0 || wantedSpeed.Z != 0)
                collisionSlide(ref newpos);
            // Set new real speed
            float fpsMs = 1000f / ms;
            // Horizontal speed becomes the distance actually covered divided by the step time, so
            // a wall removes the blocked component. Example: 4 units in X over 50 ms gives 4 * 20
            // = 80 units/s.
            XnaVector3 newPosition;
            newPosition = location.getPosition();
            this.speed = new XnaVector3((newPosition.X - oldpos.X) * fpsMs, this.speed.Y, (newPosition.Z - oldpos.Z) * fpsMs);

            // pick player animation (directions are cut off by +/-45°)
            float aYaw;
            // Below 16 units/s on both axes the player counts as standing and idles.
            if (Math.Abs(speed.X) > 16.0f || Math.Abs(speed.Z) > 16.0f)
            {
                // Movement yaw relative to facing, with +π because forward is -Z, wrapped into
                // [-π, π]. Forward and backward are tested first, and the strafe tests override
                // them in the 90° side sectors; for example aYaw = -π/2 selects
                // strafeRightAnimation.
                aYaw = (float)Math.Atan2(speed.X, speed.Z) + (float)Math.PI - angle.Y;
                while (aYaw > Math.PI)
                    aYaw -= REFERENCE_ROTATION_SPEED;
                while (aYaw < -Math.PI)
                    aYaw += REFERENCE_ROTATION_SPEED;
                // Forwards
                if (Math.Abs(aYaw) <= Math.PI / 4.0f)
                    returnAnimation = forwardAnimation;
                // Backwards
                else if (Math.Abs(aYaw) >= Math.PI * (3.0f / 4.0f))
                    returnAnimation = backwardAnimation;
                // Right
                if (aYaw < -Math.PI / 4.0f && aYaw > -Math.PI * (3.0f / 4.0f))
                    returnAnimation = strafeRightAnimation;
                // Left
                else if (aYaw > Math.PI / 4.0f && aYaw < Math.PI * (3.0f / 4.0f))
                    returnAnimation = strafeLeftAnimation;
            }
            else
            {
                returnAnimation = idleAnimation;
            }

            // compute the y-position
            // if on ground, we can jump, if we are in the air, we have to apply vertical gravity
            newPosition = location.getPosition();
            // A jump needs the grounded state and a non-negligible requested Y speed, which then
            // becomes the vertical speed directly.
            if ((flags & (int)FLAGS.GROUNDED) != 0 && Math.Abs(fWantedYSpeed) > 0.0001f)
            {
                // jump
                flags &= ~(int)FLAGS.GROUNDED;
                speed.Y = fWantedYSpeed;
            }
            if ((flags & (int)FLAGS.GROUNDED) == 0)
            {
                // Gravity changes the speed before it moves the player. Falling at -100 over 50 ms
                // gives a speed of -112.8 and a drop of 5.64 units.
                speed.Y += fMs * GRAVITY; // Acceleration of gravity
                newPosition.Y += speed.Y * fMs;
            }else{
                // Stick to the ground
                speed.Y = 0;
                // A grounded player probes 1 unit down every step. If moveEntity stops the probe
                // the player stays grounded; if not, the branch below clears GROUNDED and the
                // player has walked off an edge.
                newPosition.Y -= 1;
            }

            // set position
            if (location.moveEntity(ref newPosition) != 0) // Non-zero when the vertical movement was stopped
            {
                // speed.Y <= 0 also covers the ground probe, where speed.Y was just set to 0.
                if(speed.Y <= 0)
                { // We hit the ground while falling down
                    flags |= (int)FLAGS.GROUNDED;
                }else { // Hit something above while jumping
                    speed.Y = 0;
                    flags &= ~((int)FLAGS.GROUNDED);
                    returnAnimation = jumpAnimation;
                }
            }else {
                // Nothing stopped the vertical move, so the player is airborne and shows the jump
                // animation.
                flags &= ~((int)FLAGS.GROUNDED);
                returnAnimation = jumpAnimation; // We are in the air
            }

            return returnAnimation;
        }

        // In-game properties
        private int weaponDelay(int weaponFlag)
        {
            // Milliseconds between shots for each weapon. The server loads it into svAttackDelay
            // and the client into clMuzzleDelay, so flashes and sounds repeat at the fire rate.
            // Any other value, including combined bits, gets 980.
            switch (weaponFlag)
            {
                case (int)PlayerAttackFlags.KNIFE:
                    return 1480;
                case (int)PlayerAttackFlags.PISTOL:
                    return 480;
                case (int)PlayerAttackFlags.MACHINE_GUN:
                    return 90;
                case (int)PlayerAttackFlags.SHOTGUN:
                    return 980;
                case (int)PlayerAttackFlags.GRENADE_LAUNCHER:
                    return 1280;
                case (int)PlayerAttackFlags.ROCKET_LAUNCHER:
                    return 1480;
                case (int)PlayerAttackFlags.PULSE_RIFLE:
                    return 980;
                case (int)PlayerAttackFlags.RAY_OF_DEATH:
                    return 1980;
            }
            return 980;
        }
        /// <summary>
        /// Counts the fire cooldown down by ms. Once the cooldown is below 0 and the weapon is
        /// owned and has ammo, it spawns the shot, reloads the cooldown, uses one ammo and sets bit
        /// 0 of svAttackHistory. With svAttackFlags = 0 it only advances the cooldown, which is how
        /// readUpdateFromClient handles updates without the shoot bit.
        /// </summary>
        public void doPlayerAttack(byte svAttackFlags, int ms, Writer writer, Writer reliableWriter)
        {
            int prevAtkDelay = svAttackDelay;
            svAttackDelay -= ms;
            // The knife hits after it starts. Its cooldown begins at 1480 and the hit is applied
            // on the update that crosses 780, 700 ms into the swing.
            if (prevAtkDelay > 780 && svAttackDelay <= 780 && svCurrentAttackAttackFlags == (int)PlayerAttackFlags.KNIFE)
            {
                // Knife attack delay
                if (svCurrentAttackAttackFlags == (int)PlayerAttackFlags.KNIFE)
                    WeaponSpike.doDamage(this, writer, reliableWriter);
            }

            // svAttackFlags must be exactly one weapon bit; combined bits or the respawn values
            // match no case and start nothing.
            if (svAttackFlags != 0 && svAttackDelay < 0)
            {
                bool attackStarted = false;
                switch (svAttackFlags)
                {
                    case (int)PlayerAttackFlags.KNIFE:
                        if ((svAvailableWeaponsFlag & (int)PlayerAttackFlags.KNIFE) != 0)
                        {
                            svAttackDelay = weaponDelay(svAttackFlags);
                            attackStarted = true;
                        }
                        break;
                    // Ammo pools are shared: pistol and machine gun use bullets, grenade and
                    // rocket launchers use rockets, and pulse rifle and ray of death use rod ammo.
                    case (int)PlayerAttackFlags.PISTOL:
                        if (ammo_bullets > 0 && (svAvailableWeaponsFlag & (int)PlayerAttackFlags.PISTOL) != 0)
                        {
                            WeaponEnergyBlip.doDamage(this, ref svAttackWeaponPosition, ref angle, .05f, 10, 5, 1, writer);
                            svAttackDelay = weaponDelay(svAttackFlags);
                            ammo_bullets--;
                            attackStarted = true;
                        }
                        break;
                    case (int)PlayerAttackFlags.MACHINE_GUN:
                        if (ammo_bullets > 0 && (svAvailableWeaponsFlag & (int)PlayerAttackFlags.MACHINE_GUN) != 0)
                        {
                            WeaponEnergyBlip.doDamage(this, ref svAttackWeaponPosition, ref angle, .1f, 7, 2, 1, writer);
                            svAttackDelay = weaponDelay(svAttackFlags);
                            ammo_bullets--;
                            attackStarted = true;
                        }
                        break;
                    case (int)PlayerAttackFlags.SHOTGUN:
                        if (ammo_shells > 0 && (svAvailableWeaponsFlag & (int)PlayerAttackFlags.SHOTGUN) != 0)
                        {
                            WeaponEnergyBlip.doDamage(this, ref svAttackWeaponPosition, ref angle, .25f, 9, 3, 6, writer);
                            svAttackDelay = weaponDelay(svAttackFlags);
                            ammo_shells--;
                            attackStarted = true;
                        }
                        break;
                    case (int)PlayerAttackFlags.GRENADE_LAUNCHER:
                        if (ammo_rockets > 0 && (svAvailableWeaponsFlag & (int)PlayerAttackFlags.GRENADE_LAUNCHER) != 0)
                        {
                            EntityGrenade.create(this, ref svAttackWeaponPosition, ref angle, writer);
                            svAttackDelay = weaponDelay(svAttackFlags);
                            ammo_rockets--;
                            attackStarted = true;
                        }
                        break;
                    case (int)PlayerAttackFlags.ROCKET_LAUNCHER:
                        if (ammo_rockets > 0 && (svAvailableWeaponsFlag & (int)PlayerAttackFlags.ROCKET_LAUNCHER) != 0)
                        {                            
                            EntityMissile.create(this, ref svAttackWeaponPosition, ref angle, writer);
                            svAttackDelay = weaponDelay(svAttackFlags);
                            ammo_rockets--;
                            attackStarted = true;
                        }
                        break;
                    case (int)PlayerAttackFlags.PULSE_RIFLE:
                        if (ammo_rod > 0 && (svAvailableWeaponsFlag & (int)PlayerAttackFlags.PULSE_RIFLE) != 0)
                        {
                            WeaponRay.doDamage(this, ref svAttackWeaponPosition, ref angle, 45, 4, writer, reliableWriter);
                            svAttackDelay = weaponDelay(svAttackFlags);
                            ammo_rod--;
                            attackStarted = true;
                        }
                        break;
                    case (int)PlayerAttackFlags.RAY_OF_DEATH:
                        if (ammo_rod > 0 && (svAvailableWeaponsFlag & (int)PlayerAttackFlags.RAY_OF_DEATH) != 0)
                        {
                            WeaponRay.doDamage(this, ref svAttackWeaponPosition, ref angle, 70, 20, writer, reliableWriter);
                            svAttackDelay = weaponDelay(svAttackFlags);
                            ammo_rod--;
                            attackStarted = true;
                        }
                        break;
                }
                // The attack is recorded only if a shot actually started, so a missing weapon or
                // empty ammo produces no client effect.
                if (attackStarted)
                {
                    svCurrentAttackAttackFlags = svAttackFlags;
                    svAttackHistory |= 0x01;
                }
            }
        }

        /// <summary>
        /// One server tick for this player, and its order matters. Respawn requests and falling
        /// damage come before the death check, so a fatal fall or an observe request takes effect
        /// this tick. AI movement runs only while alive. Transform and bounding box are updated
        /// before the deltas are written, and the attack history shift comes last, after this
        /// tick's shot has been sent. Returns 0 only for disconnected players.
        /// </summary>
        public override int calcFrame(int ms, Writer writer, Writer reliableWriter)
        {
            if (svDisconnected)
            {
                if ((flags & (int)FLAGS.INACTIVE) == 0)
                    EntityTeleportPop.writeNetInit(location.getPosition(), 65280, true, writer);
                return 0;
            }

            // God mode for the local human player only; it does not revive a player who is already
            // dead.
            if (!isAIControlled && TConfiguration.localPlayerIsGod && health > 0)
                health = MAX_HEALTH;
            
            // healthAndArmorReduction
            healthAndArmorReduction(ms);

            // RESET lives for one tick. It is cleared here, may be set again below by spawn or a
            // teleport, and is sent by writeNetFrameDelta.
            flags &= ~((int)FLAGS.RESET);

            // Handle respawn
            if ((flags & (int)FLAGS.PLAYER_NO_RESPAWN) != 0 && svDoRespawnNoRespawnIndicator == (byte)PlayerAttackFlags.DORESPAWN)
                flags &= ~(int)FLAGS.PLAYER_NO_RESPAWN;
            // DORESPAWN clears PLAYER_NO_RESPAWN (above) and NORESPAWN sets it here; any other
            // value leaves it unchanged.
            if ((flags & (int)FLAGS.PLAYER_NO_RESPAWN) == 0 && svDoRespawnNoRespawnIndicator == (byte)PlayerAttackFlags.NORESPAWN)
                flags |= (int)FLAGS.PLAYER_NO_RESPAWN;
            // An observing player is held dead at health -1 with score 0, so the death branch
            // keeps them out until they ask to respawn.
            if ((flags & (int)FLAGS.PLAYER_NO_RESPAWN) != 0)
            {
                this.health = -1;
                score = 0;
            }
            
            // Handle falling
            if (svFallingDamage != 0)
            {
                // Falling damage is dealt as self-damage through the weapon system, from a point
                // 16 units above the player and facing the player's yaw.
                XnaVector3 direction = XnaVector3.Forward;
                Common.yawRotate(ref direction, angle.Y);
                Weapon.DoInflictDamage(this, this, ref direction, svFallingDamage, location.getPosition() - XnaVector3.Down * 16, writer, reliableWriter);
                svFallingDamage = 0;
            }

            // Handle death
            if (health <= 0)
            {
                // Only the first dead tick, while the player is not yet INACTIVE, hides the
                // player, drops a backpack, writes the effect and rolls the respawn delay.
                if ((flags & (int)FLAGS.INACTIVE) == 0)
                {                    
                    flags |= (int)FLAGS.NONSOLID;
                    flags |= (int)FLAGS.INACTIVE;
                    flags |= (int)FLAGS.INVISIBLE;
                    svRespawnDelay = RESPAWN_DELAY + svRandom.randI(RESPAWN_RAND_DELAY);
                    EntityItem.CreateBackpackForPlayer(this);
                    EntityTeleportPop.writeNetInit(location.getPosition(), 65280, true, writer);
                }
                svAttackHistory = 0;
                
                speed = XnaVector3.Zero;

                // Respawn delay counter
                svRespawnDelay -= ms;
                svAttackDelay = 0; // Do not hit someone with an accumulated delay while already in respawn delay
                // Respawn when the delay has run out, unless the player is observing; otherwise an
                // AI player's wanted speed is cleared so it stays put.
                if (svRespawnDelay < 0 && (flags & (int)FLAGS.PLAYER_NO_RESPAWN) == 0)
                {                    
                    spawn(writer, reliableWriter);
                }else{
                    if (isAIControlled)
                        this.clWantedSpeed = new XnaVector3(0, 0, 0);
                }

            // Handle not dead
            }else{

                // AI movement, split long frames into steps of at most 50 ms
                if (isAIControlled)
                {
                    // Halve the step until it is at most 50 ms, doubling the step count each time.
                    // Example: 130 ms → 65 → 32 with 4 steps; the last step takes 130 - 32 * 3 =
                    // 34, so the steps add up to 130.
                    int stepMs = ms;
                    int numSteps = 1;
                    while (stepMs > 50)
                    {
                        stepMs >>= 1;
                        numSteps <<= 1;
                    }
                    for (int i = 0; i < numSteps; i++)
                    {
                        int step = (i == numSteps - 1) ? ms - stepMs * (numSteps - 1) : stepMs;
                        ai.calcFrame(step);
                        doMovePlayer(step, clWantedSpeed);
                        // AI shots start from the player position, and the AI's selected weapon is
                        // copied into the server-side weapon field.
                        svAttackWeaponPosition = location.getPosition();
                        svCurrentWeaponFlag = (byte)clCurrentWeaponFlag.Value();
                    }

                    // The AI attack runs once with the whole frame time, after all movement steps.
                    doPlayerAttack(clAttackFlags, ms, writer, reliableWriter);
                }
                
                // A teleport is passed to the clients as a position reset
                if ((flags & (int)FLAGS.TELEPORTED) != 0)
                {
                    // RESET tells clients to jump to the new position instead of interpolating
                    // across the teleport.
                    flags &= ~(int)FLAGS.TELEPORTED;
                    flags |= (int)FLAGS.RESET;
                }
            }

            // updateTransform
            updateCurrentTransformation();

            // update hull and volume
            updateBoundingBox();

            // Update network frame to all clients
            writeNetFrameDelta(writer);
            // The broadcast delta is always written. Changed fields go to the reliable writer
            // together with kill messages only when the server flushes non-critical reliable data;
            // otherwise they go to the unreliable writer. Each writer has its own last-sent
            // values.
            if (GameServer.doFlushNonTimeCriticalReliable)
            {
                writeNetFrameDeltaReliable(reliableWriter, true);
                writeKilledPlayerMessages(reliableWriter);
            }else{
                writeNetFrameDeltaReliable(writer, false);
            }
            
            // Weapon system update counter
            svAttackHistory &= 7;
            // With the mask above, a shot set in bit 0 this tick is sent as bit 1, 2 and 3 in the
            // next three ticks and then dropped.
            svAttackHistory <<= 1;
            svPreviousPosition = location.getPosition();

            return 1;
        }

        /// <summary>
        /// Client frame, run under the instance lock. For the local player it caps the frame time,
        /// fixes an unowned weapon selection, applies rotation and movement input, and decides
        /// attack and first-person model. For a remote player it interpolates position and angle
        /// between the two latest snapshots and picks a movement animation from server speed. Both
        /// then update animation, weapon and muzzle data, death and attack effects, kick, bob and
        /// lighting.
        /// </summary>
        public override int predictFrame(int ms)
        {
            int returnAnimation = idleAnimation;
            int returnAttackAnimation = 0;
            float fMs;
            // Remote and third-person players keep this model; a living local player switches to
            // the first-person weapon model below.
            int modelId = 26; // Player model
            bool animationNewModel;
            XnaVector3 tempPos;
            float aYaw;

            // Locks out asyncCalculation, draw, drawFX and Dispose while model and animation state
            // change; the lock is released before the shadow update at the end.
            System.Threading.Monitor.Enter(this);

            fMs = ms * .001f;

            if (isLocalPlayer)
            {
                clUpdateMs = ms;
                // Capped because writeUpdateClient sends each duration as a byte. The capped value
                // is also used for local movement, so prediction and server replay take identical
                // steps.
                if(clUpdateMs > 255)
                    clUpdateMs = 255;
                
                // Adjust weapon to something available if it is not part of flag anymore
                if((clCurrentSvAvailableWeaponsFlag & clCurrentWeaponFlag.Value()) == 0)
                {
                    // Fallback order when the selected weapon is no longer owned: pistol if owned,
                    // otherwise the knife.
                    if ((clCurrentSvAvailableWeaponsFlag & (int)PlayerAttackFlags.PISTOL) != 0)
                        clCurrentWeaponFlag.SetValue((byte)PlayerAttackFlags.PISTOL);
                    else
                        clCurrentWeaponFlag.SetValue((byte)PlayerAttackFlags.KNIFE);
                }

                if (health > 0)
                {
                    // React immediately to player control
                    clWantedSpeed = clWantedRelativeSpeed;
                    // Input is player-relative and becomes world-relative here; clWantedSpeed is
                    // what the ring records and the server replays.
                    Common.yawRotate(ref clWantedSpeed, angle.Y);
                    // Rotation input is scaled by 2π per second and the configured speed. Pitch is
                    // then clamped to ±0.4π (72°).
                    angle.Y += clWantedDeltaAngle.Y * REFERENCE_ROTATION_SPEED * fMs * TConfiguration.playerRotationSpeedY;
                    angle.X += clWantedDeltaAngle.X * REFERENCE_ROTATION_SPEED * fMs * TConfiguration.playerRotationSpeedX;
                    if (angle.X > (float)(Math.PI * 0.4))
                        angle.X = (float)(Math.PI * 0.4);
                    if (angle.X < -(float)(Math.PI * 0.4))
                        angle.X = -(float)(Math.PI * 0.4);
                    Common.normalizeAngles(ref angle);

                    cameraIsThirdPerson = false;
                    // The capped clUpdateMs is used instead of ms, so the server replays the same
                    // step length.
                    returnAnimation = doMovePlayer(clUpdateMs, clWantedSpeed);
                }else{
                    // A dead local player watches from third person, has no movement, and falls
                    // back to the pistol.
                    cameraIsThirdPerson = true;
                    clWantedSpeed = new XnaVector3(0, 0, 0);
                    clCurrentWeaponFlag.SetValue((byte)PlayerAttackFlags.PISTOL);
                }

                // Attack
                clAttackFlags = 0;
                // Firing is blocked while a weapon switch is in progress.
                if (health > 0 && clAttackButtonPressed && !clCurrentWeaponFlag.isSwitching())
                {
                    // While a weapon switch animation 38–43 (the range AnimationPriority gives
                    // priority 1) plays, no attack is sent and animation 44 is requested instead.
                    if (
                        modelAnimationState.currentAnimation != 38 &&
                        modelAnimationState.currentAnimation != 39 &&
                        modelAnimationState.currentAnimation != 40 &&
                        modelAnimationState.currentAnimation != 41 &&
                        modelAnimationState.currentAnimation != 42 &&
                        modelAnimationState.currentAnimation != 43)
                        clAttackFlags = (byte)clCurrentWeaponFlag.Value();
                    else
                        returnAnimation = 44;
                }

                // Player rendering (FP Weapon Model)
                if (!cameraIsThirdPerson)
                {
                    // First person shows only the model of the weapon that is past its halfway
                    // switch point.
                    modelId = GetModelIdForCurrentWeaponFlag();

                    if (clCurrentWeaponFlag.isSwitching())
                    {
                        // -1 means no transition animation applies, so the current choice stays.
                        int resAni = GetWeaponSwitchTransitionAnimation();
                        if (resAni != -1)
                            returnAnimation = resAni;
                    }
                }

                // A server-confirmed attack overrides the movement animation unless a weapon
                // switch is running.
                if (clCurrentSvAttackHistory != 0 && !clCurrentWeaponFlag.isSwitching())
                    returnAnimation = attackAnimation;
                
                // Client render effects
                if(health <= 0)
                {
                    // Local flags follow the predicted health every frame, not the server flags.
                    flags |= (int)FLAGS.INVISIBLE;
                    flags |= (int)FLAGS.NONSOLID;
                    flags |= (int)FLAGS.INACTIVE;
                }else{
                    flags &= ~(int)FLAGS.INVISIBLE;
                    flags &= ~(int)FLAGS.NONSOLID;
                    flags &= ~(int)FLAGS.INACTIVE;
                }
                // The local player is hidden in third person and while observing.
                if (cameraIsThirdPerson || (clCurrentSvFlags & (int)FLAGS.PLAYER_NO_RESPAWN) != 0)
                    flags |= (int)FLAGS.INVISIBLE;

            }else{                
                cameraIsThirdPerson = true;
                // Linear interpolation. With a 50 ms server frame, 25 ms after an update the
                // player sits halfway between the two snapshots; from one full frame on it holds
                // the latest position.
                tempPos = clCurrentSvPosition;
                if(clMsSinceLastSvUpdate < Common.serverFrameMs)
                    tempPos = clPreviousSvPosition + (clCurrentSvPosition - clPreviousSvPosition) * ((float)clMsSinceLastSvUpdate / Common.serverFrameMs);
                location.setPolyhedronNum(2, -1);
                // If setPosition returns 0 the blended point is rejected. The player jumps to the
                // latest snapshot, and the previous snapshot is moved there so interpolation
                // stops.
                if(location.setPosition(tempPos) == 0)
                {
                    location.setPosition(clCurrentSvPosition);
                    clPreviousSvPosition = clCurrentSvPosition;
                }
                // The angle eases toward the server angle by ms / (1.5 * serverFrameMs) of the
                // normalized remaining difference; 20 ms with a 50 ms server frame closes about
                // 27%.
                XnaVector3 tempAngle = clCurrentSvAngle - angle;
                Common.normalizeAngles(ref tempAngle);
                angle += tempAngle * (ms / (Common.serverFrameMs * 1.5f));
                // Same 90° sectors as doMovePlayer, but based on the speed derived from server
                // snapshots, because remote players do not run doMovePlayer here.
                if (Math.Abs(clCurrentSvSpeed.X) > 16.0f || Math.Abs(clCurrentSvSpeed.Z) > 16.0f)
                {
                    aYaw = (float)Math.Atan2(clCurrentSvSpeed.X, clCurrentSvSpeed.Z) + (float)Math.PI - angle.Y;
                    while (aYaw > Math.PI)
                        aYaw -= REFERENCE_ROTATION_SPEED;
                    while (aYaw < -Math.PI)
                        aYaw += REFERENCE_ROTATION_SPEED;
                    // Right
                    if (aYaw < -Math.PI / 4.0f && aYaw > -Math.PI * (3.0f / 4.0f))
                        returnAnimation = strafeRightAnimation;
                    // Left
                    else if (aYaw > Math.PI / 4.0f && aYaw < Math.PI * (3.0f / 4.0f))
                        returnAnimation = strafeLeftAnimation;
                    // Backwards
                    else if (Math.Abs(aYaw) >= Math.PI * (3.0f / 4.0f))
                        returnAnimation = backwardAnimation;
                    // Forwards
                    else
                        returnAnimation = forwardAnimation;
                }
                // For remote players the attack plays as an overlay on the movement animation, not
                // as a replacement.
                if (clCurrentSvAttackHistory != 0)
                    returnAttackAnimation = attackAnimation;

                // A remote player's weapon always follows the server value.
                clCurrentWeaponFlag.SetValue(clCurrentSvWeaponFlag);
            }
            // The die animation is kept only on model 26; any other model falls back to idle.
            if (returnAnimation == dieAnimation)
            {
                if (modelId == 26)
                    returnAnimation = dieAnimation;
                else
                    returnAnimation = idleAnimation;
            }
            // model/animated mesh update
            animationNewModel = updateModel(modelId, returnAnimation);
            // updateModel (above) returns true only when the model changed, which triggers the
            // avatar refresh further down. The up vector is reset here and tilted below.
            clCarriedWeaponUpVector = new XnaVector3(0, 1, 0);

            // Add look up angle to the upper body bones
            if (modelAnimationState.bonePoseModification != null && returnAnimation != dieAnimation) {
                    // A third of the pitch goes to each of three bone overrides (roll for model
                    // 21, pitch for model 26). The carried weapon's up vector tilts with two
                    // thirds of the pitch and then follows yaw.
                    if (model.modelStruct.modelId == 21) {
                        modelAnimationState.bonePoseModification[0] = XnaMatrix.CreateFromYawPitchRoll(0, 0, -angle.X * .3f);
                        modelAnimationState.bonePoseModification[1] = XnaMatrix.CreateFromYawPitchRoll(0, 0, -angle.X * .3f);
                        modelAnimationState.bonePoseModification[2] = XnaMatrix.CreateFromYawPitchRoll(0, 0, -angle.X * .3f);
                        clCarriedWeaponUpVector = new XnaVector3(0, (float)(Math.Cos(angle.X * .666f)), (float)(Math.Sin(angle.X * .666f)));
                        Common.yawRotate(ref clCarriedWeaponUpVector, angle.Y);
                    }
                    if (model.modelStruct.modelId == 26) {
                        modelAnimationState.bonePoseModification[0] = XnaMatrix.CreateFromYawPitchRoll(0, -angle.X * .3f, 0);
                        modelAnimationState.bonePoseModification[1] = XnaMatrix.CreateFromYawPitchRoll(0, -angle.X * .3f, 0);
                        modelAnimationState.bonePoseModification[2] = XnaMatrix.CreateFromYawPitchRoll(0, -angle.X * .3f, 0);
                        clCarriedWeaponUpVector = new XnaVector3(0, (float)(Math.Cos(angle.X * .666f)), (float)(Math.Sin(angle.X * .666f)));
                        Common.yawRotate(ref clCarriedWeaponUpVector, angle.Y);
                    }
            }


            // Priority for animation view (don't interrupt animation for generic secondary action)
            bool loopOnly = AnimationCanLoop(modelAnimationState.currentAnimation);
            // Looping movement animations continue unless a higher-priority, different animation
            // is requested. That restarts the model at the new animation and switches to one-shot
            // playback for this frame.
            if (AnimationPriority(modelAnimationState.currentAnimation) < AnimationPriority(returnAnimation) && modelAnimationState.currentAnimation != returnAnimation)
            {
                model.resetAnimation(modelAnimationState, returnAnimation);
                loopOnly = false;
            }

            // The attack overlay replaces any subset animations 14 and 15 left from earlier
            // attacks, so overlays do not stack.
            if (returnAttackAnimation != 0)
            {
                // Add attack animation overlaying basic movement
                if (model.modelStruct.modelId == 21)
                {
                    modelAnimationState.removeAllSubsetAnimationsOfType(14);
                    modelAnimationState.removeAllSubsetAnimationsOfType(15);
                    modelAnimationState.addSubsetAnimation(13, returnAttackAnimation);
                }
                if (model.modelStruct.modelId == 26)
                {
                    modelAnimationState.removeAllSubsetAnimationsOfType(14);
                    modelAnimationState.removeAllSubsetAnimationsOfType(15);
                    modelAnimationState.addSubsetAnimation(12, returnAttackAnimation);
                }
            }
            if (!loopOnly)
            {
                // One-shot playback: when the running animation finishes, the model switches to
                // the requested one. It also switches when the finished animation was the attack,
                // so attacks restart while attacking.
                if (model.animate(modelAnimationState, modelAnimationState.currentAnimation, ms, false) && (modelAnimationState.currentAnimation != returnAnimation || modelAnimationState.currentAnimation == attackAnimation))
                    // Animation finished, change to wanted animation
                    model.resetAnimation(modelAnimationState, returnAnimation);
            }else{
                // Looping movement plays the requested animation directly, so walk and strafe
                // changes take effect without a reset.
                model.animate(modelAnimationState, returnAnimation, ms, true);
            }

            // Polish up AvatarModel
            if (animationNewModel)
            {
                // The avatar pose is rebuilt right after a model change, under the lock, so draw
                // does not use a pose from the old model.
                this.avatarModelUpdated = false;
                if (this.avatarModel != null && model.modelStruct.avatarBoneMapping != null)
                    this.avatarModelUpdated = avatarModel.updateFromAnimationData(model, modelAnimationState);
            }

            // Weapon Position/Muzzle Position Update
            flags |= (int)FLAGS.CLIENT_PREDICTED;
            // Order matters: entity transform, then model transform (first person adds pitch and
            // eye height), then weapon data, which reads bones through that transform, then the
            // bounding box.
            updateCurrentTransformation();
            updateCurrentModelTransformation();
            updateWeaponAndMuzzleData();
            updateBoundingBox();

            if (TConfiguration.loadNewAvatarModel)
            {
                avatarModel.Dispose();
                avatarModel = new AvatarModel(null);
            }

            // Handle death and spawn
            if (health <= 0)
            {
                // The death effect plays once, on the first dead frame.
                if (this.clPlayerWasAlive)
                {
                    Sound.playSound(16, location.getPosition()); // Death sound
                    EntityDissipateEntity.create(this, ref this.currentModelTransformation, 65280);
                }
                clPlayerWasAlive = false;
            }else{
                clPlayerWasAlive = true;
            }

            // Weapon Effect System (Attack, Muzzle effect)
            if (clCurrentSvAttackHistory != 0 && clMuzzleDelay < 0)
            {
                // Muzzle effect and sound repeat at the weapon's fire rate while the server
                // reports attacks. The delay reloads here and counts down below.
                clMuzzleDelay = weaponDelay(clCurrentWeaponFlag.Value());
                MapLocation muzzlePos = MapLocation.create(location, null);
                // The knife has no muzzle type and so no muzzle effect; the knife sound case below
                // is empty as well.
                if (clWeaponMuzzleType != (int)EntityMuzzle.MuzzleTypes.NONE)
                {
                    muzzlePos.setPosition(clWeaponMuzzlePosition);
                    EntityMuzzle.create(muzzlePos, ref clWeaponMuzzleAngle, clWeaponMuzzleType, this);
                }
                // Weapon sounds
                switch (clCurrentWeaponFlag.Value())
                {
                    case (int)PlayerAttackFlags.KNIFE:
                        break;
                    case (int)PlayerAttackFlags.PISTOL:
                        Sound.playSound(2, location.getPosition());
                        break;
                    case (int)PlayerAttackFlags.SHOTGUN:
                        Sound.playSound(3, location.getPosition());
                        break;
                    case (int)PlayerAttackFlags.MACHINE_GUN:
                        Sound.playSound(4, location.getPosition());
                        break;
                    case (int)PlayerAttackFlags.GRENADE_LAUNCHER:
                        Sound.playSound(5, location.getPosition());
                        break;
                    case (int)PlayerAttackFlags.ROCKET_LAUNCHER:
                        Sound.playSound(6, location.getPosition());
                        break;
                    case (int)PlayerAttackFlags.RAY_OF_DEATH:
                    case (int)PlayerAttackFlags.PULSE_RIFLE:
                        Sound.playSound(7, location.getPosition());
                        break;
                }
            }
            clMuzzleDelay -= ms;

            // When attack is released by server, reset client visible weapon effect counters
            if (clMsSinceLastSvUpdate >= Common.serverFrameMs)
            {
                // Attack bits expire one server frame after the last delta, so flashes stop when
                // updates stop.
                clCurrentSvAttackHistory = 0;
                clMuzzleDelay = -1;
            }

            // A few calculations (viewing sway, inflicting animated visual damage)
            clMsSinceLastSvUpdate += ms;
            // Kick is applied before bob and kick decay, so a hit received this frame is decayed
            // by the same step.
            kickInfliction();
            kickAndBobCalculations(ms);
            hitEffectTimer -= ms;
            // Blink cycle: the timer restarts at 6000 after passing -100, so the eyes stay closed
            // for 100 ms.
            if (avatarEyeBlinkTimer < -AVATAR_EYE_BLINK_DURATION)
                avatarEyeBlinkTimer = AVATAR_EYE_BLINK_INTERVAL;
            avatarEyeBlinkTimer -= ms;

            calcAveragePlayerEntityLighting();

            System.Threading.Monitor.Exit(this);
            // Updated outside the lock: 31 units below the location position, shown only while the
            // player is visible.
            decalShadow.updatePosition(location.getPosition() + new XnaVector3(0, -32 + 1, 0), (flags & (int)FLAGS.INVISIBLE) == 0);

            return 1;
        }

        /// <summary>
        /// Rebuilds the avatar pose from the current animation state under the same lock as
        /// predictFrame and draw. The updated flag is cleared first, so a skipped or failed update
        /// makes draw skip the avatar. Each early return releases the lock first.
        /// </summary>
        public override void asyncCalculation(int ms)
        {
            System.Threading.Monitor.Enter(this);

            this.avatarModelUpdated = false;

            if (model == null) { System.Threading.Monitor.Exit(this); return; }
            if (avatarModel == null) { System.Threading.Monitor.Exit(this); return; }
            if (modelAnimationState == null) { System.Threading.Monitor.Exit(this); return; }

            if (model.modelStruct.avatarBoneMapping != null)
                this.avatarModelUpdated = avatarModel.updateFromAnimationData(model, modelAnimationState);

            System.Threading.Monitor.Exit(this);
        }

        /// <summary>
        /// Releases client-side resources under the lock, then the base entity. The avatar model
        /// and particle group are nulled after release so a second Dispose skips them.
        /// </summary>
        public override void Dispose()
        {
            System.Threading.Monitor.Enter(this);
            if (decalShadow != null)
                decalShadow.kill();
            if (avatarModel != null)
            {
                avatarModel.Dispose();
                avatarModel = null;
            }
            if (knifeParticles != null)
            {
                EntityParticleGroupCollection.freeInstance(knifeParticles);
                knifeParticles = null;
            }
            System.Threading.Monitor.Exit(this);

            base.Dispose();
        }

        /// <summary>
        /// Setup shared by server and client players. It resets kick and bob, speed and collision
        /// mask, sets model 26 with animation 32, attaches the location, and initializes transforms
        /// and camera. Only client locations get a shadow decal and knife particles. The location
        /// must already be set.
        /// </summary>
        public override void init()
        {
            collisionFlags = EntityDefines.ENTITY_CATEGORY_MASK_ALL;
            itemFlags = 0;

            // Bob amplitudes per axis; the third component is 0, so there is no roll bob.
            bobAngleBase = new XnaVector3(0.075f, 0.025f, 0f);
            kickAngleBase = new XnaVector3(0.050f, 0.050f, 0.050f);
            // Kick decays at 0.2 rad per second toward 0.
            kickAngleReduction = 0.2f;

            bobAngleAdd = new XnaVector3(0, 0, 0);
            kickAngleAdd = new XnaVector3(0, 0, 0);

            speed = new XnaVector3(0, 0, 0);

            updateModel(26, 32); // Player model, idle animation

            location.attach(); // Attach to objectlist
            updateCurrentTransformation();
            updateCurrentModelTransformation();
            initCamera();

            // Server-side players get no decal or particles, and every later use of decalShadow
            // and knifeParticles depends on this.
            if(location.isClientLocation()){
                decalShadow = EntityDecal.create(location, 5, 0, 48);
                knifeParticles = EntityParticleGroupCollection.getInstance();
            }
        }

        private void initCamera()
        {
            // The camera starts at the player position in third person until predictFrame decides
            // otherwise.
            cameraPosition = location.getPosition();
            cameraIsThirdPerson = true;
        }

        /// <summary>
        /// Sets cameraPosition for three cases. A dead local player's camera sits 128 units above
        /// and 16 units ahead along yaw. A living local player's camera uses offset (0,4,4) through
        /// the first-person transform. Other players' cameras use (-10,30,10) rotated by yaw. Both
        /// third-person cases trace from the player toward the wanted point against solid contents,
        /// so the camera stops at walls.
        /// </summary>
        private void updateCamera()
        {
            Entity traceEntity;
            XnaVector3 tracePosition = new XnaVector3();
            if (cameraIsThirdPerson && isLocalPlayer)
            {
                // Look at the own player from above
                XnaVector3 wantedPosition = location.getPosition();
                // Looks down on the player from high above, so the whole body is visible.
                wantedPosition.Y += 128;
                XnaVector3 offset = new XnaVector3(0, 0, 16);
                Common.yawRotate(ref offset, angle.Y);
                wantedPosition += offset;
                if (cameraLocation == null)
                    cameraLocation = MapLocation.create(location, null);
                else
                    cameraLocation.copyLocationDataFrom(location);
                // Copies the player's polyhedron 2 value for this trace; the view of another
                // player uses -1 instead.
                cameraLocation.setPolyhedronNum(2, location.getPolyhedronNum(2));
                cameraLocation.castLine(ref wantedPosition, Flag.CONTENTS_SOLID, 2, ref tracePosition, out traceEntity, this);
                cameraLocation.setPosition(wantedPosition);
                cameraPosition = cameraLocation.getPosition();
                return;
            }
            if (isLocalPlayer)
            {
                // First person view
                cameraPosition = new XnaVector3(0, 4, 4);
                // First-person camera: a small offset in model space, so it moves with eye height,
                // yaw and pitch.
                cameraPosition = XnaVector3.Transform(cameraPosition, currentModelTransformation);
                return;
            }
            // View of another player
            XnaVector3 viewPosition = location.getPosition();
            XnaVector3 viewOffset = new XnaVector3(-10, 30, 10);
            Common.yawRotate(ref viewOffset, angle.Y);
            viewPosition += viewOffset;
            if (cameraLocation == null)
                cameraLocation = MapLocation.create(location, null);
            else
                cameraLocation.copyLocationDataFrom(location);
            cameraLocation.setPolyhedronNum(2, -1);
            cameraLocation.castLine(ref viewPosition, Flag.CONTENTS_SOLID, 1, ref tracePosition, out traceEntity, this);
            cameraLocation.setPosition(viewPosition);
            cameraPosition = cameraLocation.getPosition();
        }

        public override void setUserView(ref UserViewData userViewData)
        {
            // Refreshes cameraPosition before it is copied into the view.
            updateCamera();
            if (userViewData.cameraLocation == null)
                userViewData.cameraLocation = MapLocation.create(location, null);
            else
                userViewData.cameraLocation.copyLocationDataFrom(location);
            userViewData.cameraLocation.setPosition(cameraPosition);
            // A dead local player's camera looks at the body from above; otherwise the view uses
            // the player angle.
            if (cameraIsThirdPerson && isLocalPlayer)
            {
                XnaVector3 lookDirection = location.getPosition() - cameraPosition;
                userViewData.cameraAngle = Common.getTiltYawFromDirection(ref lookDirection);
            }
            else
            {
                userViewData.cameraAngle = angle;
            }
            userViewData.drawScopeCrosshair = false;
            userViewData.cameraZoom = 1f;
            userViewData.firstPersonEntity = null;
            if (!cameraIsThirdPerson)
            {
                // Kick offset only in first person, after choosing the base angle.
                userViewData.cameraAngle += kickAngleAdd;
                if (clCurrentWeaponFlag.Value() != (int)PlayerAttackFlags.RAY_OF_DEATH)
                {
                    userViewData.cameraZoom = 1f;
                    // While switching to the ray of death, zoom goes from 1 toward 0.5 as weight
                    // grows (weight 0.3 gives 0.7). The scope appears once the halfway value is
                    // the ray.
                    if (clCurrentWeaponFlag.WantedValue() == (int)PlayerAttackFlags.RAY_OF_DEATH)
                    {
                        // Zoom in while switching to the ray of death
                        userViewData.cameraZoom = 1f - clCurrentWeaponFlag.weight();
                        if (userViewData.cameraZoom < 0.5f)
                            userViewData.cameraZoom = 0.5f;
                        if (clCurrentWeaponFlag.ValueThreshhold50() == (int)PlayerAttackFlags.RAY_OF_DEATH)
                            userViewData.drawScopeCrosshair = true;
                    }
                }
                else
                {
                    // With the ray selected the view stays zoomed at 0.5 with the scope; switching
                    // away resets zoom to 1 and hides the scope.
                    userViewData.cameraZoom = 0.5f;
                    userViewData.drawScopeCrosshair = true;
                    if (clCurrentWeaponFlag.isSwitching())
                    {
                        userViewData.cameraZoom = 1f;
                        userViewData.drawScopeCrosshair = false;
                    }
                }
                userViewData.firstPersonEntity = this;
            }
            userViewData.drawHud = 1;
            userViewData.hudHealth = health;
            userViewData.hudArmor = armor;
            userViewData.hudAmmo1 = ammo_bullets;
            userViewData.hudAmmo2 = ammo_shells;
            userViewData.hudAmmo3 = ammo_rockets;
            userViewData.hudAmmo4 = ammo_rod;
            // The HUD shows the weapon past its halfway switch point, matching the first-person
            // model.
            userViewData.hudSelectedWeapon = clCurrentWeaponFlag.ValueThreshhold50();
            userViewData.hudAvailableWeapons = clCurrentSvAvailableWeaponsFlag;
            // HUD values are clamped at 0, since an observing player has health -1.
            if (userViewData.hudHealth < 0)
                userViewData.hudHealth = 0;
            if (userViewData.hudArmor < 0)
                userViewData.hudArmor = 0;
            if (userViewData.hudAmmo1 < 0)
                userViewData.hudAmmo1 = 0;
            if (userViewData.hudAmmo2 < 0)
                userViewData.hudAmmo2 = 0;
            if (userViewData.hudAmmo3 < 0)
                userViewData.hudAmmo3 = 0;
            if (userViewData.hudAmmo4 < 0)
                userViewData.hudAmmo4 = 0;
        }

        /// <summary>
        /// Full state message for a new client: message type, entity id, class 17, position, angle,
        /// all 32 flag bits, gamer id, byte-sized stats (negatives sent as 0), weapon bytes, score,
        /// name and avatar description. readNetFrameInit reads the same fields in the same order,
        /// so both must change together.
        /// </summary>
        public override int writeNetFrameInit(Writer writer)
        {
            writer.writeBitUnsignedValue((uint)networkframe.entityInit, numNetworkFrameBits); // Entity init message
            writer.writeBitUnsignedValue((ushort)getEntityId(), Entity.numEntityIdBits);
            writer.writeBitUnsignedValue(17, numEntityClassBits); // Entity type
            writer.writeVectAsInt(location.getPosition());
            writer.writeCompactVectBits(angle);
            writer.writeBitValue(flags, 32);
            writer.writeBitValue(controllingGamerId, 16);
            writer.writeBitUnsignedValue((health > 0) ? (byte)health : (byte)0, 8);
            writer.writeBitUnsignedValue((armor > 0) ? (byte)armor : (byte)0, 8);
            writer.writeBitUnsignedValue((ammo_shells > 0) ? (byte)ammo_shells : (byte)0, 8);
            writer.writeBitUnsignedValue((ammo_bullets > 0) ? (byte)ammo_bullets : (byte)0, 8);
            writer.writeBitUnsignedValue((ammo_rockets > 0) ? (byte)ammo_rockets : (byte)0, 8);
            writer.writeBitUnsignedValue((ammo_rod > 0) ? (byte)ammo_rod : (byte)0, 8);
            writer.writeBitUnsignedValue(svAvailableWeaponsFlag, 8);
            writer.writeBitUnsignedValue(svCurrentWeaponFlag, 8);
            writer.writeBitValue(score, 32);
            writer.writeBitString(name);
            if (avatarDescriptionBytes != null)
            {
                // The length goes first as 16 bits; 0 means there is no description.
                writer.writeBitUnsignedValue((uint)avatarDescriptionBytes.Length, 16);
                for (int i = 0; i < avatarDescriptionBytes.Length; i++)
                    writer.writeBitUnsignedValue(avatarDescriptionBytes[i], 8);
            }
            else
            {
                writer.writeBitUnsignedValue(0, 16);
            }
            return 1;
        }

        /// <summary>
        /// Reads writeNetFrameInit's fields in the same order. Both snapshots start at the received
        /// position, so the first interpolation does not move the player. It returns null after
        /// Dispose if the client location cannot be created.
        /// </summary>
        public static EntityPlayer readNetFrameInit(Game game, Reader reader, short entityId)
        {
            EntityPlayer p = new EntityPlayer();
            p.clCurrentSvPosition = reader.readVectAsInt();
            p.clPreviousSvPosition = p.clCurrentSvPosition;
            // The location needs the received position, so position must be read before any other
            // field.
            p.location = MapLocation.createClient(ref p.clCurrentSvPosition, game.GetMap(), p);
            p.clMsSinceLastSvUpdate = 0;
            if (p.location == null)
            {
                p.Dispose();
                return null;
            }
            p.clCurrentSvAngle = reader.readCompactVectBits();
            p.angle = p.clCurrentSvAngle;
            p.clCurrentSvFlags = reader.readBitValue(32);
            p.flags = p.clCurrentSvFlags;
            p.controllingGamerId = reader.readBitValue(16);
            // Stats arrive as bytes; health 0 covers both dead and observing players.
            p.health = (byte)reader.readBitUnsignedValue(8);
            p.armor = (byte)reader.readBitUnsignedValue(8);
            p.ammo_shells = (byte)reader.readBitUnsignedValue(8);
            p.ammo_bullets = (byte)reader.readBitUnsignedValue(8);
            p.ammo_rockets = (byte)reader.readBitUnsignedValue(8);
            p.ammo_rod = (byte)reader.readBitUnsignedValue(8);
            p.clCurrentSvAvailableWeaponsFlag = (byte)reader.readBitUnsignedValue(8);
            p.clCurrentSvWeaponFlag = (byte)reader.readBitUnsignedValue(8);
            p.score = reader.readBitValue(32);
            p.name = reader.readBitString();
            int avatarDescriptionLength = (int)reader.readBitUnsignedValue(16);
            if (avatarDescriptionLength != 0)
            {
                p.avatarDescriptionBytes = new byte[avatarDescriptionLength];
                for (int i = 0; i < avatarDescriptionLength; i++)
                    p.avatarDescriptionBytes[i] = (byte)reader.readBitUnsignedValue(8);
            }
            // The avatar model is built even when no description arrived, and then receives null.
            p.avatarModel = new AvatarModel(p.avatarDescriptionBytes);
            p.setEntityId(entityId);
            p.clRandom = new RandomHelper();
            // init runs after location and id are set, and attaches the location and the shadow
            // decal.
            p.init();
            // CLIENT_PREDICTED is added after the received flags were copied in, so it survives
            // the copy.
            p.flags |= (int)FLAGS.CLIENT_PREDICTED;
            return p;
        }

        /// <summary>
        /// Message 11 for the owning client. It carries the last accepted client counter (the
        /// acknowledgement), exact position, speed and all 32 flag bits, plus the damage direction
        /// when HURT is set. HURT is cleared after writing.
        /// </summary>
        public void writeEntityDeltaPredictionUpdate(Writer writer)
        {
            writer.writeBitUnsignedValue(11, numNetworkFrameBits); // Player prediction update message
            writer.writeBitUnsignedValue((ushort)getEntityId(), Entity.numEntityIdBits);
            deltaUpdateWriter.reset();
            deltaUpdateWriter.beginWriteBits();
                // Update
                deltaUpdateWriter.writeBitUnsignedValue(svLastClientUpdateCounter, 8);
                // Full-precision position, unlike the low-accuracy broadcast delta, because the
                // client resets its prediction to it.
                deltaUpdateWriter.writeCompactPositionVarBits(location.getPosition());
                deltaUpdateWriter.writeCompactVectBits(speed);
                deltaUpdateWriter.writeBitUnsignedValue((uint)flags, 32);
                if((flags & (int)FLAGS.HURT) != 0)
                    deltaUpdateWriter.writeCompactVectBits(lastDamageTakenDirection);
                // Clearing HURT here means the hit is reported once on this path.
                flags &= ~((int)FLAGS.HURT);

            deltaUpdateWriter.WriteBitsToWriter(writer);
            deltaUpdateWriter.finishWriteBits();
        }
        /// <summary>
        /// Reads message 11. For the local player it rewinds to the server state and reruns
        /// doMovePlayer for every ring slot after the acknowledged counter up to clUpdateCounter,
        /// so inputs still in flight are applied on top. Example: acknowledged 10 and counter 14
        /// replay slots 11, 12, 13; acknowledged 254 and counter 1 replay 255 and 0.
        /// </summary>
        public void readEntityDeltaPredictionUpdate(Reader reader)
        {
            clLastAcknowledgedUpdateCounter = (byte)reader.readBitUnsignedValue(8);
            clCurrentSvPosition = reader.readCompactPositionVarBits();
            clCurrentSvSpeed = reader.readCompactVectBits();
            clCurrentSvFlags = (int)reader.readBitUnsignedValue(32);
            if ((clCurrentSvFlags & (int)FLAGS.HURT) != 0) {
                lastDamageTakenDirection = reader.readCompactVectBits();
                // HURT is also raised on the local flags so kickInfliction applies the kick on the
                // next predictFrame.
                flags |= (int)FLAGS.HURT; // Enables the inflicted kick effect
            }
            if (isLocalPlayer)
            {
                // Reset local client to server, and compute locally to predict the following positions
                location.setPosition(clCurrentSvPosition);
                // The angle is taken over only on RESET (spawn or teleport); otherwise local look
                // input stays in charge of the angle.
                if ((clCurrentSvFlags & (int)FLAGS.RESET) != 0)
                    angle = clCurrentSvAngle;
                speed = clCurrentSvSpeed;
                // Only the grounded bit is taken from the server, because it decides friction and
                // jumping in the replay.
                flags &= ~(int)FLAGS.GROUNDED;
                flags |= clCurrentSvFlags & (int)FLAGS.GROUNDED;

                if (clLastAcknowledgedUpdateCounter != clUpdateCounter)
                {
                    // Replay the client updates the server has not acknowledged yet
                    int i = clLastAcknowledgedUpdateCounter + 1 & 255;
                    // + binds tighter than &, so the start above is (counter + 1) mod 256. The
                    // loop body wraps i before the next test.
                    for (; i != clUpdateCounter; i &= 255)
                    {
                        // No replay while the server reports the player inactive; the position
                        // stays at the server value.
                        if ((clCurrentSvFlags & (int)FLAGS.INACTIVE) == 0)
                            doMovePlayer(clUpdatePositionHistory[i].ms, clUpdatePositionHistory[i].wantedSpeed);
                        i++;
                    }
                }
            }
        }

        /// <summary>
        /// Broadcast delta for all clients: 8 net flags; then, unless the player is both observing
        /// and inactive, low-accuracy position and tilt/yaw; then an attack byte when any recent
        /// attack bit is set. The 3-bit attack counter advances on every call.
        /// </summary>
        private int writeNetFrameDelta(Writer writer)
        {
            writer.writeBitUnsignedValue((uint)networkframe.entityDelta, numNetworkFrameBits); // Frame delta message
            writer.writeBitUnsignedValue((ushort)getEntityId(), Entity.numEntityIdBits);

            deltaUpdateWriter.reset();
            deltaUpdateWriter.beginWriteBits();
                // Update
                byte netFlags = 0;
                // Each FLAGS bit maps to its own net bit, and readNetFrameDelta maps them back in
                // the same way.
                if ((flags & (int)FLAGS.HURT) != 0)
                    netFlags |= (byte)PlayerNetFlags.SV_FLAG_HURT;
                if ((flags & (int)FLAGS.RESET) != 0)
                    netFlags |= (byte)PlayerNetFlags.SV_FLAG_RESET;
                if ((flags & (int)FLAGS.INACTIVE) != 0)
                    netFlags |= (byte)PlayerNetFlags.SV_FLAG_INACTIVE;
                if ((flags & (int)FLAGS.PLAYER_NO_RESPAWN) != 0)
                    netFlags |= (byte)PlayerNetFlags.SV_FLAG_PLAYER_NO_RESPAWN;
                if ((flags & (int)FLAGS.GROUNDED) != 0)
                    netFlags |= (byte)PlayerNetFlags.SV_FLAG_GROUNDED;
                if ((flags & (int)FLAGS.NONSOLID) != 0)
                    netFlags |= (byte)PlayerNetFlags.SV_FLAG_NONSOLID;
                if ((flags & (int)FLAGS.INVISIBLE) != 0)
                    netFlags |= (byte)PlayerNetFlags.SV_FLAG_INVISIBLE;
                if (svAttackHistory != 0)
                    netFlags |= (byte)PlayerNetFlags.UPDATE_HAS_ATTACKFLAGS;
                deltaUpdateWriter.writeBitUnsignedValue(netFlags, 8);
                // Skip position and angle update for inactive players that wait for their client to respawn
                if ((netFlags & (int)PlayerNetFlags.SV_FLAG_PLAYER_NO_RESPAWN) == 0 || (netFlags & (int)PlayerNetFlags.SV_FLAG_INACTIVE) == 0)
                {
                    // Reached unless PLAYER_NO_RESPAWN and INACTIVE are both set, so a player
                    // waiting to respawn sends flags only.
                    deltaUpdateWriter.writeCompactPositionVarBitsLowAccuracy(location.getPosition());
                    deltaUpdateWriter.writeLowAccuracyTiltYawAngleBits(angle);
                    // Attack update counter
                    if ((netFlags & (int)PlayerNetFlags.UPDATE_HAS_ATTACKFLAGS) != 0)
                    {
                        // Top 3 bits are the counter and the low 5 bits the attack history.
                        // Counter 5 with history 2 gives 5 << 5 | 2 = 162.
                        byte atk = (byte)((svAttackUpdateCounter << 5) | (svAttackHistory & 31));
                        deltaUpdateWriter.writeBitUnsignedValue(atk, 8);
                    }
                }

            deltaUpdateWriter.WriteBitsToWriter(writer);
            deltaUpdateWriter.finishWriteBits();

            // One step per written delta, cycling 0..7 to fit the 3 bits.
            if (svAttackUpdateCounter < 7)
                svAttackUpdateCounter++;
            else
                svAttackUpdateCounter = 0;
            return 1;
        }
        /// <summary>
        /// Decodes writeNetFrameDelta. It moves the current snapshot to previous, derives speed
        /// from the position step, and extracts the attack bits that are new. Remote players
        /// restart interpolation from the previous snapshot and take over the server flags; for the
        /// local player the flags are only stored.
        /// </summary>
        public override int readNetFrameDelta(Reader reader)
        {
            // A broadcast delta carries no acknowledgement, so this resets it to 0 until the next
            // prediction update sets it.
            clLastAcknowledgedUpdateCounter = 0;
            lastDamageTakenDirection = XnaVector3.Zero;

            // Update
            int diff;
            byte netFlags = (byte)reader.readBitUnsignedValue(8);
            // Rebuilt from scratch; only bits carried by the net flags can be set.
            clCurrentSvFlags = 0;
            if ((netFlags & (int)PlayerNetFlags.SV_FLAG_HURT) != 0)
                clCurrentSvFlags |= (int)FLAGS.HURT;
            if ((netFlags & (int)PlayerNetFlags.SV_FLAG_INACTIVE) != 0)
                clCurrentSvFlags |= (int)FLAGS.INACTIVE;
            if ((netFlags & (int)PlayerNetFlags.SV_FLAG_PLAYER_NO_RESPAWN) != 0)
                clCurrentSvFlags |= (int)FLAGS.PLAYER_NO_RESPAWN;
            if ((netFlags & (int)PlayerNetFlags.SV_FLAG_RESET) != 0)
                clCurrentSvFlags |= (int)FLAGS.RESET;
            if ((netFlags & (int)PlayerNetFlags.SV_FLAG_GROUNDED) != 0)
                clCurrentSvFlags |= (int)FLAGS.GROUNDED;
            if ((netFlags & (int)PlayerNetFlags.SV_FLAG_NONSOLID) != 0)
                clCurrentSvFlags |= (int)FLAGS.NONSOLID;
            if ((netFlags & (int)PlayerNetFlags.SV_FLAG_INVISIBLE) != 0)
                clCurrentSvFlags |= (int)FLAGS.INVISIBLE;
            clPreviousSvPosition = clCurrentSvPosition;
            if((netFlags & (int)PlayerNetFlags.SV_FLAG_PLAYER_NO_RESPAWN) == 0 || (netFlags & (int)PlayerNetFlags.SV_FLAG_INACTIVE) == 0)
            {
                clCurrentSvPosition = reader.readCompactPositionVarBitsLowAccuracy();
                // After a gap longer than 1.5 server frames the old snapshot is dropped, so
                // nothing is interpolated across the gap. Otherwise speed is the step per server
                // frame in units per second; 5 units in a 50 ms frame give 100 units/s.
                if(clMsSinceLastSvUpdate > Common.serverFrameMs * 3 / 2)
                    clPreviousSvPosition = clCurrentSvPosition;
                else
                    clCurrentSvSpeed = (clCurrentSvPosition - clPreviousSvPosition) * 1000.0f / Common.serverFrameMs;
                clCurrentSvAngle = reader.readLowAccuracyTiltYawAngleBits();
                // Normalized so predictFrame's difference to the current angle takes the short
                // way.
                Common.normalizeAngles(ref clCurrentSvAngle);

                // Counter
                clCurrentSvAttackHistory = 0;
                if ((netFlags & (int)PlayerNetFlags.UPDATE_HAS_ATTACKFLAGS) != 0)
                {
                    byte atk = (byte)reader.readBitUnsignedValue(8);
                    int previousAttackCounter = clCurrentSvUpdateAttackCounter;
                    clCurrentSvUpdateAttackCounter = (byte)((atk >> 5) & 7);
                    // Deltas elapsed since the previous attack byte, modulo 8: 6 to 1 gives 8 - 6
                    // + 1 = 3, and equal counters give 8.
                    if (previousAttackCounter < clCurrentSvUpdateAttackCounter) {
                        diff = (clCurrentSvUpdateAttackCounter - previousAttackCounter);
                    }else{
                        diff = 8 - previousAttackCounter + clCurrentSvUpdateAttackCounter;
                    }
                    // Capped at 5 because only 5 history bits are sent.
                    if (diff > 5)
                        diff = 5; // Cut off old values when they belonged to another server update
                    byte tempCounter = (byte)(atk & 31);

                    // Keeps the diff newest bits as new attacks; diff 2 gives mask 0b11, keeping
                    // bits 0 and 1.
                    byte atkMask = (byte)((1 << diff) - 1);
                    tempCounter &= atkMask;
                    clCurrentSvAttackHistory |= tempCounter;
                    
                    // Muzzle flash is updated frame independent
                    clMuzzleDelay = -1;
                }
            }else{
                // No position section was sent, so attack state, speed and angle are cleared.
                clCurrentSvAttackHistory = 0;
                clCurrentSvSpeed = XnaVector3.Zero;
                clCurrentSvAngle = XnaVector3.Zero;
                clMuzzleDelay = -1;
            }
            clMsSinceLastSvUpdate = 0;
            // RESET and jumps of more than 254 units (below) snap the player instead of sliding
            // there.
            if ((clCurrentSvFlags & (int)FLAGS.RESET) != 0)
                clPreviousSvPosition = clCurrentSvPosition;

            // Do not interpolate over large distances
            if ((clPreviousSvPosition - clCurrentSvPosition).Length() > 254)
                clPreviousSvPosition = clCurrentSvPosition;

            if (!isLocalPlayer)
            {
                // A remote player restarts at the previous snapshot, and predictFrame interpolates
                // toward the current one.
                location.setPosition(clPreviousSvPosition);
                // Only these server-owned bits are replaced, so local bits such as
                // CLIENT_PREDICTED are kept.
                int serverFlagsMask = (int)FLAGS.PLAYER_NO_RESPAWN | (int)FLAGS.INVISIBLE | (int)FLAGS.INACTIVE | (int)FLAGS.NONSOLID | (int)FLAGS.HURT | (int)FLAGS.RESET | (int)FLAGS.GROUNDED;
                flags &= ~serverFlagsMask;
                flags |= (clCurrentSvFlags & serverFlagsMask);
            }
            
            return 1;
        }

        /// <summary>
        /// Writes one presence bit per field, followed by the value only if it differs from the
        /// last value sent on this kind of stream (isReliable picks the set). Field order must
        /// match readNetFrameDeltaReliable: health, armor, shells, bullets, rockets, rod, score,
        /// available weapons, current weapon, ping, packet loss. The header and payload go out only
        /// if at least one field changed.
        /// </summary>
        private int writeNetFrameDeltaReliable(Writer writer, bool isReliable)
        {
            // Values are clamped to their wire ranges before comparing, so repeated negative
            // health compares as the same 0 and is not resent.
            byte health = (this.health > 0) ? (byte)this.health : (byte)0;
            byte armor = (this.armor > 0) ? (byte)this.armor : (byte)0;
            byte ammo_shells = (this.ammo_shells > 0) ? (byte)this.ammo_shells : (byte)0;
            byte ammo_bullets = (this.ammo_bullets > 0) ? (byte)this.ammo_bullets : (byte)0;
            byte ammo_rockets = (this.ammo_rockets > 0) ? (byte)this.ammo_rockets : (byte)0;
            byte ammo_rod = (this.ammo_rod > 0) ? (byte)this.ammo_rod : (byte)0;
            // Score clamped to 16-bit signed: 40000 is sent as 32767.
            short score = (this.score > 32767) ? (short)32767 : (this.score < -32768 ? (short)(-32768) : (short)this.score);
            ushort ping = (this.ping > 65535) ? (ushort)65535 : (this.ping < 0 ? (ushort)0 : (ushort)this.ping);
            byte packetloss = (this.packetloss > 255) ? (byte)255 : (this.packetloss < 0 ? (byte)0 : this.packetloss);

            bool fieldUpdated = false;
            deltaUpdateWriter.reset();
            deltaUpdateWriter.beginWriteBits();
                // Each field updates only the last-sent value of the stream it was written to, so
                // the two streams track changes independently.
                if ((isReliable && lastTransmittedHealthReliable != health) || (!isReliable && lastTransmittedHealth != health))
                {
                    fieldUpdated = true;
                    deltaUpdateWriter.writeBitUnsignedValue(1, 1);
                    deltaUpdateWriter.writeBitUnsignedValue(health, 8);
                    if (isReliable)
                        lastTransmittedHealthReliable = health;
                    else
                        lastTransmittedHealth = health;
                }
                else
                {
                    deltaUpdateWriter.writeBitUnsignedValue(0, 1);
                }
                if ((isReliable && lastTransmittedArmorReliable != armor) || (!isReliable && lastTransmittedArmor != armor))
                {
                    fieldUpdated = true;
                    deltaUpdateWriter.writeBitUnsignedValue(1, 1);
                    deltaUpdateWriter.writeBitUnsignedValue(armor, 8);
                    if (isReliable)
                        lastTransmittedArmorReliable = armor;
                    else
                        lastTransmittedArmor = armor;
                }
                else
                {
                    deltaUpdateWriter.writeBitUnsignedValue(0, 1);
                }
                if ((isReliable && lastTransmittedAmmoShellsReliable != ammo_shells) || (!isReliable && lastTransmittedAmmoShells != ammo_shells))
                {
                    fieldUpdated = true;
                    deltaUpdateWriter.writeBitUnsignedValue(1, 1);
                    deltaUpdateWriter.writeBitUnsignedValue(ammo_shells, 8);
                    if (isReliable)
                        lastTransmittedAmmoShellsReliable = ammo_shells;
                    else
                        lastTransmittedAmmoShells = ammo_shells;
                }
                else
                {
                    deltaUpdateWriter.writeBitUnsignedValue(0, 1);
                }
                if ((isReliable && lastTransmittedAmmoBulletsReliable != ammo_bullets) || (!isReliable && lastTransmittedAmmoBullets != ammo_bullets ))
                {
                    fieldUpdated = true;
                    deltaUpdateWriter.writeBitUnsignedValue(1, 1);
                    deltaUpdateWriter.writeBitUnsignedValue(ammo_bullets, 8);
                    if (isReliable)
                        lastTransmittedAmmoBulletsReliable = ammo_bullets;
                    else
                        lastTransmittedAmmoBullets = ammo_bullets;
                }
                else
                {
                    deltaUpdateWriter.writeBitUnsignedValue(0, 1);
                }
                if ((isReliable && lastTransmittedAmmoRocketsReliable != ammo_rockets) || (!isReliable && lastTransmittedAmmoRockets != ammo_rockets))
                {
                    fieldUpdated = true;
                    deltaUpdateWriter.writeBitUnsignedValue(1, 1);
                    deltaUpdateWriter.writeBitUnsignedValue(ammo_rockets, 8);
                    if (isReliable)
                        lastTransmittedAmmoRocketsReliable = ammo_rockets;
                    else
                        lastTransmittedAmmoRockets = ammo_rockets;
                }
                else
                {
                    deltaUpdateWriter.writeBitUnsignedValue(0, 1);
                }
                if ((isReliable && lastTransmittedAmmoRodReliable != ammo_rod) || (!isReliable && lastTransmittedAmmoRod != ammo_rod))
                {
                    fieldUpdated = true;
                    deltaUpdateWriter.writeBitUnsignedValue(1, 1);
                    deltaUpdateWriter.writeBitUnsignedValue(ammo_rod, 8);
                    if (isReliable)
                        lastTransmittedAmmoRodReliable = ammo_rod;
                    else
                        lastTransmittedAmmoRod = ammo_rod;
                }
                else
                {
                    deltaUpdateWriter.writeBitUnsignedValue(0, 1);
                }
                if ((isReliable && lastTransmittedScoreReliable != score) || (!isReliable && lastTransmittedScore != score))
                {
                    fieldUpdated = true;
                    deltaUpdateWriter.writeBitUnsignedValue(1, 1);
                    // Score uses a signed 16-bit write; the reader casts it back to short.
                    deltaUpdateWriter.writeBitValue(score, 16);
                    if (isReliable)
                        lastTransmittedScoreReliable = score;
                    else
                        lastTransmittedScore = score;
                }
                else
                {
                    deltaUpdateWriter.writeBitUnsignedValue(0, 1);
                }
                if ((isReliable && lastTransmittedAvailableWeaponsFlagReliable != svAvailableWeaponsFlag) || (!isReliable && lastTransmittedAvailableWeaponsFlag != svAvailableWeaponsFlag))
                {
                    fieldUpdated = true;
                    deltaUpdateWriter.writeBitUnsignedValue(1, 1);
                    deltaUpdateWriter.writeBitUnsignedValue(svAvailableWeaponsFlag, 8);
                    if (isReliable)
                        lastTransmittedAvailableWeaponsFlagReliable = svAvailableWeaponsFlag;
                    else
                        lastTransmittedAvailableWeaponsFlag = svAvailableWeaponsFlag;
                }
                else
                {
                    deltaUpdateWriter.writeBitUnsignedValue(0, 1);
                }
                if ((isReliable && lastTransmittedCurrentWeaponFlagReliable != svCurrentWeaponFlag) || (!isReliable && lastTransmittedCurrentWeaponFlag != svCurrentWeaponFlag))
                {
                    fieldUpdated = true;
                    deltaUpdateWriter.writeBitUnsignedValue(1, 1);
                    deltaUpdateWriter.writeBitUnsignedValue(svCurrentWeaponFlag, 8);
                    if (isReliable)
                        lastTransmittedCurrentWeaponFlagReliable = svCurrentWeaponFlag;
                    else
                        lastTransmittedCurrentWeaponFlag = svCurrentWeaponFlag;
                }
                else
                {
                    deltaUpdateWriter.writeBitUnsignedValue(0, 1);
                }
                if ((isReliable && lastTransmittedPingReliable != ping) || (!isReliable && lastTransmittedPing != ping))
                {
                    fieldUpdated = true;
                    deltaUpdateWriter.writeBitUnsignedValue(1, 1);
                    deltaUpdateWriter.writeBitUnsignedValue(ping, 16);
                    if (isReliable)
                        lastTransmittedPingReliable = ping;
                    else
                        lastTransmittedPing = ping;
                }
                else
                {
                    deltaUpdateWriter.writeBitUnsignedValue(0, 1);
                }
                if ((isReliable && lastTransmittedPacketlossReliable != packetloss) || (!isReliable && lastTransmittedPacketloss != packetloss))
                {
                    fieldUpdated = true;
                    deltaUpdateWriter.writeBitUnsignedValue(1, 1);
                    deltaUpdateWriter.writeBitUnsignedValue(packetloss, 16);
                    if (isReliable)
                        lastTransmittedPacketlossReliable = packetloss;
                    else
                        lastTransmittedPacketloss = packetloss;
                }
                else
                {
                    deltaUpdateWriter.writeBitUnsignedValue(0, 1);
                }

                // When nothing changed, nothing reaches the writer; the scratch writer is still
                // finished below.
                if(fieldUpdated)
                {
                    // Message envelope
                    writer.writeBitUnsignedValue(9, numNetworkFrameBits); // Reliable fields message
                    writer.writeBitUnsignedValue((ushort)getEntityId(), Entity.numEntityIdBits);
                    deltaUpdateWriter.WriteBitsToWriter(writer);
                }

            deltaUpdateWriter.finishWriteBits();
            return 1;
        }
        /// <summary>
        /// Reads presence bits in the same 11-field order; a field whose bit is 0 keeps its
        /// previous value.
        /// </summary>
        public override int readNetFrameDeltaReliable(Reader reader)
        {
            if (reader.readBitUnsignedValue(1) != 0)
                this.health = (byte)reader.readBitUnsignedValue(8);
            if (reader.readBitUnsignedValue(1) != 0)
                this.armor = (byte)reader.readBitUnsignedValue(8);
            if (reader.readBitUnsignedValue(1) != 0)
                this.ammo_shells = (byte)reader.readBitUnsignedValue(8);
            if (reader.readBitUnsignedValue(1) != 0)
                this.ammo_bullets = (byte)reader.readBitUnsignedValue(8);
            if (reader.readBitUnsignedValue(1) != 0)
                this.ammo_rockets = (byte)reader.readBitUnsignedValue(8);
            if (reader.readBitUnsignedValue(1) != 0)
                this.ammo_rod = (byte)reader.readBitUnsignedValue(8);
            if (reader.readBitUnsignedValue(1) != 0)
                this.score = (short)reader.readBitValue(16);
            if (reader.readBitUnsignedValue(1) != 0)
                this.clCurrentSvAvailableWeaponsFlag = (byte)reader.readBitUnsignedValue(8);
            if (reader.readBitUnsignedValue(1) != 0)
                this.clCurrentSvWeaponFlag = (byte)reader.readBitUnsignedValue(8);
            if (reader.readBitUnsignedValue(1) != 0)
                this.ping = (short)reader.readBitUnsignedValue(16);
            if (reader.readBitUnsignedValue(1) != 0)
                this.packetloss = (byte)reader.readBitUnsignedValue(16);
            return 1;
        }

        /// <summary>
        /// Adds a victim id to the kill message queue; with 32 pending, further kills are dropped
        /// until the queue is flushed.
        /// </summary>
        public void addKilledPlayer(int entityId)
        {
            if (svNumKilledPlayers == svKilledPlayerEntityId.Length)
                return;
            svKilledPlayerEntityId[svNumKilledPlayers++] = entityId;
        }

        /// <summary>
        /// One message 12 per victim, holding the victim's id then this player's id, after which
        /// the queue is emptied. calcFrame calls this only when reliable data is flushed, so kills
        /// wait until then.
        /// </summary>
        public void writeKilledPlayerMessages(Writer writer)
        {
            for (int i = 0; i < this.svNumKilledPlayers; i++)
            {
                writer.writeBitUnsignedValue(12, numNetworkFrameBits); // Killed player message
                writer.writeBitUnsignedValue((ushort)svKilledPlayerEntityId[i], Entity.numEntityIdBits);
                writer.writeBitUnsignedValue((ushort)getEntityId(), Entity.numEntityIdBits);
            }
            this.svNumKilledPlayers = 0;
        }

        /// <summary>
        /// Applies one client input packet. It checks the gamer id byte, takes the client's angle
        /// and weapon, and reads six (duration, wanted speed, shoot bit) entries for counters
        /// clientUpdateCounter - 5 up to clientUpdateCounter. Each entry not yet applied is
        /// replayed through doMovePlayer and doPlayerAttack. Returns false without reading further
        /// when the id byte does not match.
        /// </summary>
        public bool readUpdateFromClient(Reader reader, Writer writer, Writer reliableWriter)
        {
            int updateMs;

            // Check for the correct client id to prevent player input spoofing
            byte controllingGamerId = (byte)reader.readBitUnsignedValue(8);
            // Input for another gamer id is rejected before anything changes.
            if (controllingGamerId != this.controllingGamerId)
                return false;
            // The angle is taken from the client as sent.
            angle = reader.readTiltYawAngleBits();
            byte clientUpdateCounter = (byte)reader.readBitUnsignedValue(8);
            // The weapon the client has selected becomes the server's current weapon.
            svCurrentWeaponFlag = (byte)(reader.readBitUnsignedValue(8));

            byte clAttackFlags = 0;
            reader.readClientUpdate6MsVarBits(out readUpdateFromClient_clMs[0], out readUpdateFromClient_clMs[1], out readUpdateFromClient_clMs[2], out readUpdateFromClient_clMs[3], out readUpdateFromClient_clMs[4], out readUpdateFromClient_clMs[5]); // Time span of the last 6 client updates
            reader.readCompactVect62Bits(out readUpdateFromClient_clSpeed[0], out readUpdateFromClient_clSpeed[1], out readUpdateFromClient_clSpeed[2], out readUpdateFromClient_clSpeed[3], out readUpdateFromClient_clSpeed[4], out readUpdateFromClient_clSpeed[5]); // Wanted speed of the last 6 client updates
            clAttackFlags = (byte)reader.readBitUnsignedValue(8);
            // The attack position is only present when attack flags are nonzero; otherwise the
            // previous position stays and the distance check below still applies.
            if(clAttackFlags != 0)
                svAttackWeaponPosition = reader.readCompactPositionVarBitsLowAccuracy();
            if ((svAttackWeaponPosition - location.getPosition()).Length() > 64)
                svAttackWeaponPosition = location.getPosition(); // Do not allow attacks from too far outside the player location

            XnaVector3 wantedSpeed;
            int i, j;
            for (i = 0; i < 6; i++)
            {
                updateMs = readUpdateFromClient_clMs[i];
                wantedSpeed = readUpdateFromClient_clSpeed[i];
                // j = clientUpdateCounter - 5 + i modulo 256; counter 3 gives 254, 255, 0, 1, 2,
                // 3.
                j = (clientUpdateCounter + 251 + i) & 255;
                // diff is how far j lies ahead of the last accepted counter, modulo 256. Last 253
                // and j = 1 give 256 - 253 + 1 = 4; last 10 and j = 8 give 254, which is treated
                // as old.
                int diff = 0;
                if (j < this.svLastClientUpdateCounter)
                {
                    diff = 256 - this.svLastClientUpdateCounter + j;
                }
                else
                {
                    diff = j - this.svLastClientUpdateCounter;
                }
                // The shoot bit is read for every entry, skipped ones included, to keep the bit
                // stream aligned.
                byte shootFlag = (byte)reader.readBitUnsignedValue(1);
                // Only apply updates that have not been applied yet
                if (diff > 0 && diff <= 240 && updateMs != 0 && (flags & (int)FLAGS.INACTIVE) == 0)
                {
                    // Speed and flags from before the step are kept to detect a landing. Landing
                    // from -512 units/s, below the -384 threshold, adds 10 * (-512 / -256) = 20
                    // damage.
                    XnaVector3 previousSpeed = this.speed;
                    int previousFlags = this.flags;
                    doMovePlayer(updateMs, wantedSpeed);
                    // Falling damage
                    if ((previousFlags & (int)FLAGS.GROUNDED) == 0 && (this.flags & (int)FLAGS.GROUNDED) != 0 && previousSpeed.Y < -PUSH_DISTANCE * 24)
                        svFallingDamage += (int)(FALLING_DAMAGE_PER_GRAVITY * (previousSpeed.Y / GRAVITY));
                    // Shoot if attacking
                    if (shootFlag != 0)
                        doPlayerAttack(clAttackFlags, updateMs, writer, reliableWriter);
                    else
                        doPlayerAttack(0, updateMs, writer, reliableWriter);
                }
            }

            // Respawn
            if (clAttackFlags == (byte)PlayerAttackFlags.DORESPAWN || clAttackFlags == (byte)PlayerAttackFlags.NORESPAWN)
                svDoRespawnNoRespawnIndicator = clAttackFlags;
            else
                svDoRespawnNoRespawnIndicator = 0;

            // Stores the newest counter even if some entries were skipped, so repeats in the next
            // packet are recognized.
            this.svLastClientUpdateCounter = clientUpdateCounter;
            return true;
        }

        /// <summary>
        /// Stores this frame's input in the ring. Every Common.clientUpdateRate calls it sends the
        /// six newest slots, so with a rate of 2 each slot appears in three packets and losses are
        /// covered. An observing client that wants to keep observing sends nothing.
        /// </summary>
        public void writeUpdateClient(bool clientWantsToObserve, int ms, Writer writer)
        {
            if ((clCurrentSvFlags & (int)FLAGS.PLAYER_NO_RESPAWN) != 0)
            {
                if (clientWantsToObserve)
                    return;
            }

            // The slot of this frame's entry, taken before the increment; it is the newest of the
            // six slots sent.
            byte updateCounter = clUpdateCounter;
            // + binds tighter than &, so this compares (counter + 1) mod 256 with (ack + 240) mod
            // 256. Writing pauses once the ring is about 240 slots ahead of the acknowledgement,
            // matching the 240 limit readUpdateFromClient accepts.
            if ((clUpdateCounter + 1 & 255) != (clLastAcknowledgedUpdateCounter + 240 & 255))
            {
                // Do not overwrite history the server has not acknowledged yet
                clUpdatePositionHistory[clUpdateCounter].position = location.getPosition();
                // The stored duration and wanted speed are exactly what doMovePlayer used this
                // frame, so replay on either side repeats the prediction.
                clUpdatePositionHistory[clUpdateCounter].wantedSpeed = clWantedSpeed;
                clUpdatePositionHistory[clUpdateCounter].ms = clUpdateMs;
                clUpdatePositionHistory[clUpdateCounter].flags = flags;
                clUpdatePositionHistory[clUpdateCounter].attackFlags = clAttackFlags;
                clUpdatePositionHistory[clUpdateCounter].attackPosition =  clWeaponPosition;
            
                // Wraps from 255 to 0 like the byte counter used on the server.
                if (clUpdateCounter != 255)
                    clUpdateCounter++;
                else
                    clUpdateCounter = 0;
            }

            // Counted every call, even when the ring was full, so the send rhythm does not depend
            // on acknowledgements.
            clWriteUpdateCallCounter++;

            // Send only every Common.clientUpdateRate calls
            if (clWriteUpdateCallCounter % Common.clientUpdateRate != 0)
                return;

            // Message 3 in 3 bits, then entity id, gamer id, angle, newest counter and selected
            // weapon, followed by the six entries.
            writer.writeBitUnsignedValue(3, 3); // Client frame update message
            writer.writeBitUnsignedValue((ushort)getEntityId(), Entity.numEntityIdBits);
            // Our player controll ListenServer Id
            writer.writeBitUnsignedValue((byte)controllingGamerId, 8);
            // Swivel
            writer.writeTiltYawAngleBits(angle);
            writer.writeBitUnsignedValue(updateCounter, 8);
            writer.writeBitUnsignedValue((byte)clCurrentWeaponFlag.Value(), 8);

            // For sampling
            int i;
            byte attackFlags = 0;
            XnaVector3 clAttackPosition = new XnaVector3();
            // Attack flags are ORed over the six entries, and the attack position of the newest
            // attacking entry is kept.
            for (i = 0; i < 6; i++)
            {
                // updateCounter + 256 - 5 + i & 255 is updateCounter - 5 + i modulo 256, the same
                // slots readUpdateFromClient computes.
                if (clUpdatePositionHistory[updateCounter + 256 - 5 + i & 255].attackFlags != 0)
                {
                    attackFlags |= clUpdatePositionHistory[updateCounter + 256 - 5 + i & 255].attackFlags;
                    clAttackPosition = clUpdatePositionHistory[updateCounter + 256 - 5 + i & 255].attackPosition;
                }
            }
            writer.writeClientUpdate6MsVarBits(
                (byte)clUpdatePositionHistory[updateCounter + 256 - 5 & 255].ms,
                (byte)clUpdatePositionHistory[updateCounter + 256 - 5 + 1 & 255].ms,
                (byte)clUpdatePositionHistory[updateCounter + 256 - 5 + 2 & 255].ms,
                (byte)clUpdatePositionHistory[updateCounter + 256 - 5 + 3 & 255].ms,
                (byte)clUpdatePositionHistory[updateCounter + 256 - 5 + 4 & 255].ms,
                (byte)clUpdatePositionHistory[updateCounter + 256 - 5 + 5 & 255].ms
                );

            writer.writeCompactVect6VarBits(
                clUpdatePositionHistory[updateCounter + 256 - 5 & 255].wantedSpeed,
                clUpdatePositionHistory[updateCounter + 256 - 5 + 1 & 255].wantedSpeed,
                clUpdatePositionHistory[updateCounter + 256 - 5 + 2 & 255].wantedSpeed,
                clUpdatePositionHistory[updateCounter + 256 - 5 + 3 & 255].wantedSpeed,
                clUpdatePositionHistory[updateCounter + 256 - 5 + 4 & 255].wantedSpeed,
                clUpdatePositionHistory[updateCounter + 256 - 5 + 5 & 255].wantedSpeed
                );

            // The attack byte is replaced with a respawn request only when the client's wish
            // differs from the state the server last reported.
            if (clientWantsToObserve && ((clCurrentSvFlags & (int)FLAGS.PLAYER_NO_RESPAWN) == 0))
                attackFlags = (byte)PlayerAttackFlags.NORESPAWN;
            if (!clientWantsToObserve && ((clCurrentSvFlags & (int)FLAGS.PLAYER_NO_RESPAWN) != 0))
                attackFlags = (byte)PlayerAttackFlags.DORESPAWN;

            // Attack update
            writer.writeBitUnsignedValue(attackFlags, 8);
            if(attackFlags != 0)
                writer.writeCompactPositionVarBitsLowAccuracy(clAttackPosition);
            // One shoot bit per entry, in the same order as durations and speeds, so the server
            // fires only for the frames that attacked.
            for (i = 0; i < 6; i++)
            {
                if (clUpdatePositionHistory[updateCounter + 256 - 5 + i & 255].attackFlags != 0)
                    writer.writeBitUnsignedValue(1, 1); // True
                else
                    writer.writeBitUnsignedValue(0, 1); // False
            }
        }

        /// <summary>
        /// First person applies yaw, then pitch about the yawed X axis, then moves the model to the
        /// eye point CAMERA_HEIGHT above the position. Otherwise only yaw and position are applied,
        /// so bodies do not tilt with pitch.
        /// </summary>
        public void updateCurrentModelTransformation()
        {
            currentModelTransformation = XnaMatrix.Identity;

            if (isLocalPlayer && !cameraIsThirdPerson)
            {
                XnaVector3 v = new XnaVector3(1, 0, 0);
                Common.yawRotate(ref v, angle.Y);

                currentModelTransformation *= XnaMatrix.CreateRotationY(angle.Y); // rotate model turn left-right
                currentModelTransformation *= XnaMatrix.CreateFromAxisAngle(v, angle.X); // rotate model look up-down
                currentModelTransformation *= XnaMatrix.CreateTranslation(location.getPosition() + new XnaVector3(0, CAMERA_HEIGHT, 0)); // Camera up a bit
            }
            else
            {
                currentModelTransformation *= XnaMatrix.CreateRotationY(angle.Y);
                currentModelTransformation *= XnaMatrix.CreateTranslation(location.getPosition());
            }
        }

        public override void draw(bool shaderUsesTextures)
        {
            // Hidden players skip drawing before the lock is taken.
            if ((flags & (int)FLAGS.INVISIBLE) != 0)
                return;

            System.Threading.Monitor.Enter(this);

            XnaVector3 pos = location.getPosition();
            MapRes map = location.getMap();
            
            // Do not render first person model when the ray of death scope is used
            if (!cameraIsThirdPerson)
            {
                // In first person nothing is drawn while the ray of death is selected, or while
                // switching to it once it is past halfway, so the scope stays clear.
                if (clCurrentWeaponFlag.Value() == (byte)PlayerAttackFlags.RAY_OF_DEATH && !clCurrentWeaponFlag.isSwitching())
                {
                    System.Threading.Monitor.Exit(this);
                    return;
                }
                if (clCurrentWeaponFlag.isSwitching() && clCurrentWeaponFlag.ValueThreshhold50() == (byte)PlayerAttackFlags.RAY_OF_DEATH && clCurrentWeaponFlag.WantedValue() == (byte)PlayerAttackFlags.RAY_OF_DEATH)
                {
                    System.Threading.Monitor.Exit(this);
                    return;
                }
            }
            // Models without avatar bone mapping are drawn directly. When the position lies on the
            // floorplan they take lightmap data from it; otherwise they take the map's default
            // lighting.
            if (model != null && model.modelStruct.avatarBoneMapping == null)
            {
                // Draw player model
                XnaVector3 lightmapReferencePosition = new XnaVector3();
                XnaVector2 lightmapTexCoord = new XnaVector2();
                int shadowmapIndex = 0;
                bool foundInPlan = map.iMapFloorplanLight.getFloorplanPolygonForPosition(ref pos, ref lightmapReferencePosition, ref lightmapTexCoord, ref shadowmapIndex);
                if (foundInPlan)
                {
                    // Animated mesh model
                    model.draw(modelAnimationState, ref currentModelTransformation, ref lightmapReferencePosition, ref lightmapTexCoord, shadowmapIndex, map, XnaVector3.Zero, shaderUsesTextures);
                }
                else
                {
                    // Animated mesh model
                    model.draw(modelAnimationState, ref currentModelTransformation, map, XnaVector3.Zero, shaderUsesTextures);
                }
                // Draw weapon model
                if (cameraIsThirdPerson)
                {
                    // The third-person weapon is lit at its own position, which
                    // updateWeaponAndMuzzleData set to the world muzzle point.
                    foundInPlan = map.iMapFloorplanLight.getFloorplanPolygonForPosition(ref clStaticWeaponModelPosition, ref lightmapReferencePosition, ref lightmapTexCoord, ref shadowmapIndex);
                    if (foundInPlan)
                    {
                        ModelRes.iModelRes.getModel(clStaticWeaponModelId).draw(null, ref clStaticWeaponModelTransformation, ref lightmapReferencePosition, ref lightmapTexCoord, shadowmapIndex, map, XnaVector3.Zero, shaderUsesTextures);
                    }
                    else
                    {
                        ModelRes.iModelRes.getModel(clStaticWeaponModelId).draw(null, ref clStaticWeaponModelTransformation, map, XnaVector3.Zero, shaderUsesTextures);
                    }
                }
            }
            else
            {
                // The avatar is drawn only when its renderer is ready and the latest pose update
                // succeeded.
                if (avatarModel.rendererIsReady() && this.avatarModelUpdated)
                {
                    if ((flags & (int)FLAGS.USE_MD5ANIM_INSTEAD_OF_AVATARMODEL) == 0)
                    {
                        XnaVector3 hitEffectAvatarLightColor = this.clAverageLightColor;
                        if (hitEffectTimer >= 0)
                        {
                            // The hit tint replaces the averaged light color, from green at 512 ms
                            // down to white at 0.
                            float fac = (float)hitEffectTimer / (float)HIT_EFFECT_SHOW_TIME;
                            hitEffectAvatarLightColor = new XnaVector3(0, 1f, 0) * fac + new XnaVector3(1f, 1f, 1f) * (1f - fac);
                        }

                        avatarModel.draw(ref this.currentModelTransformation, Camera.iCamera, hitEffectAvatarLightColor, this.clAverageLightDirection, (avatarEyeBlinkTimer < 0), (hitEffectTimer > 0));
                    }
                    else if (model.modelStruct.modelId == 26)
                    {
                        XnaVector2 m = new XnaVector2(1, 1);
                        ModelRes.iModelRes.getModel(clStaticWeaponModelId).draw(null, ref clStaticWeaponModelTransformation, ref clStaticWeaponModelPosition, ref m, 0, map, XnaVector3.Zero, shaderUsesTextures);
                    }
                    else
                    {
                        XnaVector2 m = new XnaVector2(1, 1);
                        model.draw(modelAnimationState, ref currentModelTransformation, ref pos, ref m, 0, map, XnaVector3.Zero, shaderUsesTextures);
                    }
                }
            }

            System.Threading.Monitor.Exit(this);
        }
        public override void drawFX()
        {
            // Hidden players skip the effect before the lock is taken.
            if ((flags & (int)FLAGS.INVISIBLE) != 0)
                return;

            System.Threading.Monitor.Enter(this);
            // Knife lightning particle effect 
            if (model.modelStruct.modelId == 16 || clCurrentWeaponFlag.ValueThreshhold50() == (byte)PlayerAttackFlags.KNIFE)
            {
                // Particles exist only on client players (see init).
                if (knifeParticles != null)
                {
                    knifeParticles.set(128, 1.0f, 2, 0);
                    XnaVector3 diff = clKnifeTip - clKnifeBase;
                    int i = 0;
                    // 1/128 is exact in binary, so the loop runs exactly 128 times, matching the
                    // 128 passed to set. Points are spread evenly from base to tip with randF(1f)
                    // - .5 jitter per axis.
                    for (float fi = 0; fi < 1f; fi += (1f / 128f))
                    {
                        knifeParticles.particlePosition[i] = clKnifeBase + diff * fi;
                        knifeParticles.particlePosition[i].X += clRandom.randF(1f) - .5f;
                        knifeParticles.particlePosition[i].Y += clRandom.randF(1f) - .5f;
                        knifeParticles.particlePosition[i].Z += clRandom.randF(1f) - .5f;
                        knifeParticles.particleColor[i] = -8355585; // Packed ABGR 0xFF8080FF
                        i++;
                    }

                    knifeParticles.setData();
                    knifeParticles.draw(ref currentModelTransformation);
                }
            }
            System.Threading.Monitor.Exit(this);
        }

        private int GetModelIdForCurrentWeaponFlag()
        {
            // Maps the weapon past its halfway switch point to a first-person model; weapons that
            // share hands share an id, and unknown values fall back to 16.
            switch (clCurrentWeaponFlag.ValueThreshhold50())
            {
                case (int)PlayerAttackFlags.KNIFE:
                    return 16; // Hands
                case (int)PlayerAttackFlags.PISTOL:
                    return 17;
                case (int)PlayerAttackFlags.SHOTGUN:
                case (int)PlayerAttackFlags.MACHINE_GUN:
                case (int)PlayerAttackFlags.GRENADE_LAUNCHER:
                    return 18;
                case (int)PlayerAttackFlags.ROCKET_LAUNCHER:
                    return 19;
                case (int)PlayerAttackFlags.PULSE_RIFLE:
                case (int)PlayerAttackFlags.RAY_OF_DEATH:
                    return 20;
            }
            // Default to knife in hands
            return 16;
        }
        /// <summary>
        /// Returns -1 when no switch is running or for an unknown current weapon. Switches within a
        /// shared-model group return 40–42. Every other switch returns 39 in the first half and 38
        /// in the second.
        /// </summary>
        private int GetWeaponSwitchTransitionAnimation()
        {
            int weapon = clCurrentWeaponFlag.Value();
            int nextWeapon = clCurrentWeaponFlag.WantedValue();
            
            if(!clCurrentWeaponFlag.isSwitching())
                return -1;

            switch (weapon)
            {
                case (int)PlayerAttackFlags.KNIFE:
                case (int)PlayerAttackFlags.PISTOL:
                case (int)PlayerAttackFlags.ROCKET_LAUNCHER:
                    break;
                case (int)PlayerAttackFlags.SHOTGUN:
                case (int)PlayerAttackFlags.MACHINE_GUN:
                case (int)PlayerAttackFlags.GRENADE_LAUNCHER:
                    if(nextWeapon == (int)PlayerAttackFlags.MACHINE_GUN)
                        return 42;
                    if(nextWeapon == (int)PlayerAttackFlags.SHOTGUN)
                        return 41;
                    if(nextWeapon == (int)PlayerAttackFlags.GRENADE_LAUNCHER)
                        return 40;
                    break;
                case (int)PlayerAttackFlags.PULSE_RIFLE:
                    if(nextWeapon == (int)PlayerAttackFlags.RAY_OF_DEATH)
                        return 40;
                    break;
                case (int)PlayerAttackFlags.RAY_OF_DEATH:
                    if (nextWeapon == (int)PlayerAttackFlags.PULSE_RIFLE)
                        return 41;
                    break;
                default:
                    return -1;
            }
            // Switches without a dedicated transition split at weight 0.5.
            if (clCurrentWeaponFlag.weight() < 0.5)
                return 39;
            return 38;
        }
        /// <summary>
        /// True for the movement and jump animations, which predictFrame plays in looping mode.
        /// </summary>
        private bool AnimationCanLoop(int animation)
        {
            if (animation == this.idleAnimation || animation == this.forwardAnimation || animation == this.backwardAnimation || animation == this.strafeLeftAnimation || animation == this.strafeRightAnimation || animation == this.jumpAnimation)
                return true;
            return false;
        }
        /// <summary>
        /// Returns false and does nothing when the wanted model is already set. Otherwise it sets
        /// the model, restarts it at wantedAnimation and resets all animation ids to defaults. For
        /// models 21 and 26 it also creates three identity bone overrides and distinct movement
        /// animations. Returns true.
        /// </summary>
        private bool updateModel(int wantedModelId, int wantedAnimation)
        {
            if (model != null && this.model.modelStruct.modelId == wantedModelId)
                return false;

            // Set/correct model and reset animation
            this.setModel(wantedModelId);
            this.model.resetAnimation(this.modelAnimationState, wantedAnimation);

            // Individual animation numbers
            idleAnimation = 32;
            // Defaults for models without their own mapping; every movement role shares animation
            // 2.
            forwardAnimation = 2;
            backwardAnimation = 2;
            strafeLeftAnimation = 2;
            strafeRightAnimation = 2;
            jumpAnimation = 2;
            attackAnimation = 14;
            dieAnimation = 26;

            // Model 21 overrides bones 12, 13, 14, and model 26 overrides 12, 32, 33. predictFrame
            // fills these with pitch rotations.
            if (wantedModelId == 21)
            {
                modelAnimationState.bonePoseModification = new XnaMatrix[3];
                modelAnimationState.bonePoseModificationIndex = new int[3];
                modelAnimationState.bonePoseModification[0] = XnaMatrix.Identity;
                modelAnimationState.bonePoseModificationIndex[0] = 12;
                modelAnimationState.bonePoseModification[1] = XnaMatrix.Identity;
                modelAnimationState.bonePoseModificationIndex[1] = 13;
                modelAnimationState.bonePoseModification[2] = XnaMatrix.Identity;
                modelAnimationState.bonePoseModificationIndex[2] = 14;

                forwardAnimation = 2;
                backwardAnimation = 3;
                strafeRightAnimation = 4;
                strafeLeftAnimation = 5;
                jumpAnimation = 6;
            }

            if (wantedModelId == 26)
            {
                modelAnimationState.bonePoseModification = new XnaMatrix[3];
                modelAnimationState.bonePoseModificationIndex = new int[3];
                modelAnimationState.bonePoseModification[0] = XnaMatrix.Identity;
                modelAnimationState.bonePoseModificationIndex[0] = 12;
                modelAnimationState.bonePoseModification[1] = XnaMatrix.Identity;
                modelAnimationState.bonePoseModificationIndex[1] = 32;
                modelAnimationState.bonePoseModification[2] = XnaMatrix.Identity;
                modelAnimationState.bonePoseModificationIndex[2] = 33;

                forwardAnimation = 2;
                backwardAnimation = 3;
                strafeRightAnimation = 4;
                strafeLeftAnimation = 5;
                jumpAnimation = 6;
            }
            return true;
        }
        private int AnimationPriority(int animation)
        {
            // Higher numbers may interrupt lower ones in predictFrame. Movement ranges get 0,
            // switching 38–43 gets 1, 44 gets 2, 20–25 gets 3, 14–19 (the attack ids) gets 4, and
            // anything else, including die 26, gets 5.
            if ((animation >= 32 && animation <= 37) || (animation >= 2 && animation <= 7) || (animation >= 8 && animation <= 13))
                return 0;

            // Weapon switching
            if (animation >= 38 && animation <= 43)
                return 1;

            if (animation == 44)
                return 2;

            if (animation >= 20 && animation <= 25)
                return 3;
            
            if (animation >= 14 && animation <= 19)
                return 4;

            return 5;     
        }
        private void updateWeaponAndMuzzleData()
        {
            // Reset every call; only the first-person grenade launcher and the third-person knife
            // set 15 below.
            attackAnimation = 14;

            // First person reads hand and muzzle bones from the weapon model and places the muzzle
            // by a per-weapon offset in the weapon's frame. Third person picks a static weapon
            // model and places it at hand bones (model 21) or at avatar skin positions.
            if (!cameraIsThirdPerson)
            {
                XnaVector3 weaponPos = new XnaVector3(0, 0, 0);
                XnaVector3 muzzlePos = new XnaVector3(0, 0, 0);
                XnaVector3 weaponForward = new XnaVector3(0, 0, 0);
                XnaVector3 weaponMuzzleAdjust = new XnaVector3(0, 0, 0);

                clWeaponMuzzleType = (int)EntityMuzzle.MuzzleTypes.NONE;
                // Uses the weapon past its halfway point, matching the first-person model in use.
                int weaponId = clCurrentWeaponFlag.ValueThreshhold50();
                switch (weaponId)
                {
                    case ((int)PlayerAttackFlags.KNIFE):
                        weaponPos = new XnaVector3(0, -.01f, -.01f);
                        muzzlePos = new XnaVector3(0, -.01f, -.01f);
                        // Knife base and tip bones feed the knife particle effect directly.
                        model.GetPositionForBone(this.modelAnimationState, 108, ref weaponPos);
                        model.GetPositionForBone(this.modelAnimationState, 110, ref muzzlePos);
                        clKnifeBase = weaponPos;
                        clKnifeTip = muzzlePos;
                        break;
                    case ((int)PlayerAttackFlags.PISTOL):
                        // bones
                        model.GetPositionForBone(this.modelAnimationState, 116, ref weaponPos);
                        model.GetPositionForBone(this.modelAnimationState, 118, ref muzzlePos);
                        weaponMuzzleAdjust = new XnaVector3(0, -1, -4); // muzzle adjustment
                        clWeaponMuzzleType = (int)EntityMuzzle.MuzzleTypes.PISTOL;
                        break;
                    case ((int)PlayerAttackFlags.SHOTGUN):
                    case ((int)PlayerAttackFlags.MACHINE_GUN):
                    case ((int)PlayerAttackFlags.GRENADE_LAUNCHER): // Shares the same muzzle and hand bones
                        // bones
                        model.GetPositionForBone(this.modelAnimationState, 80, ref weaponPos);
                        model.GetPositionForBone(this.modelAnimationState, 88, ref muzzlePos);
                        if (weaponId == (int)PlayerAttackFlags.MACHINE_GUN) {
                            weaponMuzzleAdjust = new XnaVector3(2.5f, 0, -22); // muzzle adjustment
                            clWeaponMuzzleType = (int)EntityMuzzle.MuzzleTypes.MACHINE_GUN;
                        }
                        if (weaponId == (int)PlayerAttackFlags.SHOTGUN) {
                            weaponMuzzleAdjust = new XnaVector3(2.5f, 0, -22); // muzzle adjustment
                            clWeaponMuzzleType = (int)EntityMuzzle.MuzzleTypes.SHOTGUN;
                        }
                        if (weaponId == (int)PlayerAttackFlags.GRENADE_LAUNCHER) {
                            weaponMuzzleAdjust = new XnaVector3(2.5f, -4, -18); // muzzle adjustment
                            clWeaponMuzzleType = (int)EntityMuzzle.MuzzleTypes.AMMO_ROCKET;
                            attackAnimation = 15;
                        }
                        break;
                    case ((int)PlayerAttackFlags.ROCKET_LAUNCHER):
                        // bones
                        model.GetPositionForBone(this.modelAnimationState, 135, ref weaponPos);
                        model.GetPositionForBone(this.modelAnimationState, 136, ref muzzlePos);
                        weaponMuzzleAdjust = new XnaVector3(0, 0, -20); // muzzle adjustment
                        clWeaponMuzzleType = (int)EntityMuzzle.MuzzleTypes.AMMO_ROCKET;
                        break;
                    case ((int)PlayerAttackFlags.PULSE_RIFLE):
                    case ((int)PlayerAttackFlags.RAY_OF_DEATH):
                        // bones
                        model.GetPositionForBone(this.modelAnimationState, 122, ref weaponPos);
                        model.GetPositionForBone(this.modelAnimationState, 111, ref muzzlePos);
                        weaponMuzzleAdjust = new XnaVector3(0, 0, -32); // muzzle adjustment
                        clWeaponMuzzleType = (int)EntityMuzzle.MuzzleTypes.PASRIFLE;
                        break;
                }

                // Bone positions are in model space and become world positions here.
                weaponPos = XnaVector3.Transform(weaponPos, this.currentModelTransformation);
                muzzlePos = XnaVector3.Transform(muzzlePos, this.currentModelTransformation);
                weaponForward = muzzlePos - weaponPos;
                // Coincident bones give no direction, so Forward is used to keep the world matrix
                // valid.
                if (weaponForward.LengthSquared() > 0.0001f)
                    weaponForward.Normalize();
                else
                    weaponForward = XnaVector3.Forward;
                // World matrix at the weapon bone facing the muzzle. Offsets are in this frame, so
                // (0, 0, -22) lies 22 units along the barrel.
                XnaMatrix tempMatrix = XnaMatrix.CreateWorld(weaponPos, weaponForward, clCarriedWeaponUpVector);

                clWeaponMuzzlePosition = XnaVector3.Transform(weaponMuzzleAdjust, tempMatrix);

                // In first person the shot and effects start at the adjusted muzzle point.
                clWeaponMuzzleAngle = Common.getTiltYawFromDirection(ref weaponForward);
                clWeaponPosition = clWeaponMuzzlePosition;
            }
            else
            {
                XnaVector3 up = new XnaVector3(0, 0, 0);
                XnaVector3 weaponPos = new XnaVector3(0, 0, 0);
                XnaVector3 muzzlePos = new XnaVector3(0, 0, 0);
                XnaVector3 weaponForward = new XnaVector3(0, 0, 0);
                // Update weapon, mesh bone position and muzzle
                if (model.modelStruct.modelId == 21)
                {
                    // Model 21 gives the hand, muzzle and up reference from bones 32, 20 and 19.
                    model.GetPositionForBone(modelAnimationState, 32, ref weaponPos);
                    model.GetPositionForBone(modelAnimationState, 20, ref muzzlePos);
                    model.GetPositionForBone(modelAnimationState, 19, ref up);

                    // Id 11 and zero offsets are the fallback for weapon values the switch does
                    // not list.
                    clStaticWeaponModelId = 11;
                    clStaticWeaponModelPosition = new XnaVector3();
                    clWeaponMuzzlePosition = new XnaVector3();
                    switch (clCurrentWeaponFlag.ValueThreshhold50())
                    {
                        case ((int)PlayerAttackFlags.KNIFE):
                            clStaticWeaponModelId = 11;
                            clStaticWeaponModelPosition = new XnaVector3(0, 0, -.15f);
                            clWeaponMuzzlePosition = new XnaVector3(0, 0, -.35f);
                            clWeaponMuzzleType = (int)EntityMuzzle.MuzzleTypes.NONE;
                            // Knife only: the blade runs along the muzzle-minus-up direction, from
                            // 0.5 to 1.5 of its length.
                            weaponForward = muzzlePos - up;
                            clKnifeBase = muzzlePos + weaponForward * .5f + clStaticWeaponModelPosition;
                            clKnifeTip = muzzlePos + weaponForward * 1.5f + clStaticWeaponModelPosition;
                            attackAnimation = 15;
                            break;
                        case ((int)PlayerAttackFlags.PISTOL):
                            clStaticWeaponModelId = 12;
                            clStaticWeaponModelPosition = new XnaVector3(0, 0, -.15f);
                            clWeaponMuzzlePosition = new XnaVector3(0, 4, -16);
                            clWeaponMuzzleType = (int)EntityMuzzle.MuzzleTypes.PISTOL;
                            break;
                        case ((int)PlayerAttackFlags.MACHINE_GUN):
                            clStaticWeaponModelId = 13;
                            clStaticWeaponModelPosition = new XnaVector3(0, 0, -.3f);
                            clWeaponMuzzlePosition = new XnaVector3(0, 4, -28);
                            clWeaponMuzzleType = (int)EntityMuzzle.MuzzleTypes.MACHINE_GUN;
                            break;
                        case ((int)PlayerAttackFlags.SHOTGUN):
                            clStaticWeaponModelId = 13;
                            clStaticWeaponModelPosition = new XnaVector3(0, 0, -.3f);
                            clWeaponMuzzlePosition = new XnaVector3(0, 4, -28);
                            clWeaponMuzzleType = (int)EntityMuzzle.MuzzleTypes.SHOTGUN;
                            break;
                        case ((int)PlayerAttackFlags.GRENADE_LAUNCHER):
                            clStaticWeaponModelId = 13;
                            clStaticWeaponModelPosition = new XnaVector3(0, 0, -.3f);
                            clWeaponMuzzlePosition = new XnaVector3(0, 2, -24);
                            clWeaponMuzzleType = (int)EntityMuzzle.MuzzleTypes.AMMO_ROCKET;
                            break;
                        case ((int)PlayerAttackFlags.ROCKET_LAUNCHER):
                            clStaticWeaponModelId = 14;
                            clStaticWeaponModelPosition = new XnaVector3(0, 0, -.1f);
                            clWeaponMuzzlePosition = new XnaVector3(0, 4, -26);
                            clWeaponMuzzleType = (int)EntityMuzzle.MuzzleTypes.AMMO_ROCKET;
                            break;
                        case ((int)PlayerAttackFlags.PULSE_RIFLE):
                        case ((int)PlayerAttackFlags.RAY_OF_DEATH):
                            clStaticWeaponModelId = 15;
                            clStaticWeaponModelPosition = new XnaVector3(0, 0, -.4f);
                            clWeaponMuzzlePosition = new XnaVector3(0, 4, -38);
                            clWeaponMuzzleType = (int)EntityMuzzle.MuzzleTypes.PASRIFLE;
                            break;
                    }
                }
                else
                {
                    // Get weapon model bone positions
                    weaponPos = avatarModel.TransformFromSkinspace(new XnaVector3(4, -2, 0), 33);
                    // The avatar path derives the weapon, muzzle and up reference from avatar skin
                    // positions 33 and 36.
                    muzzlePos = avatarModel.TransformFromSkinspace(new XnaVector3(0, -2, 0), 36);
                    up = avatarModel.TransformFromSkinspace(new XnaVector3(2, -2, 0), 36);

                    // Select weapon
                    clStaticWeaponModelId = 11;
                    clStaticWeaponModelPosition = new XnaVector3();
                    clWeaponMuzzlePosition = new XnaVector3();
                    switch (clCurrentWeaponFlag.ValueThreshhold50())
                    {
                        case ((int)PlayerAttackFlags.KNIFE):
                            clStaticWeaponModelId = 11;
                            clStaticWeaponModelPosition = new XnaVector3(0, 0, -.25f);
                            clWeaponMuzzlePosition = new XnaVector3(0, 0, -.35f);
                            clWeaponMuzzleType = (int)EntityMuzzle.MuzzleTypes.NONE;
                            weaponForward = muzzlePos - up;
                            clKnifeBase = muzzlePos + weaponForward * 2.5f + clStaticWeaponModelPosition;
                            clKnifeTip = muzzlePos + weaponForward * 6.5f + clStaticWeaponModelPosition;
                            attackAnimation = 15;
                            break;
                        case ((int)PlayerAttackFlags.PISTOL):
                            clStaticWeaponModelId = 12;
                            clStaticWeaponModelPosition = new XnaVector3(0, 0, -.15f);
                            clWeaponMuzzlePosition = new XnaVector3(0, 4, -16);
                            clWeaponMuzzleType = (int)EntityMuzzle.MuzzleTypes.PISTOL;
                            break;
                        case ((int)PlayerAttackFlags.MACHINE_GUN):
                            clStaticWeaponModelId = 13;
                            clStaticWeaponModelPosition = new XnaVector3(0, 0, -.3f);
                            clWeaponMuzzlePosition = new XnaVector3(0, 4, -28);
                            clWeaponMuzzleType = (int)EntityMuzzle.MuzzleTypes.MACHINE_GUN;
                            break;
                        case ((int)PlayerAttackFlags.SHOTGUN):
                            clStaticWeaponModelId = 13;
                            clStaticWeaponModelPosition = new XnaVector3(0, 0, -.3f);
                            clWeaponMuzzlePosition = new XnaVector3(0, 4, -28);
                            clWeaponMuzzleType = (int)EntityMuzzle.MuzzleTypes.SHOTGUN;
                            break;
                        case ((int)PlayerAttackFlags.GRENADE_LAUNCHER):
                            clStaticWeaponModelId = 13;
                            clStaticWeaponModelPosition = new XnaVector3(0, 0, -.3f);
                            clWeaponMuzzlePosition = new XnaVector3(0, 2, -24);
                            clWeaponMuzzleType = (int)EntityMuzzle.MuzzleTypes.AMMO_ROCKET;
                            break;
                        case ((int)PlayerAttackFlags.ROCKET_LAUNCHER):
                            clStaticWeaponModelId = 14;
                            clStaticWeaponModelPosition = new XnaVector3(0, 0, -.1f);
                            clWeaponMuzzlePosition = new XnaVector3(0, 4, -26);
                            clWeaponMuzzleType = (int)EntityMuzzle.MuzzleTypes.AMMO_ROCKET;
                            break;
                        case ((int)PlayerAttackFlags.PULSE_RIFLE):
                        case ((int)PlayerAttackFlags.RAY_OF_DEATH):
                            clStaticWeaponModelId = 15;
                            clStaticWeaponModelPosition = new XnaVector3(0, 0, -.4f);
                            clWeaponMuzzlePosition = new XnaVector3(0, 4, -38);
                            clWeaponMuzzleType = (int)EntityMuzzle.MuzzleTypes.PASRIFLE;
                            break;
                    }
                }
                // Transform weapon model bone position to final postion
                weaponPos = XnaVector3.Transform(weaponPos + clStaticWeaponModelPosition, this.currentModelTransformation);
                // The weapon offset is applied in model space before the model transform.
                muzzlePos = XnaVector3.Transform(muzzlePos + clStaticWeaponModelPosition, this.currentModelTransformation);
                up = XnaVector3.Transform(up, this.currentModelTransformation);
                clStaticWeaponModelTransformation = XnaMatrix.Identity;
                // Guns point from muzzle back to hand, while the knife points along
                // muzzle-minus-up.
                if (clStaticWeaponModelId != 11) // Weapon models use a different orientation detection than the knife
                {
                    weaponForward = weaponPos - muzzlePos;
                    weaponForward.Normalize();
                }
                else {
                    weaponForward = muzzlePos - up;
                    weaponForward.Normalize();
                }
                // clStaticWeaponModelPosition held the per-weapon offset until here; it now holds
                // the world muzzle position used for lighting in draw.
                clStaticWeaponModelTransformation = XnaMatrix.CreateWorld(muzzlePos, weaponForward, clCarriedWeaponUpVector);
                clStaticWeaponModelPosition = muzzlePos;
                // The muzzle offset is in the weapon model's frame and becomes a world point here.
                clWeaponMuzzlePosition = XnaVector3.Transform(clWeaponMuzzlePosition, clStaticWeaponModelTransformation);
                clWeaponMuzzleAngle = Common.getTiltYawFromDirection(ref weaponForward);
                clWeaponPosition = muzzlePos;
            }
        }

        /// <summary>
        /// Approximates the player's lighting. It starts from 0.2 ambient and adds each light
        /// within range, weighted by 1 - distance / range, averages the horizontal directions, and
        /// clamps the color to 1 per channel. Finally it tilts the direction downward and
        /// normalizes it. A light 75 units away with range 100 adds a quarter of its color.
        /// </summary>
        public void calcAveragePlayerEntityLighting()
        {
            int numLights = 0;
            clAverageLightDirection = XnaVector3.Zero;
            clAverageLightColor = new XnaVector3(0.2f, 0.2f, 0.2f); // Ambient light
            MapGeometry geometry = location.getMap().iMapGeometry;
            for (int i = 0; i < geometry.light.Count; i++)
            {
                MapLight light = geometry.light[i];
                if (light == null)
                    continue;
                // Direction points from the light to the player.
                XnaVector3 lightDirection = location.getPosition() - light.location.getPosition();
                float intensity = 1f - lightDirection.Length() / light.range;
                if (intensity <= 0)
                    continue;
                if (lightDirection.LengthSquared() > 0.0001f)
                    lightDirection.Normalize();
                lightDirection *= intensity;
                // Only the horizontal part is averaged. The downward component added at the end
                // keeps the result non-zero even with no lights in range.
                lightDirection.Y = 0;
                clAverageLightDirection += lightDirection;
                clAverageLightColor += light.color * intensity;
                numLights++;
            }
            if (numLights != 0)
                clAverageLightDirection /= numLights;
            if (clAverageLightColor.X > 1f)
                clAverageLightColor.X = 1f;
            if (clAverageLightColor.Y > 1f)
                clAverageLightColor.Y = 1f;
            if (clAverageLightColor.Z > 1f)
                clAverageLightColor.Z = 1f;
            // Without this, no lights in range would leave a zero vector to normalize.
            clAverageLightDirection += XnaVector3.Down * 0.5f;
            clAverageLightDirection.Normalize();
        }

        /// <summary>
        /// Turns a HURT flag into camera kick once. The hit's horizontal direction is split into
        /// pitch kick (strongest for hits along the facing axis) and roll kick (strongest for side
        /// hits), scaled by damage / 32. HURT and the stored direction are then cleared.
        /// </summary>
        private void kickInfliction()
        {
            if ((flags & (int)FLAGS.HURT) != 0)
            {
                XnaVector3 temporaryVector = this.lastDamageTakenDirection;
                temporaryVector.Y = 0;
                // Length is the damage times the unit direction, so hits whose horizontal part is
                // 0.1 or less give no kick.
                float pOLength = temporaryVector.Length();
                if (pOLength > 0.1f)
                {
                    temporaryVector.Normalize();

                    // Example: 64 damage gives a scale of 2.
                    pOLength /= 32f;
                    XnaVector3 forward = new XnaVector3();
                    forward.X = (float)(-Math.Sin(angle.Y));
                    forward.Y = 0;
                    forward.Z = (float)(-Math.Cos(angle.Y));
                    XnaVector3 right = new XnaVector3();
                    right.X = (float)(Math.Cos(angle.Y));
                    right.Y = 0;
                    right.Z = (float)(Math.Sin(angle.Y));

                    // Dot with facing; temporaryAngle is 0 for front and back hits and π/2 for
                    // side hits, and yAngle is its complement. A 64 damage hit from the front
                    // gives pitch kick of π/2 * 0.05 * 2 ≈ 0.157.
                    float forwardAngle = XnaVector3.Dot(forward,temporaryVector);
                    // Acos of |dot| can return NaN when rounding pushes the value past 1, hence
                    // the guard.
                    float temporaryAngle = (float)Math.Acos(Math.Abs(forwardAngle));
                    if (float.IsNaN(temporaryAngle))
                        temporaryAngle = 0;
                    float yAngle = (float)(Math.PI / 2f) - Math.Abs(temporaryAngle);
                    if (forwardAngle > 0)
                        kickAngleAdd.X += yAngle * kickAngleBase.X * pOLength;
                    else
                        kickAngleAdd.X -= yAngle * kickAngleBase.X * pOLength;
                    if (XnaVector3.Dot(right, this.lastDamageTakenDirection) > 0)
                        kickAngleAdd.Z += temporaryAngle * kickAngleBase.Z * pOLength;
                    else
                        kickAngleAdd.Z -= temporaryAngle * kickAngleBase.Z * pOLength;
                }
                flags &= ~(int)FLAGS.HURT;
                this.lastDamageTakenDirection = XnaVector3.Zero;
            }
        }

        /// <summary>
        /// Bob follows a sine over a 2000 ms cycle, scaled by speed / MAX_SPEED, while grounded. In
        /// the air the cycle restarts and bob decays toward 0. Kick decays toward 0 by the same
        /// step and is clamped to ±0.2 rad per axis.
        /// </summary>
        private void kickAndBobCalculations(int ms)
        {
            // Decay per call: 50 ms gives 50 * 0.2 / 1000 = 0.01 rad.
            float step = (float)(ms) * kickAngleReduction * 0.001f;

            bobCycleTime += ms;
            // Wraps into (0, 2000], even after long frames.
            while (bobCycleTime > BOB_CYCLE_DURATION)
            {
                bobCycleTime -= BOB_CYCLE_DURATION;
            }

            if ((flags & (int)FLAGS.GROUNDED) != 0)
            {
                float pha = (float)bobCycleTime / BOB_CYCLE_DURATION;
                pha *= REFERENCE_ROTATION_SPEED;
                float bobSpeed;
                // Bob strength grows with speed up to MAX_SPEED; standing still gives no bob.
                float vRate = speed.Length() / MAX_SPEED;
                if (vRate > 1)
                    vRate = 1;
                bobSpeed = (float)Math.Sin(pha);
                bobAngleAdd.X = bobSpeed * bobAngleBase.X * vRate;
                bobAngleAdd.Y = bobSpeed * bobAngleBase.Y * vRate;
                bobAngleAdd.Z = bobSpeed * bobAngleBase.Z * vRate;
            }
            else
            {
                // Restarting the cycle on leaving the ground makes bob start again from the zero
                // crossing on landing.
                bobCycleTime = 0;
                if (bobAngleAdd.X < 0)
                {
                    bobAngleAdd.X += step;
                    if (bobAngleAdd.X > 0)
                        bobAngleAdd.X = 0;
                }
                if (bobAngleAdd.X > 0)
                {
                    bobAngleAdd.X -= step;
                    if (bobAngleAdd.X < 0)
                        bobAngleAdd.X = 0;
                }
                if (bobAngleAdd.Y < 0)
                {
                    bobAngleAdd.Y += step;
                    if (bobAngleAdd.Y > 0)
                        bobAngleAdd.Y = 0;
                }
                if (bobAngleAdd.Y > 0)
                {
                    bobAngleAdd.Y -= step;
                    if (bobAngleAdd.Y < 0)
                        bobAngleAdd.Y = 0;
                }
                if (bobAngleAdd.Z < 0)
                {
                    bobAngleAdd.Z += step;
                    if (bobAngleAdd.Z > 0)
                        bobAngleAdd.Z = 0;
                }
                if (bobAngleAdd.Z > 0)
                {
                    bobAngleAdd.Z -= step;
                    if (bobAngleAdd.Z < 0)
                        bobAngleAdd.Z = 0;
                }
            }

            // Each axis moves toward 0 by at most step, without overshooting, and is then clamped
            // to ±0.2 so stacked hits cannot tilt the view further.
            if (kickAngleAdd.X < 0)
            {
                kickAngleAdd.X += step;
                if (kickAngleAdd.X > 0)
                    kickAngleAdd.X = 0;
            }
            if (kickAngleAdd.X > 0)
            {
                kickAngleAdd.X -= step;
                if (kickAngleAdd.X < 0)
                    kickAngleAdd.X = 0;
            }
            if (kickAngleAdd.X > 0.2f)
                kickAngleAdd.X = 0.2f;
            if (kickAngleAdd.X < -0.2f)
                kickAngleAdd.X = -0.2f;

            if (kickAngleAdd.Y < 0)
            {
                kickAngleAdd.Y += step;
                if (kickAngleAdd.Y > 0)
                    kickAngleAdd.Y = 0;
            }
            if (kickAngleAdd.Y > 0)
            {
                kickAngleAdd.Y -= step;
                if (kickAngleAdd.Y < 0)
                    kickAngleAdd.Y = 0;
            }
            if (kickAngleAdd.Y > 0.2f)
                kickAngleAdd.Y = 0.2f;
            if (kickAngleAdd.Y < -0.2f)
                kickAngleAdd.Y = -0.2f;

            if (kickAngleAdd.Z < 0)
            {
                kickAngleAdd.Z += step;
                if (kickAngleAdd.Z > 0)
                    kickAngleAdd.Z = 0;
            }
            if (kickAngleAdd.Z > 0)
            {
                kickAngleAdd.Z -= step;
                if (kickAngleAdd.Z < 0)
                    kickAngleAdd.Z = 0;
            }
            if (kickAngleAdd.Z > 0.2f)
                kickAngleAdd.Z = 0.2f;
            if (kickAngleAdd.Z < -0.2f)
                kickAngleAdd.Z = -0.2f;
        }

        /// <summary>
        /// Once per second, health and armor above 100 drop by excess / 25 + 1. Health 200 loses 5
        /// and becomes 195; health 101 loses 1.
        /// </summary>
        private void healthAndArmorReduction(int ms)
        {
            svHealthAndArmorReductionTimer -= ms;
            if (svHealthAndArmorReductionTimer < 0)
            {
                // Adding 1000 instead of resetting keeps the rhythm across uneven frames, but a
                // single frame longer than 2 seconds still yields only one step.
                svHealthAndArmorReductionTimer += 1000;
                if (health > MAX_NORMAL_HEALTH)
                    health -= ((health - MAX_NORMAL_HEALTH) / 25) + 1;
                if (armor > MAX_NORMAL_ARMOR)
                    armor -= ((armor - MAX_NORMAL_ARMOR) / 25) + 1;
            }
        }
    }
}
