/*
 * Loads the map named by TConfiguration.mapToPlay at construction and hands it out. Dispose frees
 * the map, then clears AsyncCalcEntityHelper and MapLocation.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace SelroBex
{
    public class Game
    {
        private MapRes iMapRes;

        public Game()
        {   
            iMapRes = MapRes.load(TConfiguration.mapToPlay);
        }

        public void Dispose()
        {
            iMapRes.Dispose();
            AsyncCalcEntityHelper.Clear();
            MapLocation.Clear();
        }

        public MapRes GetMap()
        {
            return iMapRes;
        }
    }
}
