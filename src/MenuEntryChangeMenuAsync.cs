#region Using Statements
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
#endregion

using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;

namespace SelroBex
{
    /// <summary>
    /// Menu entry that switches to the wait menu and starts an async search. The callback then sets
    /// waitMenu.targetMenuId to choose the next menu, or a fallback menu on failure.
    /// </summary>
    public class MenuEntryChangeMenuAsync : MenuEntryBase
    {
        private string text;
        private int targetMenuId;

        public MenuEntryChangeMenuAsync(float x, float y, float w, float h, string t, int tmid, Menu m)
            : base(x, y, w, h, true, true, true, m)
        {
            text = t;
            targetMenuId = tmid;
        }

        public override void selectPressed()
        {
            // Only these two target ids start anything. Selecting an entry with any other id does
            // nothing.
            switch (targetMenuId)
            {
                case (int)Menu.MENUIDS.MULTIPLAYER_JOIN_GAME_LIST:
                    FindNetworkSessionsStart();
                    break;
                case (int)Menu.MENUIDS.REPLAY_LIST:
                    ListReplaysStart();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Starts searching for available network sessions 
        /// </summary>
        public void FindNetworkSessionsStart()
        {
            // The wait menu is fetched before switching to it, so every error path below can still
            // set where it goes next.
            MenuWaitForAsyncResult waitMenu = (MenuWaitForAsyncResult)menu.getMenu((int)Menu.MENUIDS.WAIT_FOR_ASYNC_RESULT);
            //go to wait menu
            menu.changeMenu((int)Menu.MENUIDS.WAIT_FOR_ASYNC_RESULT);
            // A failure here leaves the player on the wait menu. Setting its target to the main
            // menu lets them leave it.
            try
            {
                //get index of gamer
                int i = TConfiguration.getControllingGamerIndex();
                // -1 means there is no controlling gamer. No search is started and the wait menu
                // goes back to the main menu.
                if (i == -1)
                {
                    //should be impossible to sign off while starting a new sync cycle, handle error
                    menu.showMessageBoxError("Gamer signing off not expected");
                    waitMenu.targetMenuId = (int)Menu.MENUIDS.MENU_MAIN;
                    return;
                }
                //construct list of signed in gamers
                List<SignedInGamer> signedInGamers = new List<SignedInGamer>();
                //add gamer
                signedInGamers.Add(Gamer.SignedInGamers[i]);
                //asynchronously open search for system link connections
                if (TConfiguration.gameType == TConfiguration.GAME_TYPE_MULTIPLAYER_SYSTEM_LINK)
                {
                    // System link searches pass no property filter. Both branches finish in
                    // findGamesEnded.
                    NetworkSession.BeginFind(NetworkSessionType.SystemLink, signedInGamers, null, findGamesEnded, null);
                }
                else
                {
                    // An empty property set matches any session. The region property is filled in
                    // only when a specific region is chosen.
                    NetworkSessionProperties properties = new NetworkSessionProperties();
                    // Searching by region requires gamertag.
                    if (TConfiguration.multiplayerFilterRegion != TConfiguration.MULTIPLAYER_FILTER_REGION_ANY)
                    {
                        //change property so that regions are compared
                        properties[TConfiguration.PROPERTY_INDEX_FOR_REGION_FILTER] = TConfiguration.multiplayerFilterRegion;
                    }
                    //asynchronously open search for global network connections
                    NetworkSession.BeginFind(NetworkSessionType.PlayerMatch, signedInGamers, properties, findGamesEnded, null);
                }
            }
            catch (Exception e)
            {
                menu.showMessageBoxError("Unable to search for games: " + e.Message);
                waitMenu.targetMenuId = (int)Menu.MENUIDS.MENU_MAIN;
            }
        }

        /// <summary>
        /// Callback method for asynchronously finding network connections
        /// </summary>
        /// <param name="result">Status informatin about async operation</param>
        public void findGamesEnded(IAsyncResult result)
        {
            // Results are collected in a local list, so a failed EndFind leaves the join list menu
            // with its previous entries.
            List<GameInfoListItem> li = new List<GameInfoListItem>();
            AvailableNetworkSessionCollection sessions = null;
            MenuWaitForAsyncResult waitMenu = (MenuWaitForAsyncResult)menu.getMenu((int)Menu.MENUIDS.WAIT_FOR_ASYNC_RESULT);
            try
            {
                //find end up search and get results
                sessions = NetworkSession.EndFind(result);
                //go through all sessions
                for (int i = 0; i < sessions.Count; i++)
                {
                    //create a list entry with the name of owner of the game and a hook to the session
                    li.Add(new GameInfoListItem(sessions[i].HostGamertag, sessions[i]));
                }
            }
            catch (Exception e)
            {
                menu.showMessageBoxError("Unable to search for games: " + e.Message);
                waitMenu.targetMenuId = (int)Menu.MENUIDS.MENU_MAIN;
                return;
            }
            //store available games in the gamejoinlist menu
            MenuGameJoinList ml = (MenuGameJoinList)menu.getMenu((int)Menu.MENUIDS.MULTIPLAYER_JOIN_GAME_LIST);
            // The list is stored before the target changes, so the join menu already has its
            // entries when the wait menu moves on.
            ml.setGameInfoListAsync(li);
            //go to next menu
            waitMenu.targetMenuId = (int)Menu.MENUIDS.MULTIPLAYER_JOIN_GAME_LIST;
        }

        /// <summary>
        /// Show device selector for listing stored replays
        /// </summary>
        private void ListReplaysStart()
        {
            // Replay listing failures fall back to MULTIPLAYER_GAME_ONLINE, not the main menu as
            // in the session search.
            MenuWaitForAsyncResult waitMenu = (MenuWaitForAsyncResult)menu.getMenu((int)Menu.MENUIDS.WAIT_FOR_ASYNC_RESULT);
            //do nothing if Guide is visible
            if (Guide.IsVisible)
            {
                // The storage selector cannot be shown while the Guide is open. Returning before
                // changeMenu keeps the current menu.
                return;
            }
            //go to wait menu
            menu.changeMenu((int)Menu.MENUIDS.WAIT_FOR_ASYNC_RESULT);
            try
            {
                //show the storage device selector
                StorageDevice.BeginShowSelector(storageDeviceSelected, null);
            }
            catch (Exception e)
            {
                menu.showMessageBoxError("Unable to select storage device: " + e.Message);
                waitMenu.targetMenuId = (int)Menu.MENUIDS.MULTIPLAYER_GAME_ONLINE;
            }
        }

        /// <summary>
        /// Handler for storage device
        /// </summary>
        /// <param name="result"></param>
        private void storageDeviceSelected(IAsyncResult result)
        {
            MenuWaitForAsyncResult waitMenu = (MenuWaitForAsyncResult)menu.getMenu((int)Menu.MENUIDS.WAIT_FOR_ASYNC_RESULT);
            try
            {
                //find out which storage device was selected
                StorageDevice device = StorageDevice.EndShowSelector(result);
                // No device was returned. Go back without a message.
                if (device == null)
                {
                    //should not happen, handle gracefully
                    waitMenu.targetMenuId = (int)Menu.MENUIDS.MULTIPLAYER_GAME_ONLINE;
                    return;
                }
                //check if device is ready
                if (!device.IsConnected)
                {
                    menu.showMessageBoxError("Selected storage device is not available");
                    waitMenu.targetMenuId = (int)Menu.MENUIDS.MULTIPLAYER_GAME_ONLINE;
                    return;
                }
                //open the replay container
                device.BeginOpenContainer("Avatar Arena Action Replays", storageContainerOpened, device);
            }
            catch (Exception e)
            {
                menu.showMessageBoxError("Unable to select storage device: " + e.Message);
                waitMenu.targetMenuId = (int)Menu.MENUIDS.MULTIPLAYER_GAME_ONLINE;
            }
        }

        /// <summary>
        /// Handler for storage container
        /// </summary>
        /// <param name="result"></param>
        public void storageContainerOpened(IAsyncResult result)
        {
            MenuWaitForAsyncResult waitMenu = (MenuWaitForAsyncResult)menu.getMenu((int)Menu.MENUIDS.WAIT_FOR_ASYNC_RESULT);
            //construct replay list
            List<GameReplayListItem> li = new List<GameReplayListItem>();
            // Declared outside the try so the catch can dispose a container that was opened before
            // an error.
            StorageContainer container = null;
            try
            {
                //get storage device
                StorageDevice device = result.AsyncState as StorageDevice;
                //end opening storage container
                container = device.EndOpenContainer(result);
                //get file list
                String[] fileNames = container.GetFileNames("*");
                //close storage container
                container.Dispose();
                //create list of available replays
                for (int i = 0; i < fileNames.Length; i++)
                {
                    // The container is already closed here. Each item keeps only the file name and
                    // device, so later actions reopen the container.
                    li.Add(new GameReplayListItem(fileNames[i], device));
                }
                //store replay list in replay list menu
                MenuGameReplayList mr = (MenuGameReplayList)menu.getMenu((int)Menu.MENUIDS.REPLAY_LIST);
                // Same order as for sessions: fill the list first, then change the wait menu
                // target.
                mr.setGameReplayListAsync(li);
                //go to next menu
                waitMenu.targetMenuId = (int)Menu.MENUIDS.REPLAY_LIST;
            }
            catch (Exception e)
            {
                //close storage container
                if (container != null)
                {
                    container.Dispose();
                }
                menu.showMessageBoxError("Unable to list replays: " + e.Message);
                waitMenu.targetMenuId = (int)Menu.MENUIDS.MULTIPLAYER_GAME_ONLINE;
            }
        }

        public override void drawText(float opacity, SpriteBatch spriteBatch)
        {
            //get current color
            Color c = getSelectSwitchColor(opacity);
            drawString(text, c, spriteBatch);
        }

    }
}
