/*
 * Base for input sources that drive one EntityPlayer through setInput(ms). The target starts as
 * null until setControlledPlayer assigns it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using SelroBex;

namespace SelroBex
{
    public abstract class PlayerInput
    {
        protected EntityPlayer controlledPlayer;

        public abstract void setInput(int ms);

        public PlayerInput()
        {
            controlledPlayer = null;
        }

        public void setControlledPlayer(EntityPlayer playerToControl)
        {
            this.controlledPlayer = playerToControl;
        }
    }
}
