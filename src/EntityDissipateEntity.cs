/*
 * Breaks a player into a cloud of particles in the player's colour. create seeds positions and
 * speeds directly, using one of three sources. It uses the avatar model's bones if there is one,
 * otherwise a skinned model's animated bones, otherwise random points inside the model's bounding
 * box. It copies the caller's transformation. Over the 2048 ms life, the first half holds the
 * particles still while they shrink and fade. The second half lets them drift at point size 8
 * while the fade continues.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Audio;

namespace SelroBex
{
    public class EntityDissipateEntity : EntityParticle
    {
        const int PARTICLE_LIFETIME = 2048;
        const int NUM_PARTICLES = 512;
        const float PARTICLE_SPEED = 64;
        /// <summary>
        /// Starting point size; calcParticleFrame shrinks it to 8 over the first half of the life.
        /// </summary>
        const float POINT_SIZE = 16;

        /// <summary>
        /// One generator shared by all instances of this class.
        /// </summary>
        static RandomHelper create_random = new RandomHelper();

        int lifetime;
        /// <summary>
        /// Colour as 0xRRGGBB in the low 24 bits; calcParticleFrame ORs an alpha byte above it.
        /// </summary>
        int baseColor;
        Vector3 baseColorVec;

        public static void create(EntityPlayer dissipatingEntity, ref Matrix transformation, int baseColor)
        {
            int i, j;

            EntityDissipateEntity particle = new EntityDissipateEntity();
            particle.location = MapLocation.create(dissipatingEntity.location, particle);
            particle.location.attach();
            particle.angle = dissipatingEntity.angle;
            particle.lifetime = PARTICLE_LIFETIME;
            particle.baseColor = baseColor;
            // Splits the 24-bit colour into 0–1 floats: 0x336699 becomes (0.2, 0.4, 0.6).
            particle.baseColorVec = new Vector3(((baseColor >> 16) & 0xff) / 255.0f, ((baseColor >> 8) & 0xff) / 255.0f,
                    (baseColor & 0xff) / 255.0f);
            if (dissipatingEntity.avatarModel != null)
            {
                int n = 0;
                // Starts at bone 2, so bones 0 and 1 never get a segment, and stops once n reaches
                // NUM_PARTICLES.
                for (i = 2; i < dissipatingEntity.avatarModel.absBones.Count && n < NUM_PARTICLES; i++)
                {
                    // Bones with no parent (-1) have no segment to fill.
                    if (AvatarModel.parentBones[i] != -1)
                    {
                        Vector3 bone1 = dissipatingEntity.avatarModel.TransformFromSkinspace(new Vector3(0, 0, 0), AvatarModel.parentBones[i]);
                        Vector3 bone2 = dissipatingEntity.avatarModel.TransformFromSkinspace(new Vector3(0, 0, 0), i);
                        // Integer length of the bone segment, so there is about one particle per
                        // unit. A segment 5.7 long gets 5 particles at fractions 0, 0.2, 0.4, 0.6
                        // and 0.8, and one shorter than 1 gets none.
                        int count = (int)(bone2 - bone1).Length();
                        for (j = 0; j < count; j++)
                        {
                            particle.particles.particlePosition[n] = bone1 + (bone2 - bone1) * ((float)(j) / (float)(count));
                            // Jitter is only positive, in [0, 2) on each axis.
                            particle.particles.particlePosition[n].X += create_random.randF(2); /* [0..2) */
                            particle.particles.particlePosition[n].Y += create_random.randF(2); /* [0..2) */
                            particle.particles.particlePosition[n].Z += create_random.randF(2); /* [0..2) */
                            // Each axis speed is in [-32, 32) units per second.
                            particle.particles.particleSpeed[n] = new Vector3((create_random.randF(1) - .5f) * PARTICLE_SPEED, (create_random.randF(1) - .5f) * PARTICLE_SPEED, (create_random.randF(1) - .5f) * PARTICLE_SPEED);
                            n++;
                            if (n == NUM_PARTICLES)
                            {
                                // Leaves only the inner loop; the outer loop's n < NUM_PARTICLES
                                // test then ends the bone walk.
                                break;
                            }
                        }
                    }
                }
                // Only the first n slots hold seeded particles.
                particle.particles.numParticles = n;
            }
            else if (dissipatingEntity.model.isSkinned && dissipatingEntity.modelAnimationState != null)
            {
                List<Vector3> bones = new List<Vector3>();
                Matrix boneTransform;
                boneTransform = Matrix.Identity;
                for (i = 0; i < dissipatingEntity.model.xnaModel.Bones.Count; i++)
                {
                    // Skips bones with no parent and bones whose parent is bone 0. Each remaining
                    // bone adds two entries, its parent's position then its own, so the list holds
                    // pairs.
                    if (dissipatingEntity.model.xnaModel.Bones[i].Parent != null && dissipatingEntity.model.xnaModel.Bones[i].Parent.Index != 0)
                    {
                        boneTransform = dissipatingEntity.modelAnimationState.absoluteBoneTransform[dissipatingEntity.model.xnaModel.Bones[i].Parent.Index];
                        // Applies the model's offset and then its scale after the animated bone
                        // transform, before taking the translation.
                        boneTransform *= Matrix.CreateTranslation(dissipatingEntity.model.modelStruct.offset) * Matrix.CreateScale(dissipatingEntity.model.modelStruct.scale);
                        bones.Add(boneTransform.Translation);
                        boneTransform = dissipatingEntity.modelAnimationState.absoluteBoneTransform[i];
                        boneTransform *= Matrix.CreateTranslation(dissipatingEntity.model.modelStruct.offset) * Matrix.CreateScale(dissipatingEntity.model.modelStruct.scale);

                        bones.Add(boneTransform.Translation);
                    }
                }
                int n = 0;
                // Steps by 2 to take each parent–child pair added above.
                for (i = 0; i < bones.Count; i += 2)
                {
                    int count = (int)(bones[i + 1] - bones[i]).Length();
                    // Same one-particle-per-unit fill as the avatar branch, with jitter in [0, 4)
                    // and speeds in [-32, 32).
                    for (j = 0; j < count; j++)
                    {
                        particle.particles.particlePosition[n] = bones[i] + (bones[i + 1] - bones[i]) * ((float)(j) / (float)(count));
                        particle.particles.particlePosition[n].X += create_random.randF(4); /* [0..4) */
                        particle.particles.particlePosition[n].Y += create_random.randF(4); /* [0..4) */
                        particle.particles.particlePosition[n].Z += create_random.randF(4); /* [0..4) */
                        particle.particles.particleSpeed[n] = new Vector3((create_random.randF(1) - .5f) * PARTICLE_SPEED,
                            (create_random.randF(1) - .5f) * PARTICLE_SPEED,
                            (create_random.randF(1) - .5f) * PARTICLE_SPEED);
                        n++;
                    }
                }
                particle.particles.numParticles = n;
            }
            else
            {
                // Each axis count is the extent*2/16, that is the extent/8, truncated to an
                // integer, and the three counts are multiplied. A 32×64×32 box gives 4·8·4 = 128
                // particles. An axis under 8 units gives 0 and so no particles at all.
                int numParticles = (int)(
                        (dissipatingEntity.model.bbox.max.X - dissipatingEntity.model.bbox.min.X) * 2.0f / POINT_SIZE) * (int)(
                        (dissipatingEntity.model.bbox.max.Y - dissipatingEntity.model.bbox.min.Y) * 2.0f / POINT_SIZE) * (int)(
                        (dissipatingEntity.model.bbox.max.Z - dissipatingEntity.model.bbox.min.Z) * 2.0f / POINT_SIZE);
                if (numParticles > 1024)
                {
                    numParticles = 1024;
                }
                particle.particles.numParticles = numParticles;
                for (i = 0; i < particle.particles.numParticles; i++)
                {
                    particle.particles.particlePosition[i] = new Vector3(0, 0, 0);
                    // Uniform random points inside the model's bounding box, with speeds in [-64,
                    // 64) per axis.
                    particle.particles.particlePosition[i].X = dissipatingEntity.model.bbox.min.X + create_random.randF(dissipatingEntity.model.bbox.max.X - dissipatingEntity.model.bbox.min.X);
                    particle.particles.particlePosition[i].Y = dissipatingEntity.model.bbox.min.Y + create_random.randF(dissipatingEntity.model.bbox.max.Y - dissipatingEntity.model.bbox.min.Y);
                    particle.particles.particlePosition[i].Z = dissipatingEntity.model.bbox.min.Z + create_random.randF(dissipatingEntity.model.bbox.max.Z - dissipatingEntity.model.bbox.min.Z);
                    particle.particles.particleSpeed[i].X = (create_random.randF(2) - 1) * PARTICLE_SPEED;
                    particle.particles.particleSpeed[i].Y = (create_random.randF(2) - 1) * PARTICLE_SPEED;
                    particle.particles.particleSpeed[i].Z = (create_random.randF(2) - 1) * PARTICLE_SPEED;
                }
            }

            // Takes the caller's transformation rather than building one from the location and
            // angle.
            particle.currentTransformation = transformation;
            particle.flags |= XC_FLAG_NO_NET_FRAMES;
        }


        private EntityDissipateEntity() :
            base(NUM_PARTICLES, POINT_SIZE, EntityParticle.ParticleTextureImageDefines.DOT, EntityParticle.ShaderTechniques.PARTICLE_ALPHA_AMBIEN)
        {
        }


        public override int predictFrame(int ms) /* Needs mutex protection */ /* Data members needed: flags, lifetime, XC_FLAG_TIME_REMOVED */
        {
            lifetime -= ms;
            if (lifetime < 0)
            {
                return EntityDefines.REMOVE_ENTITY;
            }
            return EntityDefines.STAY_ENTITY;
        }


        /// <summary>
        /// Left empty because create already fills positions and speeds for every branch.
        /// </summary>
        public override void initParticles()
        {
        }


        /// <summary>
        /// deteriorationFactor falls from 1 to 0 with the remaining life and sets both alpha and
        /// size. At 1536 ms left it is 0.75, giving alpha 191 and point size 12, with the particles
        /// still. Below 1024 ms the size stays at 8 and the particles move.
        /// </summary>
        public override void calcParticleFrame(int ms) /* Needs mutex protection */
        {
            int i, color;

            float seconds = 0.001f * ms;
            float deteriorationFactor = lifetime / (float)(PARTICLE_LIFETIME);

            if (lifetime >= PARTICLE_LIFETIME / 2)
            {
                particles.pointSize = POINT_SIZE * deteriorationFactor;
                color = baseColor | ((int)(deteriorationFactor * 255) << 24);

                for (i = 0; i < NUM_PARTICLES; i++)
                {
                    particles.particleColor[i] = color;

                }
            }
            else
            {
                particles.pointSize = 8;
                color = baseColor | ((int)(deteriorationFactor * 255) << 24);

                for (i = 0; i < NUM_PARTICLES; i++)
                {
                    particles.particlePosition[i] += particles.particleSpeed[i] * seconds;
                    particles.particleColor[i] = color;

                }
            }
            particles.setData();
        }
    }
}
