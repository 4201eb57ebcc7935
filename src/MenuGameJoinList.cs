/*
 * Shows network session search results. GameInfoListItem pairs a display name with an
 * AvailableNetworkSession, and the frame holds three result entries, each given slot 0, 1 or 2 and
 * a reference to this frame. setGameInfoListAsync only parks a new list in wantedGameInfoList.
 * menuActivated then copies it into a fresh list, or update adopts it directly on its next pass.
 * gameListOffset goes back to 0 on activation and when the list shrinks below it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace SelroBex
{
    public struct GameInfoListItem
    {
        public string name;
        public Microsoft.Xna.Framework.Net.AvailableNetworkSession availableNetworkSession;


        public GameInfoListItem(string gameName, Microsoft.Xna.Framework.Net.AvailableNetworkSession networkSession)
        {
            name = gameName;
            availableNetworkSession = networkSession;
            
        }
    }
    
    public class MenuGameJoinList : MenuFrame
    {


        public int gameListOffset;
        public List<GameInfoListItem> wantedGameInfoList;
        public List<GameInfoListItem> gameInfoList;

        Menu iMenu;

        public MenuGameJoinList(Menu menu)
            : base()
        {
            addMenuEntry(new MenuEntryStaticString(0.2f, 0.2f, 0.6f, 0.15f, "Search Results", MenuEntryBase.MENU_ENTRY_HIGHLIGHT_COLOR, menu));

            addMenuEntry(new MenuEntryMultiplayerGame(0.2f, 0.35f, 0.6f, 0.1f, 0, this, menu));
            addMenuEntry(new MenuEntryMultiplayerGame(0.2f, 0.45f, 0.6f, 0.1f, 1, this, menu));
            addMenuEntry(new MenuEntryMultiplayerGame(0.2f, 0.55f, 0.6f, 0.1f, 2, this, menu));

            addMenuEntry(new MenuEntryChangeMenu(0.2f, 0.65f, 0.6f, 0.1f, "Back", TConfiguration.MENUID_JOINGAMESEARCH, menu));
            addMenuEntry(new MenuEntryNonselectable(0.2f, 0.75f, 0.6f, 0.1f, menu));
            addMenuEntry(new MenuEntryNonselectable(0.2f, 0.85f, 0.6f, 0.1f, menu));
            addMenuEntry(new MenuEntryNonselectable(0.2f, 0.95f, 0.6f, 0.1f, menu));
            // The list starts empty so the Count check in update has a list to read before any
            // results arrive.
            gameInfoList = new List<GameInfoListItem>();

            iMenu = menu;
        }

        public override void menuActivated()
        {
            gameListOffset = 0;
            if (wantedGameInfoList != null)
            {
                // On activation the pending list is copied into a new list, so later changes to
                // the caller's list object do not reach gameInfoList.
                gameInfoList = new List<GameInfoListItem>();
                gameInfoList.AddRange(wantedGameInfoList);
                wantedGameInfoList = null;
            }
            
            base.menuActivated();
        }

        /// <summary>
        /// This only stores the reference; gameInfoList is replaced later, in menuActivated or
        /// update.
        /// </summary>
        public void setGameInfoListAsync(System.Collections.Generic.List<GameInfoListItem> list)
        {
            wantedGameInfoList = list;
        }

        public override void update(int ms, MenuButtons menuButtons)
        {
            if (menuButtons.backPressed == true)
            {
                iMenu.changeMenu(TConfiguration.MENUID_JOINGAMESEARCH);
            }

            if (wantedGameInfoList != null)
            {
                // Unlike menuActivated, update adopts the pending list by reference instead of
                // copying it.
                gameInfoList = wantedGameInfoList;
                wantedGameInfoList = null;
            }

            // The reset happens only when the offset is strictly greater than Count, so 3 items
            // with an offset of 3 keep the offset at 3.
            if (gameInfoList.Count < gameListOffset)
            {
                gameListOffset = 0;
            }
            
            base.update(ms, menuButtons);
        }

        
    }
}
