/*
 * Checks rendering math and live drawing. RenderTests covers calculations that need no running
 * game: the view matrix Camera.getView builds from yaw, tilt and roll, and a Formula whose
 * parameter components are moved by Optimize to fit distance constraints set on its value
 * components. RenderGameTests belongs to the "Game" collection and uses the shared GameFixture to
 * run frames, press buttons and execute code on the game thread. It checks frustum classification
 * of boxes, bone positions under a pose modification, and that a started single-player game
 * renders its map, the first-person view and a picture that is not black.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace SelroBex.Tests
{
    public class RenderTests
    {
        /// <summary>
        /// Absolute tolerance of 0.01 in distance; RenderGameTests uses it too.
        /// </summary>
        internal static void Near(Vector3 expected, Vector3 actual)
        {
            Assert.True((expected - actual).Length() < 0.01f, "expected " + expected + " got " + actual);
        }

        [Fact]
        public void CameraLooksAlongYawTiltAndRoll()
        {
            Vector3 position = new Vector3(10, 20, 30);
            // yaw 90 degrees looks along -X, tilt 45 degrees looks up
            Vector3 angle = new Vector3(MathHelper.PiOver4, MathHelper.PiOver2, 0);
            Matrix view = Camera.getView(ref position, ref angle);
            // A point 100 units from the camera along normalized (-1, 1, 0) lands at (0, 0, -100)
            // in view space, straight ahead along XNA's -Z view axis.
            Near(new Vector3(0, 0, -100), Vector3.Transform(position + Vector3.Normalize(new Vector3(-1, 1, 0)) * 100, view));

            // roll 90 degrees turns the camera's right side up
            angle = new Vector3(0, 0, MathHelper.PiOver2);
            view = Camera.getView(ref position, ref angle);
            // After the roll, a point 10 units up in world space appears 10 units to the right in
            // view space.
            Near(new Vector3(10, 0, -100), Vector3.Transform(position + new Vector3(0, 10, -100), view));
        }

        /// <summary>
        /// Builds a chain from the origin through shoulder and elbow to the wrist, with target
        /// lengths 10, 20 and 20. Only shoulder and elbow are parameters; they start from the
        /// guesses (12, 3, 1) and (25, 8, 4), and the three segment lengths are returned once
        /// Optimize has moved them.
        /// </summary>
        static float[] OptimizeArm(Vector3 wrist)
        {
            Formula formula = new Formula();
            FormulaPositionParameterComponent shoulder = new FormulaPositionParameterComponent();
            FormulaPositionParameterComponent elbow = new FormulaPositionParameterComponent();
            formula.AddParameterComponent(shoulder);
            formula.AddParameterComponent(elbow);
            // Value components tie a parameter to a fixed point (origin or wrist) or tie two
            // parameters together; each target length is given later through Set.
            FormulaRelativePositionValueComponent collarShoulder = new FormulaRelativePositionValueComponent(shoulder, 1f);
            FormulaRelativePosition2ValueComponent shoulderElbow = new FormulaRelativePosition2ValueComponent(shoulder, elbow, 1f);
            FormulaRelativePositionValueComponent elbowWrist = new FormulaRelativePositionValueComponent(elbow, 1f);
            formula.AddValueComponent(collarShoulder);
            formula.AddValueComponent(shoulderElbow);
            formula.AddValueComponent(elbowWrist);
            collarShoulder.Set(Vector3.Zero, 10);
            shoulderElbow.Set(20);
            elbowWrist.Set(wrist, 20);
            shoulder.Set(new Vector3(12, 3, 1));
            elbow.Set(new Vector3(25, 8, 4));

            formula.Optimize();
            return new float[] { shoulder.Get().Length(), (elbow.Get() - shoulder.Get()).Length(), (wrist - elbow.Get()).Length() };
        }

        [Fact]
        public void FormulaKeepsTheBoneLengthsOfAReachableArm()
        {
            // The wrist is √1000 ≈ 31.6 from the origin, less than the 50 units of bone, so all
            // three lengths can be kept.
            float[] length = OptimizeArm(new Vector3(30, -10, 0));
            Assert.Equal(10, length[0], 0.1f);
            Assert.Equal(20, length[1], 0.1f);
            Assert.Equal(20, length[2], 0.1f);
        }

        [Fact]
        public void FormulaSharesTheStretchOfAnArmTooShortForItsTarget()
        {
            // 50 units of bones for 80 units of distance: least squares stretches each bone by 10
            float[] length = OptimizeArm(new Vector3(80, 0, 0));
            // 20 + 30 + 30 = 80, so the stretched bones lie in a straight line to the target.
            Assert.Equal(20, length[0], 0.1f);
            Assert.Equal(30, length[1], 0.1f);
            Assert.Equal(30, length[2], 0.1f);
        }
    }

    /// <summary>
    /// The xUnit collection makes these tests share one GameFixture and run one at a time with the
    /// other game tests.
    /// </summary>
    [Collection("Game")]
    public class RenderGameTests
    {
        readonly GameFixture fixture;

        public RenderGameTests(GameFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void FrustumTellsBoxesInsideAcrossAndOutside()
        {
            Vector3 position = new Vector3(0, 32, 0);
            // The camera at height 32 looks along -X with no tilt, so "ahead" at X -200 lies in
            // view, "around" contains the camera, "behind" lies at +X and "aside" lies far off to
            // -Z.
            Vector3 angle = new Vector3(0, MathHelper.PiOver2, 0);
            IntersectionData data = new IntersectionData();
            IntersectionData.forCamera(ref position, ref angle, ref data);
            MapCalcSet calcSet = new MapCalcSet();

            BoundingBox ahead = new BoundingBox(new Vector3(-210, 22, -10), new Vector3(-190, 42, 10));
            BoundingBox around = new BoundingBox(new Vector3(-16, 16, -16), new Vector3(16, 48, 16));
            BoundingBox behind = new BoundingBox(new Vector3(190, 22, -10), new Vector3(210, 42, 10));
            BoundingBox aside = new BoundingBox(new Vector3(-60, 22, -300), new Vector3(-40, 42, -280));
            // Results: 2 for a box fully inside, 1 for one crossing the frustum, 0 for one
            // outside.
            Assert.Equal(2, data.intersectBBox(ref ahead, calcSet));
            Assert.Equal(1, data.intersectBBox(ref around, calcSet));
            Assert.Equal(0, data.intersectBBox(ref behind, calcSet));
            Assert.Equal(0, data.intersectBBox(ref aside, calcSet));
        }

        [Fact]
        public void BonePositionFollowsTheAnimatedPose()
        {
            Model model = ModelRes.iModelRes.getModel(26);
            ModelAnimationState state = model.getModelAnimationStateInstance();
            // The pose modification moves bone 0 by 5 upward.
            state.bonePoseModification = new Matrix[] { Matrix.CreateTranslation(0, 5, 0) };
            state.bonePoseModificationIndex = new int[] { 0 };
            model.resetAnimation(state, 14);

            // the models carry no key frames: a non-looping animation ends at once, a looping one goes on
            Assert.True(model.animate(state, 14, 100, false));
            Assert.False(model.animate(state, 32, 100, true));
            Assert.Equal(32, state.currentAnimation);

            Vector3 position = new Vector3();
            model.GetPositionForBone(state, 0, ref position);
            // The expected point is the modification's offset transformed by bone 0's own
            // transform, so the offset is applied in the bone's local space.
            RenderTests.Near(Vector3.Transform(new Vector3(0, 5, 0), model.xnaModel.Bones[0].Transform), position);
            Vector3 missing = new Vector3(7, 7, 7);
            // Bone index 108 names no bone in this model, and the ref value is left as it was.
            model.GetPositionForBone(state, 108, ref missing);
            Assert.Equal(new Vector3(7, 7, 7), missing);
        }

        [Fact]
        public void RunningGameDrawsItsFrames()
        {
            // When controllingPlayerGamePadIndex is still -1, a Start press and 40 frames come
            // first, as in the replay tests' constructor.
            if (TConfiguration.controllingPlayerGamePadIndex == -1)
            {
                fixture.Press(Buttons.Start);
                fixture.Frames(40);
            }
            TConfiguration.gameType = TConfiguration.GAME_TYPE_SINGLEPLAYER;
            TConfiguration.numPlayers = 4;
            TConfiguration.mapToPlay = 1;
            GameApp.startGame(null, null);
            try
            {
                // iGame is private and read by reflection; it may still be null for some frames
                // after startGame, hence the checks inside the loop.
                FieldInfo gameField = typeof(GameClient).GetField("iGame", BindingFlags.NonPublic | BindingFlags.Instance);
                MapRes map = null;
                Stopwatch sw = Stopwatch.StartNew();
                // Stops on the first rendered frame, when the game stops running, or after 30
                // seconds.
                while ((map == null || !map.firstFrameRendered) && GameApp.gameRunning && sw.Elapsed.TotalSeconds < 30)
                {
                    fixture.Frames(1);
                    if (GameApp.iGameClient != null && gameField.GetValue(GameApp.iGameClient) != null)
                        map = ((Game)gameField.GetValue(GameApp.iGameClient)).GetMap();
                }
                // On failure the message carries the server's last error, when a server exists.
                Assert.True(map != null && map.firstFrameRendered, GameApp.iGameServer == null ? null : GameApp.iGameServer.last_error_message);

                // joining puts the player in first person: the hands are drawn into their own target
                fixture.Hold(Buttons.Start);
                sw.Restart();
                while (!map.firstPersonEntityRendered && sw.Elapsed.TotalSeconds < 5)
                    fixture.Frames(1);
                // Hold(0) releases every button.
                fixture.Hold(0);
                Assert.True(map.firstPersonEntityRendered);
                fixture.Frames(10);
                Assert.True(GameApp.gameRunning);

                // the room is drawn around the camera: the middle of the picture is not the clear colour
                Color[] pixel = new Color[1];
                // GetData must run through fixture.Run, on the game thread.
                fixture.Run(() => QuadRenderComponent.gameRenderTarget.GetData(0, new Rectangle(640, 360, 1, 1), pixel, 0, 1));
                Assert.NotEqual(Color.Black, pixel[0]);
            }
            finally
            {
                // Ends the game even after a failure, so the next test in the collection does not
                // start inside a running game.
                GameApp.terminateGame();
            }
        }
    }
}
