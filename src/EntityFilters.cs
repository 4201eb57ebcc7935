namespace SelroBex
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Xna.Framework;

    /**
     * This class helps us calculate an entities position vector, asynchronously,
     * from the main thread, etc. It helps to speed up a lot of important calculations,
     * AI, projectiles, etc.
     */
    class AsyncCalcEntityHelper
    {
        private static bool doExit = false;
        private static List<Entity> asyncCalcEntities = new List<Entity>();

        public static void Init()
        {
            // The thread runs until Terminate(). Terminate only sets doExit, so a pass already
            // running finishes first.
            System.Threading.Thread asyncCalcThread = new System.Threading.Thread(AsyncCalcThread);
            asyncCalcThread.Name = "AsyncCalcThread" + DateTime.Now.ToShortTimeString();
            asyncCalcThread.Start();
        }

        public static void Terminate()
        {
            doExit = true;
        }

        private static void AsyncCalcThread()
        {
            int[] procAffinity = new int[] { Common.PROCESSOR_CLIENT_ASYNC_CALC_THREAD };
            // Pins the worker to the hardware thread given by
            // Common.PROCESSOR_CLIENT_ASYNC_CALC_THREAD.
            System.Threading.Thread.CurrentThread.SetProcessorAffinity(procAffinity);

            while (!doExit)
            {
                int currentTick = Environment.TickCount;

                System.Threading.Monitor.Enter(asyncCalcEntities);

                for (int entityNum = 0; entityNum < asyncCalcEntities.Count; ++entityNum)
                {
                    if ((asyncCalcEntities[entityNum].flags & Entity.Flag.NEED_CALC_ASYNC) != 0)
                    {
                        // Check to make sure time has passed since our last calculation
                        int deltaTicks = currentTick - asyncCalcEntities[entityNum].previousAsyncCalculationTicks;

                        // Entities already calculated in this TickCount value are skipped. Int
                        // subtraction also keeps the delta correct across a TickCount wrap.
                        if (deltaTicks > 0)
                        {
                            // If we need immediate update (NO_FILTER), OR
                            //    Our difference is greater than 10ms, which is orders of mag more accurate than a 16-30ms server tick +  network delay
                            if ((deltaTicks > 10) || ((asyncCalcEntities[entityNum].flags & Entity.Flag.EF_ASYNC_CALCULATED) == 0))
                            {
                                // Be careful!!!
                                Entity e = asyncCalcEntities[entityNum];
                                // The lock is dropped around the calculation so a slow entity does
                                // not block AddEntity/RemoveEntity. The list may change meanwhile,
                                // which is why the entity is held in e rather than re-read by
                                // index.
                                System.Threading.Monitor.Exit(asyncCalcEntities);
                                try
                                {
                                    e.asyncCalculation(deltaTicks);
                                    e.previousAsyncCalculationTicks = currentTick;
                                    // Timestamp and flag are set only on success. An entity that
                                    // throws keeps its old tick and is retried on the next pass.
                                    e.flags |= Entity.Flag.EF_ASYNC_CALCULATED;
                                }
                                catch (Exception)
                                {
                                    // NOTE: we need to allow our servers to run
                                    //       even if some of the entities
                                    //       generate an exception
                                }
                                e = null;
                                System.Threading.Monitor.Enter(asyncCalcEntities);
                            }
                        }
                    }
                }

                System.Threading.Monitor.Exit(asyncCalcEntities);

                // Yields between passes so the loop does not spin a core at full load.
                System.Threading.Thread.Sleep(1);
            }
        }

        public static void AddEntity(Entity entity)
        {
            // to prevent data race between thread and main program
            System.Threading.Monitor.Enter(asyncCalcEntities);

            // Duplicates are ignored, so an entity is calculated at most once per pass.
            if (asyncCalcEntities.Contains(entity))
            {
                System.Threading.Monitor.Exit(asyncCalcEntities);
                return;
            }

            asyncCalcEntities.Add(entity);

            System.Threading.Monitor.Exit(asyncCalcEntities);
        }

        public static void RemoveEntity(Entity entity)
        {
            // to prevent data race between thread and main program
            System.Threading.Monitor.Enter(asyncCalcEntities);

            if (!asyncCalcEntities.Contains(entity))
            {
                System.Threading.Monitor.Exit(asyncCalcEntities);
                return;
            }

            asyncCalcEntities.Remove(entity);

            System.Threading.Monitor.Exit(asyncCalcEntities);
        }

        public static void Clear()
        {
            // To prevent data race between thread and main program
            System.Threading.Monitor.Enter(asyncCalcEntities);
            asyncCalcEntities.Clear();
            System.Threading.Monitor.Exit(asyncCalcEntities);
        }
    }


    /*
     * Various delegates for checking the type of an entity
     */
    public class EntityOfTypePlayer
    {
        /// <summary>
        /// These predicates return false for an entity that matches and true to reject it, as
        /// EntityAll shows.
        /// </summary>
        public static bool OfType(Entity e)
        {
            if ((e as EntityPlayer) != null)
                return false;
            return true;
        }
    }

    public class EntityOfTypePlayerSpawn
    {
        public static bool OfType(Entity e)
        {
            if ((e as EntityPlayerSpawn) != null)
                return false;
            return true;
        }
    }

    public class EntityIsNull
    {
        public static bool IsNull(Entity e)
        {
            if (e != null)
                return false;
            return true;
        }
    }

    // accepts everything
    public class EntityAll
    {
        public static bool Any(Entity e)
        {
            return false;
        }
    }

    public class EntityFlagMatch
    {
        /// <summary>
        /// Shared static filter state. It must be set before FlagMatch is used, and with 0 every
        /// entity is rejected.
        /// </summary>
        public static int flags = 0;

        public static bool FlagMatch(Entity e)
        {
            if ((e.flags & EntityFlagMatch.flags) != 0)
                return false;
            return true;
        }
    }

    class LocationDistanceCompare : Comparer<Entity>
    {
        private Vector3 referencePosition;

        public LocationDistanceCompare(Vector3 referencePosition)
        {
            this.referencePosition = referencePosition;
        }

        public override int Compare(Entity a, Entity b)
        {
            if (a == b)
                return 0;

            // Squared lengths give the same ordering as distances without a square root. Nearest
            // sorts first, and ties return 0.
            if ((a.location.getPosition() - referencePosition).LengthSquared() < (b.location.getPosition() - referencePosition).LengthSquared())
                return -1;
            else if ((a.location.getPosition() - referencePosition).LengthSquared() > (b.location.getPosition() - referencePosition).LengthSquared())
                return 1;
            return 0;
        }
    }
}
