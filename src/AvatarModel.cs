/*
 * Wraps an XNA AvatarRenderer around a fixed 71-bone skeleton and drives it from another model's
 * animation, either through an IK pass or by copying the animation's relative rotations bone for
 * bone. The constructor picks an avatar description, creates the renderer and the per-bone arrays,
 * and wires a Formula of position parameters and distance constraints that is used to refit
 * shoulders and elbows. The static Initialize must run once before DrawWireframeBones, which
 * writes into the shared vertex buffer. Each frame, updateFromAnimationData resets and rebuilds
 * bones and absBones, caching the renderer's bind pose on its first ready call. draw,
 * setAvatarIcon and TransformFromSkinspace then read that state, and draw and setAvatarIcon do
 * nothing until that first successful update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;

namespace SelroBex
{
    /// <summary>
    /// This class wraps the XNA AvatarRenderer into an object that is suitable
    /// to interact with the GameFramework
    /// </summary>
    public class AvatarModel
    {


        /// <summary>
        /// Shared by every instance and created only by Initialize. It holds 4 * 2 * 71 = 568
        /// vertices, exactly the eight vertices per bone that DrawWireframeBones writes for 71
        /// bones.
        /// </summary>
        private static VertexBuffer vb = null;

        private static readonly Random random = new Random();

        /// <summary>
        /// Set by the first updateFromAnimationData call that finds the renderer ready, after the
        /// bind pose has been cached. draw and setAvatarIcon return early while it is false.
        /// </summary>
        private bool initialized = false;
        /// <summary>
        /// Records that rendererIsReady has already issued its one priming draw.
        /// </summary>
        private bool rendererInitialized = false;
        /// <summary>
        /// Chosen in the constructor: parsed from the given bytes, or random when they are null or
        /// invalid. Its Height sets avatar_scale during updates and frames the icon in
        /// setAvatarIcon.
        /// </summary>
        public AvatarDescription description = null;
        /// <summary>
        /// Stays null until setAvatarIcon succeeds. While it is null, setAvatarIcon tries again on
        /// each call.
        /// </summary>
        public Texture2D avatarFaceIcon = null;

        /// <summary>
        /// Created from description in the constructor and released by Dispose. Its State gates
        /// every use, and its BindPose supplies the skeleton's rest pose.
        /// </summary>
        public AvatarRenderer renderer = null;
        /// <summary>
        /// Rewritten by every draw call from the blink and hit flags. The constructor assigns it
        /// and defaultExpression from a single new AvatarExpression.
        /// </summary>
        public AvatarExpression expression;
        /// <summary>
        /// Passed with identity bones for the rest-pose draws in rendererIsReady and setAvatarIcon.
        /// </summary>
        public AvatarExpression defaultExpression;

        // Runtime list of transforms for this instance, the bone position
        // relative to the parent bone: bone(i).CreateTranslation(offset).CreateRotation(rotation)
        public List<Matrix> bones = null;
        /// <summary>
        /// Holds, per bone, bones[i] times the renderer's bind pose, then accumulated down
        /// parentBones. TransformFromSkinspace and the blue wireframe lines map points through
        /// these.
        /// </summary>
        public List<Matrix> absBones = null;
        /// <summary>
        /// 71 identity matrices handed to the renderer so it draws the unposed avatar, as in the
        /// priming draw and the icon render.
        /// </summary>
        public List<Matrix> identityTransformBones = null;

        /// <summary>
        /// Per-bone rotation built up by the IK steps on top of the bind pose. It is reset to
        /// identity at the start of every update and copied into bones in the IK branch.
        /// </summary>
        private Matrix[] relativeBoneTransform;
        /// <summary>
        /// Rebuilt by CalcAbsAvatarBoneTransforms as relative times bind pose times the parent's
        /// absolute matrix. The root also carries avatar_scale and avatar_offset, so translations
        /// here share units with the animation positions they are compared against.
        /// </summary>
        private Matrix[] absoluteBoneTransform;
        /// <summary>
        /// Copy of renderer.BindPose, taken once on the first ready update.
        /// </summary>
        private Matrix[] relativeBindposeTransform;
        /// <summary>
        /// Bind pose accumulated down the hierarchy without scale or offset. setAvatarIcon reads
        /// bone 14's Y from it.
        /// </summary>
        private Matrix[] absoluteBindposeTransform;
        private Vector3[] boneDirectionVector;
        /// <summary>
        /// Animated joint positions taken from the source model, expressed in the avatar's scaled
        /// space and indexed by avatar bone. Entries without a mapping keep whatever an earlier
        /// call left, which is zero at first.
        /// </summary>
        private Vector3[] animBonePosition;
        /// <summary>
        /// IK target positions. They are cleared at the start of each IK pass and filled from
        /// animBonePosition; shoulders and elbows (bones 20, 22, 25, 28) are then replaced by the
        /// optimizer's output.
        /// </summary>
        private Vector3[] avatarBonePosition;

        /// <summary>
        /// The constructor replaces this with 64, and updateFromAnimationData recomputes it from
        /// description.Height whenever the model has a bone mapping.
        /// </summary>
        private float avatar_scale = 64f / 1.2f;
        /// <summary>
        /// Added after scaling in three places: the root absolute transform, TransformFromSkinspace
        /// and the draw world matrix. updateFromAnimationData sets it separately in each branch.
        /// </summary>
        private Vector3 avatar_offset = new Vector3(0, -32f, 0);

        /// <summary>
        /// Parent index of each of the 71 bones, with -1 for the root at index 0. Every other entry
        /// is smaller than its own index. That lets CalcAbsAvatarBoneTransforms and the absBones
        /// loops fill the hierarchy in one forward pass, with each parent already done. An order
        /// that broke this would read stale parent matrices.
        /// </summary>
        public static int[] parentBones = new int[]
        {
            -1,    0,  0,  0,  0,  1,  2,  2,  3,  3,  1,  6,  5,  6,  5,  8,  5,  8,  5, 14, 12, 11, 16, 15, 14, 20, 20, 20, 22, 22, 22, 25, 25, 25, 28, 28, 28, 33, 33, 33, 33, 33, 33, 33, 36, 36, 36, 36, 36, 36, 36, 37, 38 ,39, 40, 43, 44, 45, 46, 47, 50, 51, 52, 53, 54, 55, 56, 57, 58, 59, 60
        };

        public static Matrix[] bindPoses = new Matrix[]
        {
            new Matrix( -1.06f,            4.517219E-16f,  1.263618E-07f, 0f,
            4.560241E-16f,            1.05f,          -2.059464E-16f,    0f,
            -1.263618E-07f,           -2.040034E-16f, -1.06f,            0f,
                1.00638E-06f,     0.7929635f,      -0.00918531f,        1),


            new Matrix( 1,            0,              -4.135903E-25f, 0f,
            0,            1,              -2.067951E-25f, 0f,
            4.135903E-25f,            2.067951E-25f,  1,              0f,
            0f,                       0f,             -2.910383E-11f,  0.9999999f),


             new Matrix( 1,            0,              -4.135903E-25f, 0f,
            0,            1,              -2.067951E-25f, 0f,
            4.135903E-25f,            2.067951E-25f,  1,              0f,
            0.09005711f,              -0.1072717f,    0.008671193f,   1),

             new Matrix( 1,            0,              -4.135903E-25f, 0f,
            0,            1,              -2.067951E-25f, 0f,
            4.135903E-25f,            2.067951E-25f,  1,              0f,
            -0.09005711f,             -0.1072717f,    0.008671193f,    0.9999999f),

             new Matrix( 0.9f,         0,              -3.929107E-25f, 0f,
            0,            1,              -1.964554E-25f, 0f,
            3.722312E-25f,            2.067951E-25f,  0.95f,              0f,
            0,                       0.03059953f,                       -2.910383E-11f,  0.9999999f),

             new Matrix( 1,            0,              -4.135903E-25f, 0f,
            0,            1,              -2.067951E-25f, 0f,
            4.135903E-25f,            2.067951E-25f,  1,              0f,
            0,                       0.09179866f,                       -0.007715893f,  0.9999999f),


            new Matrix( 1,            0,              0, 0f,
            0,            1,              0, 0f,
            0,            0,  1,              0f,
            -7.070368E-06f,                       -0.2687335f,                       -0.01300271f,  0.9999999f),

             new Matrix( 0.85f,            0,              0, 0f,
            0,            1,              0, 0f,
            0,            0,  0.85f,              0f,
            0,                       -0.1343725f,                       -0.006499312f,  0.9999999f),

             new Matrix( 1,            4.135903E-25f,              4.135903E-25f, 0f,
            -4.135903E-25f,            1,              0, 0f,
            -4.135903E-25f,            0,  1,              0f,
            -7.070368E-06f,                       -0.2687335f,                       -0.01300271f,  0.9999999f),

             new Matrix( 0.85f,        4.135903E-25f,            3.515517E-25f, 0f,
            -3.515517E-25f,            1,              0f, 0f,
            -3.515517E-25f,            0,  0.85f,              0f,
            0,                       -0.1343725f,                       -0.006499312f,  0.9999999f),

             new Matrix( 0.8f,         0,              -3.308722E-25f, 0f,
            0,            1,              -1.654361E-25f, 0f,
            3.308722E-25f,            2.067951E-25f,  0.8f,              0f,
            0,                      0.06119912f,                          -0.005143928f,  0.9999999f),

             new Matrix( 1f,         0,              -4.135903E-25f, 0f,
            0,            1,              -2.067951E-25f, 0f,
            4.135903E-25f,            2.067951E-25f,  1,              0f,
            0.005812414f,                      -0.2596922f,                      -0.02537671f,   0.9999999f),

             new Matrix( 1f,             0,          -4.135903E-25f, 0f,
            0f,            1,              -2.067951E-25f, 0f,
            4.135903E-25f,            2.067951E-25f,  1f,              0f,
            0.007403408f,             0.1224214f,     0.01426828f,    0.9999999f),

             new Matrix( 0.85f,        0,              -3.515517E-25f, 0f,
            0f,                       1,              -1.757759E-25f, 0f,
            3.515517E-25f,            2.067951E-25f,  0.85f,              0f,
            0.002913281f,             -0.1298461f,    -0.01268019f,   0.9999999f),

             new Matrix( 1,            0,              -4.135903E-25f, 0f,
            0,            1,              -2.067951E-25f, 0f,
            4.135903E-25f,            2.067951E-25f,  1,              0f,
            0,                        0.1737709f,     -0.01882024f,   0.9999999f),

            new Matrix( 1,          4.135903E-25f,      0f, 0f,
            -4.135903E-25f,         1,                  -2.067951E-25f, 0f,
            0f,                     2.067951E-25f,      1,              0f,
            -0.00579828f,           -0.2596922f,        -0.02537671f,    0.9999999f),

             new Matrix( 1,          0,                  -4.135903E-25f, 0f,
            0,                       1,                  -2.067951E-25f, 0f,
            4.135903E-25f,            2.067951E-25f,      1,              0f,
            -0.007403407f,          0.1224214f,         0.01426828f,    0.9999999f),

             new Matrix( 0.85f,       4.135903E-25f,      0f, 0f,
            -3.515517E-25f,           1,                  -1.757759E-25f, 0f,
            0,                        2.067951E-25f,      0.85f,          0f,
            -0.00289914f,             -0.1298461f,        -0.01268019f,   0.9999999f),

             new Matrix( 0.95f,        0,                 -3.722312E-25f, 0f,
            0,                         1,                 -1.861156E-25f, 0f,
            3.929107E-25f,             2.067951E-25f,     0.9f,           0f,
            0f,                        0.04343986f,                         -0.004703019f,  0.9999999f),


            new Matrix(  0.95f,        0,                  -3.929107E-25f, 0f,
            0f,                         0.95f,                  -1.964554E-25f, 0f,
            3.929107E-25f,             1.964554E-25f,      0.95f,          0f,
            -7.071068E-06f,            0.1183337f,         0.02284149f,    0.9999999f),

            new Matrix(  1f,          0,                  -4.135903E-25f, 0f,
            0,                        1,                  -2.067951E-25f, 0f,
            4.135903E-25f,            2.067951E-25f,      1f,             0,
            0.1176131f,               5.775504E-05f,      -0.0279201f,    0.9999999f),

            new Matrix(  1f,          0,                  -4.135903E-25f, 0f,
            0,                        1,                  -2.067951E-25f, 0f,
            4.135903E-25f,            2.067951E-25f,      1,              0f,
            0.007855958f,              -0.1010247f,        0.1342524f,     1f),

            new Matrix(  1,            4.135903E-25f,      0f, 0f,
            -4.135903E-25f,            1,                  -2.067951E-25f, 0f,
            0f,                        2.067951E-25f,      1,              0f,
            -0.117613f,                5.775318E-05f,      -0.0279201f,    0.9999999f),

            new Matrix(  1,            4.135903E-25f,      0f, 0f,
            -4.135903E-25f,            1,                  -2.067951E-25f, 0f,
            0f,                        2.067951E-25f,      1,              0f,
            -0.007855952f,             -0.1010247f,        0.1342524f,     0.9999999f),

            new Matrix(  0.85f,        0,                  -3.515517E-25f, 0f,
            0,                         1,                  -1.757759E-25f, 0f,
            3.515517E-25f,            2.067951E-25f,       0.85f,          0,
            -7.071068E-06f,            0.03944456f,        0.007605664f,    0.9999999f),

            new Matrix(  1,            0,                  -4.135903E-25f, 0f,
            0,                         1,                  -2.067951E-25f, 0f,
            4.135903E-25f,             2.067951E-25f,      1,              0f,
            0.1696066f,                -0.003995299f,      0.0005878786f,    0.9999999f),

            new Matrix(  1,            0,                  -3.515517E-25f, 0,
            0,                         0.85f,              -1.757759E-25f, 0,
            4.135903E-25f,             1.757759E-25f,      0.85f,          0,
            0.0848033f,                -0.00199765f,       0.0002898554f,  0.9999999f),

            new Matrix(  1,            0,                  -3.515517E-25f, 0,
            0,                         0.85f,              -1.757759E-25f, 0,
            4.135903E-25f,             1.757759E-25f,      0.85f,          0,
            0f,                        0f,                 -5.820766E-11f, 0.9999999f),

            new Matrix(  1,            4.135903E-25f,      0f, 0f, 
            -4.135903E-25f,            1,                  -2.067951E-25f, 0,
            0,                         2.067951E-25f,      1,              0,
            -0.1696066f,               -0.003995301f,      0.0005878787f,  0.9999999f),

            new Matrix(  1,            3.515517E-25f,      0f, 0f, 
            -4.135903E-25f,            0.85f,              -1.757759E-25f, 0,
            0,                         1.757759E-25f,      0.85f,          0,
            -0.08480332f,              -0.001997652f,      0.0002898555f,  0.9999999f),

            new Matrix(  1,            3.515517E-25f,      0f, 0f, 
            -4.135903E-25f,            0.85f,              -1.757759E-25f, 0,
            0,                         1.757759E-25f,      0.85f,          0,
            0f,                        -1.862645E-09f,     0f,             0.9999999f),

            new Matrix(  1,            0f,                 -4.135903E-25f, 0,
            0,                         1,                  -2.067951E-25f, 0,
            4.135903E-25f,             2.067951E-25f,      1,              0,
            0.1027992f,                -0.002424836f,       0.001567673f,  0.9999999f),

             new Matrix(  1,            0,                  -3.515517E-25f, 0,
            0,                         0.85f,              -1.757759E-25f, 0,
            4.135903E-25f,             1.757759E-25f,      0.85f,          0,
            0.07710293f,               -0.001824439f,      0.001175754f,   0.9999999f),

             new Matrix(  1,            0,                  -4.135903E-25f, 0,
            0,                         1,                  -2.067951E-25f, 0,
            4.135903E-25f,             2.067951E-25f,      1,              0,
            0.1541988f,                -0.003637314f,      0.002347426f,   0.9999999f),

             new Matrix(  1,            4.135903E-25f,      0f, 0, 
            -4.135903E-25f,            1,                  -2.067951E-25f, 0,
            0,                         2.067951E-25f,      1,              0,
            -0.1027992f,                -0.002424838f,     0.001567673f,   0.9999999f),

             new Matrix(  1,            3.515517E-25f,      0f, 0, 
            -4.135903E-25f,            0.85f,              -1.757759E-25f, 0,
            0,                         1.757759E-25f,      0.85f,          0,
            -0.07710292f,              -0.00182444f,       0.001175754f,   0.9999999f),

             new Matrix(  1,            4.135903E-25f,      0f, 0, 
            -4.135903E-25f,            1,                  -2.067951E-25f, 0,
            0,                         2.067951E-25f,      1,              0,
            -0.1541988f,               -0.003637316f,      0.002347426f,   0.9999999f),

            new Matrix(  1,            0,                  -4.135903E-25f, 0,
            0,                         1,                  -2.067951E-25f, 0,
            4.135903E-25f,             2.067951E-25f,      1,              0,
            0.1083924f,                -0.02864808f,       0.04242924f,    1.0f),

            new Matrix(  1,            0,                  -4.135903E-25f, 0,
            0,                         1,                  -2.067951E-25f, 0,
            4.135903E-25f,             2.067951E-25f,      1,              0,
            0.1101885f,                -0.02752805f,       0.01115742f,    0.9999999f),

            new Matrix(  1,            0,                  -4.135903E-25f, 0,
            0,                         1,                  -2.067951E-25f, 0,
            4.135903E-25f,             2.067951E-25f,      1,              0,
            0.1034568f,                -0.03065729f,       -0.01861204f,    0.9999999f),

            new Matrix(  1,            0,                  -4.135903E-25f, 0,
            0,                         1,                  -2.067951E-25f, 0,
            4.135903E-25f,             2.067951E-25f,      1,              0,
            0.09029046f,               -0.03503358f,       -0.04665053f,    0.9999999f),

            new Matrix(  1,            0,                  -4.135903E-25f, 0,
            0,                         1,                  -2.067951E-25f, 0,
            4.135903E-25f,             2.067951E-25f,      1,              0,
            0.07399872f,               -0.1849946f,        4.082802E-06f,    0.9999999f),

            new Matrix(  1,            0,                  -4.135903E-25f, 0,
            0,                         1,                  -2.067951E-25f, 0,
            4.135903E-25f,             2.067951E-25f,      1,              0,
            0.1110087f,                -0.1110014f,        4.082802E-06f,   0.9999999f),

            new Matrix(  1,            0,                  -4.135903E-25f, 0,
            0,                         1,                  -2.067951E-25f, 0,
            4.135903E-25f,             2.067951E-25f,      1,              0,
            0,                           0,        0.009895937f,   0.9999999f),

            new Matrix(  1,            4.135903E-25f,                  0f, 0,
            -4.135903E-25f,         1,                  -2.067951E-25f, 0,
            0,                           2.067951E-25f,      1,              0,
                -0.1083924f,                -0.02864808f,       0.04242924f,    0.9999999f),

            new Matrix(  1,            4.135903E-25f,                  0f, 0,
            -4.135903E-25f,         1,                  -2.067951E-25f, 0,
            0,                           2.067951E-25f,      1,              0,
            -0.1101884f,                -0.02752805f,       0.01115742f,    0.9999999f),

            new Matrix(  1,            4.135903E-25f,                  0f, 0,
            -4.135903E-25f,         1,                  -2.067951E-25f, 0,
            0,                           2.067951E-25f,      1,              0,
            -0.1034568f,                -0.03065729f,       -0.01861204f,    0.9999999f),

            new Matrix(  1,            4.135903E-25f,                  0f, 0,
            -4.135903E-25f,         1,                  -2.067951E-25f, 0,
            0,                           2.067951E-25f,      1,              0,
            -0.09029045f,               -0.03503358f,       -0.04665053f,    0.9999999f),

            new Matrix(  1,            4.135903E-25f,                  0f, 0,
            -4.135903E-25f,         1,                  -2.067951E-25f, 0,
            0,                           2.067951E-25f,      1,              0,
            -0.07399871f,               -0.1849946f,        4.08286E-06f,   0.9999999f),

            new Matrix(  1,            4.135903E-25f,                  0f, 0,
            -4.135903E-25f,         1,                  -2.067951E-25f, 0,
            0,                           2.067951E-25f,      1,              0,
            -0.1110087f,                -0.1110014f,        4.08286E-06f,   0.9999999f),

            new Matrix(  1,            4.135903E-25f,                  0f, 0,
            -4.135903E-25f,         1,                  -2.067951E-25f, 0,
            0,                           2.067951E-25f,      1,              0,
            0f,                    -1.862645E-09f,        0.009895937f,   0.9999999f),

            new Matrix(  1,            0,                  0, 0,
            0,                         1,                  0, 0,
            0,                         0,                  1,              0,
            0.04690241f,                -1.862645E-09f,     0.0003796703f,   1f),

            new Matrix(  1,            0,                  -4.135903E-25f, 0,
            0,                         1,                  -2.067951E-25f, 0,
            4.135903E-25f,             2.067951E-25f,      1,              0,
            0.04973078f,                -0f,                -1.224695E-05f,    0.9999999f),

            new Matrix(  1,            0,                  -4.135903E-25f, 0,
            0,                         1,                  -2.067951E-25f, 0,
            4.135903E-25f,             2.067951E-25f,      1,              0,
            0.04768014f,                -0f,                -0.000355173f,    0.9999999f),

            new Matrix(  1,            0,                  -4.135903E-25f, 0,
            0,                         1,                  -2.067951E-25f, 0,
            4.135903E-25f,             2.067951E-25f,      1,              0,
            0.04028386f,                -0f,                -0.0003551769f,    0.9999999f),


            new Matrix(  1,            0,                  -4.135903E-25f, 0,
            0,                         1,                  -2.067951E-25f, 0,
            4.135903E-25f,             2.067951E-25f,      1,              0,
            0.06541445f,                -0.03722751f,        0.04949193f,    1f),

            new Matrix(  1,            4.135903E-25f,                  4.135903E-25f, 0,
            -4.135903E-25f,         1,                  -0, 0,
            -4.135903E-25f,           0,      1,       0,
            -0.04690242f,                -0f,                 0.0003796704f,    0.9999999f),

            new Matrix(  1,            4.135903E-25f,                  0, 0,
            -4.135903E-25f,         1,                  -2.067951E-25f, 0,
            0,                           2.067951E-25f,      1,              0,
            -0.04973083f,                -1.862645E-09f,                 -1.224689E-05f,    0.9999999f),

            new Matrix(  1,            4.135903E-25f,                  0, 0,
            -4.135903E-25f,         1,                  -2.067951E-25f, 0,
            0,                           2.067951E-25f,      1,              0,
            -0.04768026f,                -1.862645E-09f,                 -0.0003551729f,    0.9999999f),

            new Matrix(  1,            4.135903E-25f,                  0, 0,
            -4.135903E-25f,         1,                  -2.067951E-25f, 0,
            0,                           2.067951E-25f,      1,              0,
            -0.04028386f,                -1.862645E-09f,                 -0.0003551766f,    0.9999999f),


            new Matrix(  1,            4.135903E-25f,                  0, 0,
            -4.135903E-25f,         1,                  -2.067951E-25f, 0,
            0,                           2.067951E-25f,      1,              0,
            -0.06542858f,                -0.03722751f,        0.04949194f,    0.9999999f),

            new Matrix(  1,            0,                  0, 0,
            0,                         1,                  0, 0,
            0,           0,      1,       0,
            0.03380674f,                -1.862645E-09f,                 1.224864E-05f,    1f),

            new Matrix(  1,            0,                  -4.135903E-25f, 0,
            0,                         1,                  -2.067951E-25f, 0,
            4.135903E-25f,             2.067951E-25f,      1,              0,
            0.03515738f,                -0f,                -5.820766E-11f,    0.9999999f),

            new Matrix(  1,            0,                  -4.135903E-25f, 0,
            0,                         1,                  -2.067951E-25f, 0,
            4.135903E-25f,             2.067951E-25f,      1,              0,
            0.03452808f,                -0f,                 1.22448E-05f,    0.9999999f),

            new Matrix(  1,            0,                  -4.135903E-25f, 0,
            0,                         1,                  -2.067951E-25f, 0,
            4.135903E-25f,             2.067951E-25f,      1,              0,
            0.02958536f,                -0f,                 -2.328306E-10f,    0.9999999f),

            new Matrix(  1,            0,                  0, 0,
            0,                         1,                  0, 0,
            0,           0,      1,       0,
            0.03209555f,                -0.01738984f,        0.01951019f,    1f),

            new Matrix(  1,            4.135903E-25f,                  4.135903E-25f, 0,
            -4.135903E-25f,         1,                  -0, 0,
            -4.135903E-25f,           0,      1,       0,
            -0.03380674f,                -0f,                 1.22487E-05f,    0.9999999f),

            new Matrix(  1,            4.135903E-25f,                  0, 0,
            -4.135903E-25f,         1,                  -2.067951E-25f, 0,
            0,                           2.067951E-25f,      1,              0,
            -0.03515732f,                -1.862645E-09f,                 0,    0.9999999f),

            new Matrix(  1,            4.135903E-25f,                  0, 0,
            -4.135903E-25f,         1,                  -2.067951E-25f, 0,
            0,                           2.067951E-25f,      1,              0,
            -0.03452795f,                -1.862645E-09f,                 1.224491E-05f,    0.9999999f),

            new Matrix(  1,            4.135903E-25f,                  0, 0,
            -4.135903E-25f,         1,                  -2.067951E-25f, 0,
            0,                           2.067951E-25f,      1,              0,
            -0.02958536f,                -1.862645E-09f,                 0,    0.9999999f),

            new Matrix(  1,            4.135903E-25f,                  4.135903E-25f, 0,
            -4.135903E-25f,         1,                  -0, 0,
            -4.135903E-25f,           0,      1,       0,
            -0.03209561f,                -0.01738983f,        0.01951019f,    0.9999999f),


        };

        /// <summary>
        /// Bone indices from the top of one arm down to the hand, each the parent of the next per
        /// parentBones. CalcAvatarIKChainTransforms turns every bone but the last so that its child
        /// points at the child's target. The last entry, 36, is the bone the hand steps adjust, and
        /// it is the parent of fingers 44 to 50.
        /// </summary>
        private static int[] rightArmChain      = { 16, 22, 28, 36 };
        /// <summary>
        /// Same layout for the other arm, ending at bone 33, the parent of fingers 37 to 43.
        /// </summary>
        private static int[] leftArmChain       = { 12, 20, 25, 33 };
        /// <summary>
        /// Finger chains hang off bone 36 or bone 33. Each has three bones, so the IK loop turns
        /// the first two.
        /// </summary>
        private static int[] rightIndexFingerChain  = { 44, 56, 66 };
        private static int[] rightMiddleFingerChain = { 45, 57, 67 };
        private static int[] rightRingFingerChain   = { 46, 58, 68 };
        private static int[] rightSmallFingerChain  = { 47, 59, 69 };
        private static int[] rightThumbChain        = { 50, 60, 70 };
        private static int[] leftIndexFingerChain   = { 37, 51, 61 };
        private static int[] leftMiddleFingerChain  = { 38, 52, 62 };
        private static int[] leftRingFingerChain    = { 39, 53, 63 };
        private static int[] leftSmallFingerChain   = { 40, 54, 64 };
        private static int[] leftThumbChain         = { 43, 55, 65 };

        /// <summary>
        /// Constraints between a fixed anchor and one optimized position.
        /// IKAdjustAvatarBoneTransforms sets the anchor and the length each frame.
        /// </summary>
        FormulaRelativePositionValueComponent collarShoulderLeftComponent;
        FormulaRelativePositionValueComponent collarShoulderRightComponent;
		/// <summary>
		/// Constraints between two optimized positions, a shoulder and the elbow on the same side,
		/// with only a length set per frame.
		/// </summary>
		FormulaRelativePosition2ValueComponent shoulderElbowLeftComponent;
        FormulaRelativePosition2ValueComponent shoulderElbowRightComponent;
		FormulaRelativePositionValueComponent elbowWristLeftComponent;
        FormulaRelativePositionValueComponent elbowWristRightComponent;
		/// <summary>
		/// Positions the optimizer may move. They are seeded with the animated shoulder and elbow
		/// targets and read back after Optimize.
		/// </summary>
		FormulaPositionParameterComponent shoulderLeftParameter;
        FormulaPositionParameterComponent shoulderRightParameter;
		FormulaPositionParameterComponent elbowLeftParameter;
		FormulaPositionParameterComponent elbowRightParameter;
        /// <summary>
        /// Holds all components. The constructor registers the four parameter components and six
        /// value components once; after that, only their Set values change per frame.
        /// </summary>
        Formula formula;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="avatarDescription"></param>
        public AvatarModel(byte[] avatarDescription)
        {
            // A null array and one that does not parse into a valid description both fall back to
            // a random avatar, so description is never null after construction.
            if (avatarDescription != null)
            {
                description = new AvatarDescription(avatarDescription);
                if (!description.IsValid)
                    description = AvatarDescription.CreateRandom();
            }
            else
            {
                description = AvatarDescription.CreateRandom();
            }
            // Other methods check renderer.State before using the renderer, since drawing and
            // BindPose are only touched once it reports Ready.
            renderer = new AvatarRenderer(description, true);
            // Both fields start as the same new expression. draw rewrites the features of
            // expression on each call.
            expression = defaultExpression = new AvatarExpression();
            avatar_scale = 64f;

            bones = new List<Matrix>();
            absBones = new List<Matrix>();
            identityTransformBones = new List<Matrix>();
            // Every per-bone array is sized 71 to match parentBones, and the loops below index
            // them by bone number.
            relativeBoneTransform = new Matrix[71];
            absoluteBoneTransform = new Matrix[71];
            relativeBindposeTransform = new Matrix[71];
            absoluteBindposeTransform = new Matrix[71];
            boneDirectionVector = new Vector3[71];
            avatarBonePosition = new Vector3[71];
            animBonePosition = new Vector3[71];
            // Every bone starts at identity, so bones and absBones hold usable values before the
            // first update.
            for (int i = 0; i < 71; i++)
            {
                bones.Add(Matrix.Identity);
				absBones.Add(Matrix.Identity);
                identityTransformBones.Add(Matrix.Identity);

                relativeBoneTransform[i] = Matrix.Identity;
                absoluteBoneTransform[i] = Matrix.Identity;
                relativeBindposeTransform[i] = Matrix.Identity;
                absoluteBindposeTransform[i] = Matrix.Identity;
            }

            // setup the euler formula optimizer
			formula = new Formula();
			// Each parameter is registered with the formula before any value component refers to
			// it.
			shoulderLeftParameter  = new FormulaPositionParameterComponent();
			formula.AddParameterComponent(shoulderLeftParameter);
			shoulderRightParameter = new FormulaPositionParameterComponent();
			formula.AddParameterComponent(shoulderRightParameter);
			elbowLeftParameter = new FormulaPositionParameterComponent();
			formula.AddParameterComponent(elbowLeftParameter);
			elbowRightParameter = new FormulaPositionParameterComponent();
			formula.AddParameterComponent(elbowRightParameter);

            // Collar-to-shoulder constraint. Each frame it is anchored at a collar bone's current
            // position, with a length measured on the avatar.
            collarShoulderLeftComponent = new FormulaRelativePositionValueComponent(shoulderLeftParameter, 1f);
            formula.AddValueComponent(collarShoulderLeftComponent);

            collarShoulderRightComponent = new FormulaRelativePositionValueComponent(shoulderRightParameter, 1f);
            formula.AddValueComponent(collarShoulderRightComponent);

			// Shoulder-to-elbow constraint linking two parameters, so moving either one changes
			// how well it is met.
			shoulderElbowLeftComponent = new FormulaRelativePosition2ValueComponent(shoulderLeftParameter, elbowLeftParameter, 1f);
            formula.AddValueComponent(shoulderElbowLeftComponent);

            shoulderElbowRightComponent = new FormulaRelativePosition2ValueComponent(shoulderRightParameter, elbowRightParameter, 1f);
            formula.AddValueComponent(shoulderElbowRightComponent);

            // Elbow-to-wrist constraint, anchored each frame at the wrist target taken from the
            // animation.
            elbowWristLeftComponent = new FormulaRelativePositionValueComponent(elbowLeftParameter, 1f);
            formula.AddValueComponent(elbowWristLeftComponent);

            elbowWristRightComponent = new FormulaRelativePositionValueComponent(elbowRightParameter, 1f);
            formula.AddValueComponent(elbowWristRightComponent);
        }

        /// <summary>
        /// Dispose this object and everything that is referenced from it
        /// </summary>
        public void Dispose()
        {
            // Only the renderer is released. The static vertex buffer is shared across instances
            // and is not touched here.
            renderer.Dispose();
        }

        public static void Initialize()
        {
            // Needs a live graphics device. Call it once before any DrawWireframeBones; the 568
            // vertices cover eight per bone for 71 bones.
            vb = new VertexBuffer(GameApp.graphics.GraphicsDevice, VertexPositionColor.VertexDeclaration, 4 * 2 * 71, BufferUsage.WriteOnly);
        }

        /// <summary>
        /// The renderer must be ready to accept drawing its stuff.
        /// For some reason, the bone info is not available on the
        /// first frame, but only on the second...
        /// </summary>
        public bool rendererIsReady()
        {
            // Until the renderer reports Ready, nothing else is done, so callers can poll this
            // each frame.
            if (renderer.State != AvatarRendererState.Ready)
                return false;

            // The first ready call draws the rest pose once, placed 99999 units up so it lands far
            // from the visible scene. Per the summary, this makes bone data available on a later
            // frame. Later calls skip this draw.
            if (rendererInitialized == false)
            {
                renderer.World = Matrix.CreateTranslation(0, 99999, 0);
                renderer.Draw(identityTransformBones, defaultExpression);
            }
            rendererInitialized = true;
            return true;
        }

        /// <summary>
        /// Some collision objects need access to an avatar icon
        /// </summary>
        public void setAvatarIcon()
        {
            // There are three early exits: the renderer is not ready, no bind pose has been cached
            // yet (bone 14 is read below), or the icon already exists.
            if (renderer.State != AvatarRendererState.Ready)
                return;

            if (initialized == false)
                return;

            if (avatarFaceIcon != null)
                return;

            // rt stays null if creating or drawing into it throws, and that null is what ends up
            // in avatarFaceIcon.
            RenderTarget2D rt = null;
            try
            {
                rt = new RenderTarget2D(GameApp.graphics.GraphicsDevice, ResInterfaceTexture.GAMER_ICON_WIDTH, ResInterfaceTexture.GAMER_ICON_HEIGHT, false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8);

                // The frame spans from bone 14's bind-pose height up to the avatar's full height:
                // lookAtY is their midpoint and orthoSize their difference. With Height 1.8 and
                // bone 14 at Y 1.5, lookAtY is 1.65 and orthoSize is 0.3.
                float lookAtY = (description.Height + absoluteBindposeTransform[14].Translation.Y) * .5f;
                float orthoSize = (description.Height - absoluteBindposeTransform[14].Translation.Y);

                GameApp.graphics.GraphicsDevice.SetRenderTarget(rt);
                // The transparent clear leaves only the avatar's pixels opaque in the icon.
                GameApp.graphics.GraphicsDevice.Clear(Color.Transparent);

                // These are fixed lighting values for the icon and overwrite what draw last set.
                // draw sets them again on its next call.
                renderer.AmbientLightColor = new Vector3(0.55f, 0.55f, 0.55f);
                renderer.LightColor = new Vector3(0.4f, 0.4f, 0.4f);
                renderer.LightDirection = Vector3.Down;
                // World moves the frame's midpoint to y = 0 and offsets the avatar 2 units in z.
                // The view is a half-turn about Y, and the orthographic box is orthoSize on each
                // side; Math.Abs keeps it positive if bone 14 were above Height.
                renderer.World = Matrix.CreateTranslation(0, -lookAtY, 2);
                renderer.View = Matrix.CreateRotationY((float)Math.PI);
                renderer.Projection = Matrix.CreateOrthographic(Math.Abs(orthoSize), Math.Abs(orthoSize), .1f, 2f);
                renderer.Draw(identityTransformBones, defaultExpression);
            }
            catch
            {
                // On any failure the icon stays null, so a later call retries.
                rt = null;
            }
            // Always restores the back buffer, including after a failure.
            GameApp.graphics.GraphicsDevice.SetRenderTarget(null);


            avatarFaceIcon = rt;
        }

        /// <summary>
        /// This method can be used to visualize the bone structure.
        /// All bones are drawn as lines from their parent position
        /// to their own position.
        /// </summary>
        /// <param name="modelTransform"></param>
        public void DrawWireframeBones(Matrix modelTransform)
        {
            // Setup the pass constants
            VertexPositionColor[] verts = new VertexPositionColor[bones.Count * 8];

            // The root has no parent, so its first six vertices come in pairs of one repeated
            // point, giving zero-length lines. Its last two vertices keep default values.
            verts[0].Color = Color.Red;
            verts[0].Position = Vector3.Transform(Vector3.Zero, absoluteBoneTransform[0] * modelTransform);
            verts[1] = verts[0];

            verts[2].Color = Color.Green;
            verts[2].Position = avatarBonePosition[0];
            verts[3] = verts[2];

            verts[4].Color = Color.Blue;
            verts[4].Position = Vector3.Transform(TransformFromSkinspace(Vector3.Zero, 0), modelTransform);
            verts[5] = verts[4];

            // Starts at 1 because bone 0 is handled above and its parent index is -1.
            for (int i = 1; i < bones.Count; i++)
            {
                // Animation positions are already in the avatar's scaled space, so only
                // modelTransform is applied.
                verts[i * 8 + 0].Position = Vector3.Transform(animBonePosition[parentBones[i]], modelTransform);
                verts[i * 8 + 0].Color = Color.DarkRed;
                verts[i * 8 + 1].Position = Vector3.Transform(animBonePosition[i], modelTransform);
                verts[i * 8 + 1].Color = Color.Red;

                verts[i * 8 + 2].Position = Vector3.Transform(avatarBonePosition[parentBones[i]], modelTransform);
                verts[i * 8 + 2].Color = Color.DarkGreen;
                verts[i * 8 + 3].Position = Vector3.Transform(avatarBonePosition[i], modelTransform);
                verts[i * 8 + 3].Color = Color.Green;

                // TransformFromSkinspace of the zero vector gives each bone's origin as the
                // renderer places it.
                verts[i * 8 + 4].Position = Vector3.Transform(TransformFromSkinspace(Vector3.Zero, parentBones[i]), modelTransform);
                verts[i * 8 + 4].Color = Color.DarkBlue;
                verts[i * 8 + 5].Position = Vector3.Transform(TransformFromSkinspace(Vector3.Zero, i), modelTransform);
                verts[i * 8 + 5].Color = Color.Blue;

                verts[i * 8 + 6].Position = Vector3.Transform(absoluteBoneTransform[parentBones[i]].Translation, modelTransform);
                verts[i * 8 + 6].Color = Color.DarkGoldenrod;
                verts[i * 8 + 7].Position = Vector3.Transform(absoluteBoneTransform[i].Translation, modelTransform);
                verts[i * 8 + 7].Color = Color.Goldenrod;
            }

            // Writes all bones.Count * 8 vertices. This fits only while bones.Count is at most 71,
            // the count vb was made for.
            vb.SetData<VertexPositionColor>(verts);

            // set the parameters
            Common.lineEffect.Parameters["worldTransform"].SetValue(Matrix.Identity);
            Common.lineEffect.Parameters["viewTransform"].SetValue(Camera.iCamera.view);
            Common.lineEffect.Parameters["projectionTransform"].SetValue(Camera.iCamera.projection);
            Common.lineEffect.Parameters["worldViewProjTransform"].SetValue(Camera.iCamera.view * Camera.iCamera.projection);

            // set the technique
            Common.lineEffect.CurrentTechnique = Common.lineEffect.Techniques["T0"];

            // feed the device
            GameApp.graphics.GraphicsDevice.SetVertexBuffer(vb);
            foreach (EffectPass pass in Common.lineEffect.CurrentTechnique.Passes)
            {
                pass.Apply();
                // LineList takes two vertices per primitive, so bones.Count * 4 lines use all
                // eight vertices of every bone.
                GameApp.graphics.GraphicsDevice.DrawPrimitives(PrimitiveType.LineList, 0, bones.Count * 4);
            }
            // Clears the binding so later drawing sets its own vertex buffer.
            GameApp.graphics.GraphicsDevice.SetVertexBuffer(null);
        }

        /// <summary>
        /// Forward pass over the hierarchy. In XNA's row-vector order each product applies the left
        /// matrix first: a bone is rotated by its IK rotation, then placed by its bind pose, then
        /// carried by its parent. Every IK step calls this after changing one bone, because the
        /// steps that follow read absoluteBoneTransform.
        /// </summary>
        private void CalcAbsAvatarBoneTransforms()
        {
            // Calculate absolute positions using scale, bindpos and avatar_offset
            absoluteBoneTransform[0] = relativeBoneTransform[0] * relativeBindposeTransform[0] * Matrix.CreateScale(avatar_scale) * Matrix.CreateTranslation(avatar_offset);

            // Matrix.Multiply with ref and out avoids copying the 64-byte matrices in this
            // per-bone loop.
            Matrix relBoneTransform;
            for (int b = 1; b < bones.Count; b++)
            {
                Matrix.Multiply(ref relativeBoneTransform[b], ref relativeBindposeTransform[b], out relBoneTransform);
                // Relies on parentBones[b] being below b, so the parent's absolute matrix is
                // already current.
                Matrix.Multiply(ref relBoneTransform, ref absoluteBoneTransform[parentBones[b]], out absoluteBoneTransform[b]);
            }
        }

        /// <summary>
        /// Drops scale and translation, so a direction can be moved into a bone's local axes
        /// without being stretched or shifted.
        /// </summary>
        private Matrix GetRotationComponent(Matrix matrix)
        {
            Quaternion quaternion;
            Vector3 scale, translation;
            matrix.Decompose(out scale, out quaternion, out translation);
            return Matrix.CreateFromQuaternion(quaternion);
        }

        /// <summary>
        /// For each hand, the average of four finger-base bones gives a hand centre. The direction
        /// from the hand bone to that centre is computed for the target and for the current
        /// skeleton, both in the hand bone's local axes. The hand bone is then turned by the angle
        /// between the two. Bone 36 with fingers 44 to 47 comes first, then bone 33 with fingers 37
        /// to 40.
        /// </summary>
        private void CalcAvatarHandDirection()
        {
            float dot = 0;
            float angle = 0;
            Vector3 axis = Vector3.Zero;

            // Calc Avatar hand direction
            Vector3 avatarHandPosition = (avatarBonePosition[44] + avatarBonePosition[45] + avatarBonePosition[46] + avatarBonePosition[47]) * .25f;
            // The target direction starts from the hand bone's target position, not its current
            // one.
            Vector3 avatarDirection = avatarHandPosition - avatarBonePosition[36];
            // Multiplying by the inverse rotation expresses the world direction in the hand bone's
            // local axes, so both directions are compared in the same frame.
            Vector3 avatarHandDirection = Vector3.Transform(avatarDirection, Matrix.Invert(GetRotationComponent(absoluteBoneTransform[36])));

            // Calc Animation hand direction
            Vector3 animHandPosition = (absoluteBoneTransform[44].Translation + absoluteBoneTransform[45].Translation + absoluteBoneTransform[46].Translation + absoluteBoneTransform[47].Translation) * .25f;
            Vector3 animDirection = animHandPosition - absoluteBoneTransform[36].Translation;
            Vector3 animHandDirection = Vector3.Transform(animDirection, Matrix.Invert(GetRotationComponent(absoluteBoneTransform[36])));

            // A vector shorter than 0.0001 has no usable direction, as when all these target
            // positions are zero, so the hand is left as it is.
            if (animHandDirection.Length() > 0.0001f && avatarHandDirection.Length() > 0.0001f)
            {
                avatarHandDirection.Normalize();
                animHandDirection.Normalize();

                dot = Vector3.Dot(avatarHandDirection, animHandDirection);

                // When |dot| is 0.9999 or more, the vectors are nearly parallel or nearly
                // opposite. Their cross product is then too short to give a reliable axis, so no
                // rotation is applied; a hand pointing the exact opposite way is also left
                // unturned.
                if (Math.Abs(dot) < 0.9999f)
                {
                    // Crossing current with target gives the axis whose positive rotation carries
                    // the current direction onto the target.
                    axis = Vector3.Cross(animHandDirection, avatarHandDirection);
                    axis.Normalize();

                    // The clamp keeps Acos inside its domain despite rounding. The angle lies in 0
                    // to pi: dot 0.5 gives about 1.047 radians (60 degrees), and WrapAngle leaves
                    // that range unchanged.
                    dot = MathHelper.Clamp(dot, -1.0f, 1.0f);
                    angle = (float)Math.Acos(dot);
                    angle = MathHelper.WrapAngle(angle);

                    // Pre-multiplying applies the correction before the bone's existing relative
                    // rotation, in XNA's row-vector order.
                    relativeBoneTransform[36] = Matrix.CreateFromAxisAngle(axis, angle) * relativeBoneTransform[36];

                    // Recomputed at once so the second hand and the later steps see the turned
                    // bone and the fingers it carries.
                    CalcAbsAvatarBoneTransforms();
                }
            }

            // Calc Avatar hand direction
            avatarHandPosition = (avatarBonePosition[37] + avatarBonePosition[38] + avatarBonePosition[39] + avatarBonePosition[40]) * .25f;
            // Same procedure for bone 33, measured from its target position to the average of
            // fingers 37 to 40.
            avatarDirection = avatarHandPosition - avatarBonePosition[33];
            avatarHandDirection = Vector3.Transform(avatarDirection, Matrix.Invert(GetRotationComponent(absoluteBoneTransform[33])));

            // Calc Animation hand direction
            animHandPosition = (absoluteBoneTransform[37].Translation + absoluteBoneTransform[38].Translation + absoluteBoneTransform[39].Translation + absoluteBoneTransform[40].Translation) * .25f;
            animDirection = animHandPosition - absoluteBoneTransform[33].Translation;
            animHandDirection = Vector3.Transform(animDirection, Matrix.Invert(GetRotationComponent(absoluteBoneTransform[33])));

            if (animHandDirection.Length() > 0.0001f && avatarHandDirection.Length() > 0.0001f)
            {
                avatarHandDirection.Normalize();
                animHandDirection.Normalize();

                dot = Vector3.Dot(avatarHandDirection, animHandDirection);

                if (Math.Abs(dot) < 0.9999f)
                {
                    axis = Vector3.Cross(animHandDirection, avatarHandDirection);
                    axis.Normalize();

                    dot = MathHelper.Clamp(dot, -1.0f, 1.0f);
                    angle = (float)Math.Acos(dot);
                    angle = MathHelper.WrapAngle(angle);

                    relativeBoneTransform[33] = Matrix.CreateFromAxisAngle(axis, angle) * relativeBoneTransform[33];
                    CalcAbsAvatarBoneTransforms();
                }
            }
        }

        /// <summary>
        /// Corrects hand roll. The vector between the outer finger bases (44 and 47, or 37 and 40)
        /// runs across the palm, and the rotation that aligns its current direction with its target
        /// direction is applied. With setForearmTwist false the rotation goes on the hand bone.
        /// With it true, the axis is snapped to local X and the twist goes on the arm bones above
        /// the hand, clearing the hand's own adjustment.
        /// </summary>
        private void CalcAvatarHandRollangle(bool setForearmTwist)
        {
            float dot = 0;
            float angle = 0;
            Vector3 axis = Vector3.Zero;

            // Calc Avatar hand roll angle
            Vector3 direction = avatarBonePosition[44] - avatarBonePosition[47];
            Vector3 avatarPinkyFingerDirection = Vector3.Transform(direction, Matrix.Invert(GetRotationComponent(absoluteBoneTransform[36])));

            // Calc Animation hand roll angle
            direction = absoluteBoneTransform[44].Translation - absoluteBoneTransform[47].Translation;
            Vector3 animPinkyFingerDirection = Vector3.Transform(direction, Matrix.Invert(GetRotationComponent(absoluteBoneTransform[36])));

            if (avatarPinkyFingerDirection.Length() > 0.0001f && animPinkyFingerDirection.Length() > 0.0001f)
            {
                avatarPinkyFingerDirection.Normalize();
                animPinkyFingerDirection.Normalize();

                dot = Vector3.Dot(avatarPinkyFingerDirection, animPinkyFingerDirection);

                if (Math.Abs(dot) < 0.9999f)
                {
                    axis = Vector3.Cross(animPinkyFingerDirection, avatarPinkyFingerDirection);
                    axis.Normalize();

                    // In twist mode the axis becomes Left (-1,0,0) or Right (1,0,0), whichever
                    // lies on the same side as the cross product, so only a twist about local X is
                    // applied. The angle is still the full angle between the vectors, not just its
                    // part about X.
                    if (setForearmTwist == true)
                    {
                        if (Vector3.Dot(axis, Vector3.Left) > 0)
                        {
                            axis = Vector3.Left;
                        }
                        else
                        {
                            axis = Vector3.Right;
                        }
                    }

                    dot = MathHelper.Clamp(dot, -1.0f, 1.0f);
                    angle = (float)Math.Acos(dot);
                    angle = MathHelper.WrapAngle(angle);

                    // Hand mode turns only the hand bone.
                    if (setForearmTwist == false)
                    {
                        relativeBoneTransform[36] = Matrix.CreateFromAxisAngle(axis, angle) * relativeBoneTransform[36];
                    }
                    else
                    {
                        // Bone 22 gets the rotation outright, and bone 28 gets it conjugated as R
                        // times its relative matrix times R inverse. Bone 36's own rotation,
                        // including what CalcAvatarHandDirection set, is reset to identity, so the
                        // hand direction has to be fitted again afterwards, as
                        // IKAdjustAvatarBoneTransforms does.
                        relativeBoneTransform[22] = Matrix.CreateFromAxisAngle(axis, angle) * relativeBoneTransform[22];
                        relativeBoneTransform[28] = Matrix.CreateFromAxisAngle(axis, angle) * relativeBoneTransform[28] * Matrix.Invert(Matrix.CreateFromAxisAngle(axis, angle));
                        relativeBoneTransform[36] = Matrix.Identity;
                    }

                    CalcAbsAvatarBoneTransforms();
                }
            }

            // Calc Avatar hand roll angle
            direction = avatarBonePosition[37] - avatarBonePosition[40];
            // Same roll measurement for bone 33 with fingers 37 and 40. In twist mode the rotation
            // goes to bones 20 and 25.
            avatarPinkyFingerDirection = Vector3.Transform(direction, Matrix.Invert(GetRotationComponent(absoluteBoneTransform[33])));

            // Calc Animation hand roll angle
            direction = absoluteBoneTransform[37].Translation - absoluteBoneTransform[40].Translation;
            animPinkyFingerDirection = Vector3.Transform(direction, Matrix.Invert(GetRotationComponent(absoluteBoneTransform[33])));

            if (avatarPinkyFingerDirection.Length() > 0.0001f && animPinkyFingerDirection.Length() > 0.0001f)
            {
                avatarPinkyFingerDirection.Normalize();
                animPinkyFingerDirection.Normalize();

                dot = Vector3.Dot(avatarPinkyFingerDirection, animPinkyFingerDirection);

                if (Math.Abs(dot) < 0.9999f)
                {
                    axis = Vector3.Cross(animPinkyFingerDirection, avatarPinkyFingerDirection);
                    axis.Normalize();

                    if (setForearmTwist == true)
                    {
                        if (Vector3.Dot(axis, Vector3.Left) > 0)
                        {
                            axis = Vector3.Left;
                        }
                        else
                        {
                            axis = Vector3.Right;
                        }
                    }

                    dot = MathHelper.Clamp(dot, -1.0f, 1.0f);
                    angle = (float)Math.Acos(dot);
                    angle = MathHelper.WrapAngle(angle);

                    if (setForearmTwist == false)
                    {
                        relativeBoneTransform[33] = Matrix.CreateFromAxisAngle(axis, angle) * relativeBoneTransform[33];
                    }
                    else
                    {
                        relativeBoneTransform[20] = Matrix.CreateFromAxisAngle(axis, angle) * relativeBoneTransform[20];
                        relativeBoneTransform[25] = Matrix.CreateFromAxisAngle(axis, angle) * relativeBoneTransform[25] * Matrix.Invert(Matrix.CreateFromAxisAngle(axis, angle));
                        relativeBoneTransform[33] = Matrix.Identity;
                    }

                    CalcAbsAvatarBoneTransforms();
                }
            }
        }

        /// <summary>
        /// For each link of the chain, compares the direction from the bone to its child's target
        /// with the direction to its child's current position, both in the bone's local axes, and
        /// turns the bone to close the gap. The skeleton is recomputed after each turn, so the next
        /// link starts from updated positions. A chain of n bones makes n - 1 turns: three for an
        /// arm and two for a finger. A chain with fewer than two entries does nothing.
        /// </summary>
        private void CalcAvatarIKChainTransforms(int[] chain)
        {
            float dot = 0;
            float angle = 0;
            Vector3 axis = Vector3.Zero;

            for (int i = 0; i < chain.Length - 1; i++)
            {
                // Calc Avatar chain bone direction
                Vector3 direction = avatarBonePosition[chain[i + 1]] - absoluteBoneTransform[chain[i]].Translation;
                // The rotation part of the inverse absolute matrix expresses the direction in the
                // bone's local axes.
                Vector3 avatarBoneDirection = Vector3.Transform(direction, GetRotationComponent(Matrix.Invert(absoluteBoneTransform[chain[i]])));

                // Calc Animation chain bone direction
                direction = absoluteBoneTransform[chain[i + 1]].Translation - absoluteBoneTransform[chain[i]].Translation;
                Vector3 animBoneDirection = Vector3.Transform(direction, GetRotationComponent(Matrix.Invert(absoluteBoneTransform[chain[i]])));

                // Same guards as the hand steps: near-zero vectors and nearly parallel or opposite
                // directions leave the bone unchanged.
                if (avatarBoneDirection.Length() > 0.0001f && animBoneDirection.Length() > 0.0001f)
                {
                    avatarBoneDirection.Normalize();
                    animBoneDirection.Normalize();

                    dot = Vector3.Dot(avatarBoneDirection, animBoneDirection);

                    if (Math.Abs(dot) < 0.9999f)
                    {
                        axis = Vector3.Cross(animBoneDirection, avatarBoneDirection);
                        axis.Normalize();

                        dot = MathHelper.Clamp(dot, -1.0f, 1.0f);
                        angle = (float)Math.Acos(dot);
                        angle = MathHelper.WrapAngle(angle);

                        relativeBoneTransform[chain[i]] = Matrix.CreateFromAxisAngle(axis, angle) * relativeBoneTransform[chain[i]];
                        CalcAbsAvatarBoneTransforms();
                    }
                }
            }
        }

        
        /// <summary>
        /// Fits the avatar skeleton to one animation frame. It gathers the source model's animated
        /// joint positions as targets and refits the shoulder and elbow targets with the formula.
        /// It then turns the arm chains, corrects hand direction and roll, and finally turns the
        /// fingers, each step reading the absolute transforms left by the one before. Fingers come
        /// last because their bases move with every hand and arm correction.
        /// </summary>
        private void IKAdjustAvatarBoneTransforms(Model model, ModelAnimationState modelAnimationState)
        {
            // Clearing means that targets for bones without a mapping are zero this frame, not
            // values carried over from the last one.
            for (int i = 0; i < 71; i++)
                avatarBonePosition[i] = Vector3.Zero;

            // In row-vector order the model's offset is added first and the scale applied after.
            // For example, offset (0,1,0) with scale 10 turns a joint at the origin into (0,10,0).
            Matrix modelStructTransform = Matrix.CreateTranslation(model.modelStruct.offset) * Matrix.CreateScale(model.modelStruct.scale);

            // Get animation bones in avatar space
            for (int i = 0; i < model.modelStruct.avatarBoneMapping.Length; i++)
            {
                if (model.modelStruct.avatarBoneMapping[i] != -1)
                    animBonePosition[model.modelStruct.avatarBoneMapping[i]] = Vector3.Transform(modelAnimationState.absoluteBoneTransform[i].Translation, modelStructTransform);
            }

            // Copy animation bone position to avatar bone position
            for (int i = 0; i < model.modelStruct.avatarBoneMapping.Length; i++)
            {
                if (model.modelStruct.avatarBoneMapping[i] != -1)
                    avatarBonePosition[model.modelStruct.avatarBoneMapping[i]] = animBonePosition[model.modelStruct.avatarBoneMapping[i]];
            }

            // Lengths come from the avatar's current skeleton, so the constraints keep the
            // avatar's own collar, upper-arm and forearm lengths. The collar bones 12 and 16
            // (current positions) and the wrist targets 33 and 36 serve as anchors.
            collarShoulderLeftComponent.Set(absoluteBoneTransform[12].Translation, (absoluteBoneTransform[20].Translation - absoluteBoneTransform[12].Translation).Length());
            collarShoulderRightComponent.Set(absoluteBoneTransform[16].Translation, (absoluteBoneTransform[22].Translation - absoluteBoneTransform[16].Translation).Length());
			shoulderElbowLeftComponent.Set((absoluteBoneTransform[25].Translation - absoluteBoneTransform[20].Translation).Length());
            shoulderElbowRightComponent.Set((absoluteBoneTransform[28].Translation - absoluteBoneTransform[22].Translation).Length());
            elbowWristLeftComponent.Set(avatarBonePosition[33], (absoluteBoneTransform[33].Translation - absoluteBoneTransform[25].Translation).Length());
            elbowWristRightComponent.Set(avatarBonePosition[36], (absoluteBoneTransform[36].Translation - absoluteBoneTransform[28].Translation).Length());
			// Optimization starts from the animated shoulder and elbow positions.
			shoulderLeftParameter.Set(avatarBonePosition[20]);
            shoulderRightParameter.Set(avatarBonePosition[22]);
            elbowLeftParameter.Set(avatarBonePosition[25]);
            elbowRightParameter.Set(avatarBonePosition[28]);

			// Must follow every Set above; the four Get calls below read its result.
			formula.Optimize();
            
            // The optimized positions overwrite the shoulder and elbow targets that the arm chains
            // aim at.
            avatarBonePosition[20] = shoulderLeftParameter.Get();
            avatarBonePosition[22] = shoulderRightParameter.Get();
            avatarBonePosition[25] = elbowLeftParameter.Get();
            avatarBonePosition[28] = elbowRightParameter.Get();

            // Do Avatar IK
            CalcAvatarIKChainTransforms(rightArmChain);
            // The two arms are separate branches under bone 5, so the right arm's turns do not
            // change the left arm's input.
            CalcAvatarIKChainTransforms(leftArmChain);

            // Adjust Avatar hand direction
            CalcAvatarHandDirection();

            // Adjust Avatar hand roll angle - setForearmTwist = true
            CalcAvatarHandRollangle(true);

            // Adjust Avatar hand direction
            CalcAvatarHandDirection();

            // Adjust Avatar hand roll angle - setForearmTwist = false
            CalcAvatarHandRollangle(false);

            // Adjust Avatar hand direction
            CalcAvatarHandDirection();

            // Adjust Avatar hand roll angle - setForearmTwist = false
            CalcAvatarHandRollangle(false);

            // Do Avatar IK
            CalcAvatarIKChainTransforms(rightIndexFingerChain);
            // The hand steps above alternate direction and roll three times. The first roll moves
            // the twist into the arm bones and resets the hand bone, so the later rounds refit the
            // hand itself before the fingers are aimed.
            CalcAvatarIKChainTransforms(rightMiddleFingerChain);
            CalcAvatarIKChainTransforms(rightRingFingerChain);
            CalcAvatarIKChainTransforms(rightSmallFingerChain);
            CalcAvatarIKChainTransforms(rightThumbChain);

            // Left fingers sit only under bone 33, so running them after the right fingers does
            // not change their result.
            CalcAvatarIKChainTransforms(leftIndexFingerChain);
            CalcAvatarIKChainTransforms(leftMiddleFingerChain);
            CalcAvatarIKChainTransforms(leftRingFingerChain);
            CalcAvatarIKChainTransforms(leftSmallFingerChain);
            CalcAvatarIKChainTransforms(leftThumbChain);
        }

        /// <summary>
        /// Maps a point given at avatar scale in the renderer's skin space onto the drawn avatar.
        /// The point is divided by avatar_scale, carried by the bone's absBones matrix, then scaled
        /// and offset exactly as draw's world matrix does before modelTransform. With avatar_scale
        /// 40, v = (40,0,0) becomes (1,0,0) before the bone transform. modelTransform is not
        /// applied, and results follow absBones only as of the last update.
        /// </summary>
        public Vector3 TransformFromSkinspace(Vector3 v, int boneIndex)
        {
            v *= 1f / avatar_scale;
            return Vector3.Transform(v, absBones[boneIndex] * Matrix.CreateScale(avatar_scale) * Matrix.CreateTranslation(avatar_offset));
        }

        /// <summary>
        /// Given a Model instance and its animation state, calculate the relative avatar bone transforms
        /// for this instance
        /// </summary>
        /// <param name="model"></param>
        /// <param name="modelAnimationState"></param>
        public bool updateFromAnimationData(Model model, ModelAnimationState modelAnimationState)
        {
            for (int i = 0; i < bones.Count; i++)
                bones[i] = Matrix.Identity;

            if (renderer.State != AvatarRendererState.Ready)
                return false;

            // The first ready call caches and accumulates the renderer's bind pose; later calls
            // reuse it.
            if (initialized == false)
            {
                IList<Matrix> bindPose = renderer.BindPose;
                // Copies as many entries as the renderer supplies into the 71-entry array.
                for (int i = 0; i < bindPose.Count; i++)
                    relativeBindposeTransform[i] = bindPose[i];

                absoluteBindposeTransform[0] = relativeBindposeTransform[0];
                for (int i = 1; i < bones.Count; i++)
                {
                    // Same forward pass as CalcAbsAvatarBoneTransforms, but without scale or
                    // offset.
                    absoluteBindposeTransform[i] = relativeBindposeTransform[i] * absoluteBindposeTransform[parentBones[i]];
                }
            }
            initialized = true;

            // Every frame starts the IK from the plain bind pose, not from the last frame's
            // result.
            for (int i = 0; i < relativeBoneTransform.Length; i++)
            {
                relativeBoneTransform[i] = Matrix.Identity;
                absoluteBoneTransform[i] = Matrix.Identity;
            }

            // Without a mapping, bones stays at identity and only the bind pose reaches absBones.
            if (model.modelStruct.avatarBoneMapping != null)
            {
                // Play with an in game avatar
                if (model.modelStruct.modelId != 26)
                {
                    // Scale follows height: Height 1.76 gives 44 / 1.76 = 25.
                    avatar_offset = new Vector3(0, -40f, -4f);
                    avatar_scale = 44f / description.Height;

                    // Calculate absolute positions using scale, bindpos and avatar_offset
                    CalcAbsAvatarBoneTransforms();

                    // Do IK. Adjust all bone positions to match animated bone position.
                    IKAdjustAvatarBoneTransforms(model, modelAnimationState);

                    // Position the avatar appropriate.
                    relativeBoneTransform[0] = relativeBoneTransform[0] * Matrix.CreateTranslation(new Vector3(0, 0, -1));
                    // After the IK, the root is shifted 1 unit back in z and bones 12 and 16 one
                    // unit forward. The shifts are post-multiplied, so each applies after the
                    // bone's rotation. absoluteBoneTransform is not recomputed for them, so the
                    // gold wireframe lines do not show these shifts.
                    relativeBoneTransform[12] = relativeBoneTransform[12] * Matrix.CreateTranslation(new Vector3(0, 0, 1));
                    relativeBoneTransform[16] = relativeBoneTransform[16] * Matrix.CreateTranslation(new Vector3(0, 0, 1));

                    // set bones array
                    for (int i = 0; i < bones.Count; i++)
                    {
                        // In this branch, bones is exactly the IK result plus the shifts above.
                        bones[i] = relativeBoneTransform[i];
                    }
                }
                //Play with the avatar in the character customization screen
                else
                {
                    // Height 1.6 gives 64 / 1.6 = 40; because Height is a float, this is a float
                    // division.
                    avatar_offset = new Vector3(0, -32f, 0);
                    avatar_scale = 64 / description.Height;

                    // Apply the animation rotation to each bone, since there is no IK
                    for (int i = 0; i < model.modelStruct.avatarBoneMapping.Length; i++)
                    {
                        // bones was reset to identity, so each mapped bone receives the
                        // animation's relative matrix. If two source bones map to one avatar bone,
                        // their matrices are multiplied in source order.
                        if (model.modelStruct.avatarBoneMapping[i] != -1)
                            bones[model.modelStruct.avatarBoneMapping[i]] = modelAnimationState.relativeBoneTransform[i] * bones[model.modelStruct.avatarBoneMapping[i]];
                    }

                    // Calculate absolute positions using scale, bindpos and avatar_offset
                    CalcAbsAvatarBoneTransforms();
                }
            }

            // Each bone's matrix is applied before the renderer's bind pose in row-vector order.
            // Each result is then chained onto its parent's, again relying on parent indices below
            // child indices.
            IList<Matrix> skinBindPose = renderer.BindPose;
            for (int i = 0; i < absBones.Count; i++)
                absBones[i] = bones[i] * skinBindPose[i];

            // correct each transform so that the current bone
            // becomes the parent bone, and the parent bone becomes
            // the grandparent bone...(but we are not using the hierarchy)
            for (int i = 1; i < bones.Count; i++)
                absBones[i] = absBones[i] * absBones[parentBones[i]];

            return true;
        }


        /// <summary>
        /// Renders the avatar using bones from the last update, a face expression picked from the
        /// flags and lighting derived from lightColor. Nothing is drawn before the first successful
        /// updateFromAnimationData.
        /// </summary>
        public void draw(ref Matrix modelTransform, Camera camera, Vector3 lightColor, Vector3 lightDirection, bool eyeBlink, bool isHit)
        {
            if (initialized == false)
                return;
            try
            {
                // All features return to neutral on each call, so a blink or hit lasts only while
                // its flag stays true.
                expression.LeftEye = AvatarEye.Neutral;
                expression.RightEye = AvatarEye.Neutral;
                expression.LeftEyebrow = AvatarEyebrow.Neutral;
                expression.RightEyebrow = AvatarEyebrow.Neutral;
                expression.Mouth = AvatarMouth.Neutral;


                if (eyeBlink)
                {
                    expression.LeftEye = AvatarEye.Blink;
                    expression.RightEye = AvatarEye.Blink;
                }
                // The hit expression is applied after the blink and replaces its eyes, so a hit
                // wins when both flags are set.
                if (isHit)
                {
                    expression.LeftEye = AvatarEye.Angry;
                    expression.RightEye = AvatarEye.Angry;
                    expression.LeftEyebrow = AvatarEyebrow.Angry;
                    expression.RightEyebrow = AvatarEyebrow.Angry;
                    expression.Mouth = AvatarMouth.Angry;
                }

                // Ambient and directional light split lightColor 40/60, so together they add up to
                // the full color.
                renderer.AmbientLightColor = lightColor * 0.4f;
                renderer.LightColor = lightColor * 0.6f;
                renderer.LightDirection = lightDirection;
                // Uses the same scale and offset as TransformFromSkinspace, followed by the
                // caller's model transform.
                renderer.World = Matrix.CreateScale(avatar_scale) * Matrix.CreateTranslation(avatar_offset) * modelTransform;
                renderer.View = camera.view;
                renderer.Projection = camera.projection;
                renderer.Draw(bones, expression);
            }
            catch (Exception ex)
            {
                // Any exception from setting renderer state or drawing ends here and is not
                // rethrown, so a failed call simply draws nothing more this frame.
                ex = ex;
            }
        }
    }
}
