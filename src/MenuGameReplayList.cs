/*
 * A replay browser menu. It pairs replay file names with their storage devices and shows three
 * replay slots, each built with an index and a reference to this frame, together with Back and
 * hints for the A, Y and X buttons. A replay list can be handed over at any time through
 * setGameReplayListAsync; the next menuActivated or update call replaces the displayed list with
 * it. The shared replayListOffset is reset whenever it falls outside that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Storage;

namespace SelroBex
{
    /// <summary>
    /// Identifies one replay by its file name and the storage device the file is on.
    /// </summary>
    public class GameReplayListItem 
    {
        public string filename;
        public StorageDevice storageDevice;

        public GameReplayListItem(string filename, StorageDevice storageDevice)
        {
            this.filename = filename;
            this.storageDevice = storageDevice;
        }
    }

    public class MenuGameReplayList : MenuFrame
    {
        /// <summary>
        /// Index into replayInfoList, kept below its count by update and reset to 0 on activation.
        /// </summary>
        public int replayListOffset;
        /// <summary>
        /// A list waiting to be adopted; null means nothing is pending.
        /// </summary>
        public List<GameReplayListItem> wantedReplayInfoList;
        public List<GameReplayListItem> replayInfoList;

        private Menu iMenu = null;

        public MenuGameReplayList(Menu menu)
            : base()
        {
            addMenuEntry(new MenuEntryStaticString(0.2f, 0.2f, 0.6f, 0.15f, "Game Replays", MenuEntryBase.MENU_ENTRY_HIGHLIGHT_COLOR, menu));
            addMenuEntry(new MenuEntryGameReplay(0.2f, 0.35f, 0.6f, 0.1f, 0, this, menu));
            addMenuEntry(new MenuEntryGameReplay(0.2f, 0.45f, 0.6f, 0.1f, 1, this, menu));
            addMenuEntry(new MenuEntryGameReplay(0.2f, 0.55f, 0.6f, 0.1f, 2, this, menu));
            addMenuEntry(new MenuEntryChangeMenu(0.2f, 0.65f, 0.6f, 0.1f, "Back", TConfiguration.MENUID_REPLAYS, menu));
            addMenuEntry(new MenuEntryNonselectable(0.2f, 0.75f, 0.6f, 0.1f, menu));
            addMenuEntry(new MenuEntryNonselectable(0.2f, 0.85f, 0.6f, 0.1f, menu));
            addMenuEntry(new MenuEntryStaticLabel(0.225f, 0.775f, 0.2f, 0.05f, ResInterfaceTexture.buttonATexture,
                ResInterfaceTexture.menuControllerButtonARectangle, "View", menu));
            addMenuEntry(new MenuEntryStaticLabel(0.4f, 0.775f, 0.2f, 0.05f, 20,
                ResInterfaceTexture.menuControllerButtonYRectangle, "Rename", menu));
            addMenuEntry(new MenuEntryStaticLabel(0.6f, 0.775f, 0.2f, 0.05f, ResInterfaceTexture.buttonXTexture,
                ResInterfaceTexture.menuControllerButtonXRectangle, "Delete", menu));


            // Starts empty so that update can read Count before any list arrives.
            replayInfoList = new List<GameReplayListItem>();
            iMenu = menu;
        }

        public override void menuActivated()
        {
            replayListOffset = 0;
            if (wantedReplayInfoList != null)
            {
                // On activation, the pending list is copied into a new list rather than used
                // directly.
                replayInfoList = new List<GameReplayListItem>();
                replayInfoList.AddRange(wantedReplayInfoList);
                wantedReplayInfoList = null;
            }
            base.menuActivated();
        }

        public void setGameReplayListAsync(List<GameReplayListItem> list)
        {
            // Only stores the list; it is swapped in during the next menuActivated or update.
            wantedReplayInfoList = list;
        }

        public override void update(int ms, MenuButtons menuButtons)
        {
            if (menuButtons.backPressed)
            {
                iMenu.changeMenu(TConfiguration.MENUID_REPLAYS);
            }

            // Here the pending list is taken over by reference, unlike the copy made in
            // menuActivated.
            if (wantedReplayInfoList != null)
            {
                replayInfoList = wantedReplayInfoList;
                wantedReplayInfoList = null;
            }

            // Runs after the swap, so the offset is checked against the new list. With an empty
            // list, 0 <= offset always holds and the offset returns to 0.
            if (replayInfoList.Count <= replayListOffset)
                replayListOffset = 0;

            base.update(ms, menuButtons);
        }
    }
}
