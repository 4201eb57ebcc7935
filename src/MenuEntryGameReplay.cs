/*
 * Drives one row of the replay list menu. The row shows the replay at the parent menu's scroll
 * offset plus the row's own fixed offset, and lets the player view, delete or rename it. Replays
 * are files in a storage container that is opened synchronously from the replay's storage device.
 * Viewing reads the whole file and starts a game from it. Deleting and renaming change the
 * container and then give the parent menu a newly built file list. Renaming goes through the
 * asynchronous on-screen keyboard and finishes in renameEnded, and any failure is reported in an
 * error message box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Storage;

namespace SelroBex
{
    public class MenuEntryGameReplay : MenuEntryBase
    {
        /// <summary>
        /// This row's position within the visible page, added to the parent's scroll offset.
        /// </summary>
        private int replayOffset;
        private MenuGameReplayList parentReplayListMenu;

        public MenuEntryGameReplay(float x, float y, float w, float h, int offset, MenuGameReplayList parentMenuFrame, Menu menu)
            : base(x, y, w, h, true, false, true, menu)
        {
            this.replayOffset = offset;
            this.parentReplayListMenu = parentMenuFrame;
        }

        public static StorageContainer openContainer(StorageDevice device)
        {
            // Blocks the calling thread until the container is open. Each caller disposes the
            // returned container.
            IAsyncResult result = device.BeginOpenContainer(Common.replay_container_name, null, null);
            result.AsyncWaitHandle.WaitOne();
            return device.EndOpenContainer(result);
        }

        private GameReplayListItem getReplay()
        {
            // Example: scroll offset 3 with row offset 1 reads list item 4. Past the end of the
            // list the row is empty and null is returned.
            int index = parentReplayListMenu.replayListOffset + replayOffset;
            if (index < parentReplayListMenu.replayInfoList.Count)
            {
                return parentReplayListMenu.replayInfoList[index];
            }
            return null;
        }

        private void refreshList(StorageContainer container, StorageDevice device)
        {
            List<GameReplayListItem> li = new List<GameReplayListItem>();
            // Every file in the container is taken as a replay.
            foreach (string fileName in container.GetFileNames("*"))
            {
                li.Add(new GameReplayListItem(fileName, device));
            }
            // The list is rebuilt from the container after each delete or rename, so the menu
            // shows the files as they now exist.
            parentReplayListMenu.setGameReplayListAsync(li);
        }

        public override void menuActivated()
        {
            // Runs update once so that selectable is correct before the base activation runs.
            update(0);
            base.menuActivated();
        }

        public override void update(int ms)
        {
            // Rows past the end of the list cannot be selected.
            selectable = getReplay() != null;
            base.update(ms);
        }

        public override void leftPressed()
        {
            // Left and right page by three rows. Left stops at offset 0, and right moves only if
            // the new offset still points at a replay. For example, with 7 replays the reachable
            // offsets are 0, 3 and 6.
            if ((parentReplayListMenu.replayListOffset - 3) >= 0)
            {
                parentReplayListMenu.replayListOffset -= 3;
            }
        }

        public override void rightPressed()
        {
            if ((parentReplayListMenu.replayListOffset + 3) < parentReplayListMenu.replayInfoList.Count)
            {
                parentReplayListMenu.replayListOffset += 3;
            }
        }

        // view
        public override void selectPressed()
        {
            GameReplayListItem replay = getReplay();
            if (replay == null)
            {
                return;
            }
            byte[] replayData;
            try
            {
                using (StorageContainer container = openContainer(replay.storageDevice))
                using (Stream stream = container.OpenFile(replay.filename, FileMode.Open))
                {
                    // The whole file is read into memory before the container closes, because the
                    // game starts only after the using blocks end.
                    replayData = new BinaryReader(stream).ReadBytes((int)stream.Length);
                }
            }
            catch (Exception e)
            {
                menu.showMessageBoxError("Unable to load replay: " + e.Message);
                return;
            }
            // Reached only when loading succeeded; on a read error the earlier return leaves the
            // menu where it is.
            GameApp.startGame(null, replayData);
            menu.changeMenu(4);
        }

        // delete
        public override void alt1Pressed()
        {
            GameReplayListItem replay = getReplay();
            if (replay == null)
            {
                return;
            }
            try
            {
                using (StorageContainer container = openContainer(replay.storageDevice))
                {
                    container.DeleteFile(replay.filename);
                    // The list is rebuilt while the container is still open, because refreshList
                    // reads its file names.
                    refreshList(container, replay.storageDevice);
                }
            }
            catch (Exception e)
            {
                menu.showMessageBoxError("Unable to delete replay: " + e.Message);
            }
        }

        // rename
        public override void alt2Pressed()
        {
            GameReplayListItem replay = getReplay();
            // The keyboard input cannot be shown while a guide screen is already visible, so the
            // press is ignored then.
            if (replay == null || Guide.IsVisible)
            {
                return;
            }
            try
            {
                // The replay is passed as the async state, so renameEnded works on the item chosen
                // now even if the list scrolls in the meantime. The current file name is the
                // default text.
                Guide.BeginShowKeyboardInput((PlayerIndex)TConfiguration.controllingPlayerGamePadIndex, "Rename Replay",
                    "Enter the new name of the replay", replay.filename, renameEnded, replay);
            }
            catch (Exception e)
            {
                menu.showMessageBoxError("Unable to rename replay: " + e.Message);
            }
        }

        private void renameEnded(IAsyncResult result)
        {
            GameReplayListItem replay = (GameReplayListItem)result.AsyncState;
            try
            {
                string name = Guide.EndShowKeyboardInput(result);
                // EndShowKeyboardInput returns null when the player cancels. A cancel, an empty
                // name or an unchanged name ends the rename without touching storage.
                if (String.IsNullOrEmpty(name) || name == replay.filename)
                {
                    return;
                }
                using (StorageContainer container = openContainer(replay.storageDevice))
                {
                    // Renaming is a copy followed by a delete, and the streams are closed before
                    // the old file is deleted. If the copy throws, the old file is not deleted.
                    using (Stream from = container.OpenFile(replay.filename, FileMode.Open))
                    using (Stream to = container.CreateFile(name))
                    {
                        from.CopyTo(to);
                    }
                    container.DeleteFile(replay.filename);
                    refreshList(container, replay.storageDevice);
                }
            }
            catch (Exception e)
            {
                menu.showMessageBoxError("Unable to rename replay: " + e.Message);
            }
        }

        public override void drawText(float opacity, SpriteBatch spriteBatch)
        {
            Color textColor = getSelectSwitchColor(opacity);
            GameReplayListItem replay = getReplay();
            if (replay == null)
            {
                drawString("<no replay>", textColor, spriteBatch);
                return;
            }
            // The left tenth of the row shows the position in the list counted from 1, such as "5
            // of 12", and the file name fills the remaining width.
            float numberWidth = 0.1f;
            drawString((parentReplayListMenu.replayListOffset + replayOffset + 1) + " of " + parentReplayListMenu.replayInfoList.Count,
                textColor, spriteBatch, position, new Vector2(numberWidth, size.Y));
            drawString(replay.filename, textColor, spriteBatch, new Vector2(position.X + numberWidth, position.Y), new Vector2(size.X - numberWidth, size.Y));
        }
    }
}
