/*
 * Saves the recorded network data of the last game as a replay file. The entry is selectable only
 * when no game is running and the recorder holds data. Selecting shows the async wait dialog and
 * opens the storage device selector. The selector's callback writes the recorder's contents to a
 * new file in the replay container, named after the last host and the current time, and then sets
 * the wait dialog's target to the replays menu.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Storage;

namespace SelroBex
{
    public class MenuEntrySaveReplay : MenuEntryBase
    {
        private string saveReplayString = "Save Last Game";

        public MenuEntrySaveReplay(float x, float y, float w, float h, Menu menu)
            : base(x, y, w, h, true, true, true, menu)
        {
        }

        public override void menuActivated()
        {
            update(0);
            base.menuActivated();
        }

        public override void update(int ms)
        {
            //only selectable if a game was recorded and none is running
            selectable = !GameApp.gameRunning && GameClient.recorderWriter.getPosition() > 0;
            base.update(ms);
        }

        public override void selectPressed()
        {
            // The wait menu is fetched first so that the error path below can point it back to the
            // replays menu.
            MenuWaitForAsyncResult waitMenu = (MenuWaitForAsyncResult)menu.getMenu(GameApp.MENU_ID_ASYNC_DIALOG);
            // Returns before changing menu when the guide is already showing.
            if (Guide.IsVisible)
            {
                return;
            }
            menu.changeMenu(GameApp.MENU_ID_ASYNC_DIALOG);
            try
            {
                StorageDevice.BeginShowSelector(storageDeviceSelected, null);
            }
            catch (Exception e)
            {
                menu.showMessageBoxError("Unable to select storage device: " + e.Message);
                // If the selector fails to open, its callback never runs, so this path sets the
                // wait dialog's target itself.
                waitMenu.targetMenuId = TConfiguration.MENUID_REPLAYS;
            }
        }

        private void storageDeviceSelected(IAsyncResult result)
        {
            MenuWaitForAsyncResult waitMenu = (MenuWaitForAsyncResult)menu.getMenu(GameApp.MENU_ID_ASYNC_DIALOG);
            try
            {
                StorageDevice device = StorageDevice.EndShowSelector(result);
                // A null device means the player cancelled the selector, and nothing is written.
                if (device != null && !device.IsConnected)
                {
                    menu.showMessageBoxError("Selected storage device is not available");
                }
                else if (device != null)
                {
                    //write the recorded network data as a file named after the host and the time
                    string fileName = GameClient.last_host_name + " " + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss");
                    using (StorageContainer container = MenuEntryGameReplay.openContainer(device))
                    using (Stream stream = container.CreateFile(fileName))
                    {
                        GameClient.recorderWriter.CopyTo(stream);
                    }
                }
            }
            catch (Exception e)
            {
                menu.showMessageBoxError("Unable to save replay: " + e.Message);
            }
            waitMenu.targetMenuId = TConfiguration.MENUID_REPLAYS;
        }

        public override void drawText(float opacity, SpriteBatch spriteBatch)
        {
            Color c = getSelectSwitchColor(opacity);
            drawString(saveReplayString, c, spriteBatch);
        }
    }
}
