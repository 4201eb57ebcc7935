/*
 * Two multiplayer menu entries. MenuEntryMultiplayerGame shows one slot of the parent join list:
 * its slot is the parent's shared gameListOffset plus its own fixed offset. It rebuilds its cached
 * text when that slot changes or service-quality data arrives, and pages the shared offset three
 * at a time. On select it starts an asynchronous join whose callback starts the game and sets
 * where the wait dialog goes next. MenuEntryMultiplayerRegion steps
 * TConfiguration.multiplayerFilterRegion through a fixed list of region names. It is selectable
 * only for multiplayer game types, unless it was built for the config screen.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.GamerServices;


namespace SelroBex
{
    public class MenuEntryMultiplayerGame : MenuEntryBase
    {
        /// <summary>
        /// Index shown at the last update. -1 forces the next update to refresh.
        /// </summary>
        private int previousGameIndex;
        /// <summary>
        /// This entry's fixed position, added to the parent's gameListOffset, which every entry of
        /// the list shares.
        /// </summary>
        private int gameOffset;
        private MenuGameJoinList parentJoinListMenu;

        /// <summary>
        /// Display values cached by updateInfoStrings. null or -1 means there is nothing to draw.
        /// </summary>
        private string gameNameString;
        private int gameMapIndex;
        private bool hasQosString;
        private string additionalInfoString;
        private string gameNumberString;

        public MenuEntryMultiplayerGame(float x, float y, float w, float h, int offset, MenuGameJoinList parentMenuFrame, Menu menu) : base(x, y, w, h, true, false, true, menu)
        {
            this.gameOffset = offset;
            this.parentJoinListMenu = parentMenuFrame;
        }

        /// <summary>
        /// Clears the cache, then fills it from the session at gameListOffset + gameOffset. An
        /// index past the end of the list shows "&lt;no game&gt;" instead.
        /// </summary>
        public void updateInfoStrings()
        {
            hasQosString = false;
            additionalInfoString = null;
            gameNameString = null;
            gameMapIndex = -1;
            gameNumberString = null;
            if (parentJoinListMenu.gameInfoList.Count > (parentJoinListMenu.gameListOffset + gameOffset))
            {
                // Numbering is one-based: for example, offset 3 and slot 1 give "5 of N".
                gameNumberString = (parentJoinListMenu.gameListOffset + gameOffset + 1) + " of " + parentJoinListMenu.gameInfoList.Count;
                AvailableNetworkSession session = parentJoinListMenu.gameInfoList[parentJoinListMenu.gameListOffset + gameOffset].availableNetworkSession;

                gameNameString = session.HostGamertag;
                // Property 0 is one-based, so subtracting 1 gives an index into
                // ResInterfaceTexture.mapIconRectangle.
                gameMapIndex = session.SessionProperties[0].Value - 1;
                // Capacity is open public slots plus open private slots plus current gamers. For
                // example, 2 + 1 + 3 = 6.
                int maxPlayers = session.OpenPublicGamerSlots + session.OpenPrivateGamerSlots + session.CurrentGamerCount;
                additionalInfoString = additionalInfoString + "Players " + session.CurrentGamerCount + " of " + maxPlayers;

                if (session.QualityOfService.IsAvailable == true)
                {
                    hasQosString = true;
                    this.additionalInfoString = this.additionalInfoString + " / Ping: " + session.QualityOfService.AverageRoundtripTime.TotalMilliseconds + "ms";

                    // Download need grows with capacity at 1024 bytes/s per player, and upload
                    // need is fixed at 3000. The rating is the highest multiple, 4x, 2x or 1x,
                    // that both directions exceed. For example, with 6 players, 4x download is
                    // 24576 and 4x upload is 12000, so 30000 down and 13000 up rates "excellent".
                    int maxDownload = 1024 * maxPlayers;
                    int maxUpload = 3000;
                    if((session.QualityOfService.BytesPerSecondDownstream > 4 * maxDownload) &&
                       (session.QualityOfService.BytesPerSecondUpstream > 4 * maxUpload))
                    {
                        additionalInfoString = additionalInfoString + " QOS: excellent";
                    }
                    else if ((session.QualityOfService.BytesPerSecondDownstream > 2 * maxDownload) &&
                       (session.QualityOfService.BytesPerSecondUpstream > 2 * maxUpload))
                    {
                        additionalInfoString = additionalInfoString + " QOS: good";
                    }
                    else if ((session.QualityOfService.BytesPerSecondDownstream > maxDownload) &&
                       (session.QualityOfService.BytesPerSecondUpstream > maxUpload))
                    {
                        additionalInfoString = additionalInfoString + " QOS: ok";
                    }
                    else
                    {
                        additionalInfoString = additionalInfoString + " QOS: congested";
                    }
                }
            }
            else
            {
                gameNumberString = "<no game>";
            }
        }

        /// <summary>
        /// Resetting previousGameIndex makes update refresh the strings even when the index has not
        /// moved.
        /// </summary>
        public override void menuActivated()
        {
            previousGameIndex = -1;
            update(0);
            base.menuActivated();
        }

        /// <summary>
        /// Refreshes when the index moved, which happens after paging from any sibling entry
        /// because the offset is shared. It refreshes once more when service-quality data appears
        /// for a session first listed without it. The entry is selectable only while its slot holds
        /// a session.
        /// </summary>
        public override void update(int ms)
        {
            int index = parentJoinListMenu.gameListOffset + gameOffset;
            if (index != previousGameIndex)
            {
                updateInfoStrings();
            }

            selectable = parentJoinListMenu.gameInfoList.Count > index;
            if (selectable)
            {
                AvailableNetworkSession session = parentJoinListMenu.gameInfoList[index].availableNetworkSession;
                if ((hasQosString == false) && (session.QualityOfService.IsAvailable == true))
                {
                    updateInfoStrings();
                }
            }

            previousGameIndex = index;
            base.update(ms);
        }

        /// <summary>
        /// Pages back three only if the offset stays non-negative: from 3 to 0, but not from 2.
        /// </summary>
        public override void leftPressed()
        {
            if ((parentJoinListMenu.gameListOffset - 3) >= 0)
            {
                parentJoinListMenu.gameListOffset -= 3;
                updateInfoStrings();
            }
        }

        /// <summary>
        /// Pages forward only if the new offset still starts inside the list. For example, with 7
        /// sessions the offset can go from 3 to 6, but not from 6 to 9.
        /// </summary>
        public override void rightPressed()
        {
            if ((parentJoinListMenu.gameListOffset + 3) < parentJoinListMenu.gameInfoList.Count)
            {
                parentJoinListMenu.gameListOffset += 3;
                updateInfoStrings();
            }
        }

        /// <summary>
        /// Switches to the async wait dialog before the join starts. The session is taken out
        /// before the list is cleared. If BeginJoin throws right away, an error is shown and the
        /// wait dialog is aimed at the main menu.
        /// </summary>
        public override void selectPressed()
        {
            MenuWaitForAsyncResult waitMenu = (MenuWaitForAsyncResult)this.menu.getMenu(GameApp.MENU_ID_ASYNC_DIALOG);
            if ((parentJoinListMenu.gameListOffset + gameOffset) < parentJoinListMenu.gameInfoList.Count)
            {
                this.menu.changeMenu(GameApp.MENU_ID_ASYNC_DIALOG);
                AvailableNetworkSession sessionTmp = parentJoinListMenu.gameInfoList[parentJoinListMenu.gameListOffset + gameOffset].availableNetworkSession;
                parentJoinListMenu.gameInfoList.Clear();
                try
                {
                    NetworkSession.BeginJoin(sessionTmp, joinGameResult, null);
                }
                catch (Exception e)
                {
                    this.menu.showMessageBoxError("Unable to join game: " + e.Message);
                    waitMenu.targetMenuId = GameApp.MENU_ID_MAIN;
                }
            }
        }

        /// <summary>
        /// Completion callback for BeginJoin. On success it starts the game with the joined session
        /// and aims the wait dialog at frame 4, MenuLoading. On failure it shows the error and aims
        /// the dialog at the main menu.
        /// </summary>
        public void joinGameResult(IAsyncResult result)
        {
            MenuWaitForAsyncResult waitMenu = (MenuWaitForAsyncResult)this.menu.getMenu(GameApp.MENU_ID_ASYNC_DIALOG);
            try
            {
                GameApp.startGame(NetworkSession.EndJoin(result), null);
            }
            catch (Exception e)
            {
                this.menu.showMessageBoxError("Unable to join game: " + e.Message);
                waitMenu.targetMenuId = GameApp.MENU_ID_MAIN;
                return;
            }
            waitMenu.targetMenuId = 4;
        }

        /// <summary>
        /// Only the "n of m" number is drawn in this text pass. The map icon, host name and player
        /// info are drawn in draw.
        /// </summary>
        public override void drawText(float opacity, SpriteBatch spriteBatch)
        {
            Color textColor = getSelectSwitchColor(opacity);
            float ratio = (float)Camera.iCamera.viewportWidth / (float)Camera.iCamera.viewportHeight;
            float offU = size.Y * 0.25f / ratio;
            float offV = size.Y * 0.12f;

            float numberPosX = position.X + offU;
            float numberWidth = 0.1f;
            float imgPosX = numberPosX + numberWidth + offU;
            float imgWidth = ((size.Y - 2.0f * offV) / ratio);
            float imgHeight = size.Y;
            float textPosX = imgPosX + imgWidth + offU;
            float textWidth = size.X - 2.0f * offU;
            float textHeight = 0.5f * size.Y;
            float textPosY = position.Y + offV;
            float textPosY2 = position.Y + 0.5f * size.Y;

            Vector2 drawPosition;

            textColor = getSelectSwitchColor(opacity);

            if (gameNumberString != null)
            {
                drawPosition = new Vector2(numberPosX, textPosY);
                this.drawString(gameNumberString, textColor, spriteBatch, drawPosition, new Vector2(numberWidth, size.Y - 2.0f * offV));
            }
        }

        /// <summary>
        /// Lays out the row from left to right: a number column 0.1 wide, a map icon, then two text
        /// lines for host name and info. Horizontal sizes are divided by the aspect ratio, so the
        /// icon is square on screen and the margins match the vertical ones.
        /// </summary>
        public override void draw(float opacity, SpriteBatch spriteBatch)
        {
            base.draw(opacity, spriteBatch);

            float ratio = (float)Camera.iCamera.viewportWidth / (float)Camera.iCamera.viewportHeight;
            float offU = size.Y * 0.25f / ratio;
            float offV = size.Y * 0.12f;

            float numberPosX = position.X + offU;
            float numberWidth = 0.1f;
            float imgPosX = numberPosX + numberWidth + offU;
            float imgWidth = ((size.Y - 2.0f * offV) / ratio);
            float imgHeight = size.Y - 2.0f * offV;
            float textPosX = imgPosX + imgWidth + offU;
            float textWidth = size.X - (textPosX - position.X) - offU;
            float textHeight = 0.5f * size.Y - offV;
            float textPosY = position.Y + offV;
            float textPosY2 = position.Y + 0.5f * size.Y;

            Vector2 drawPosition;
            Vector2 drawSize;

            Rectangle mapRectangle = new Rectangle();
            Color textColor;
            textColor = new Color(Color.White.R, Color.White.G, Color.White.B, opacity);


            if (gameMapIndex != -1)
            {
                drawPosition = new Vector2(imgPosX, textPosY);
                drawSize = new Vector2(imgWidth, imgHeight);
                createRectangle(drawPosition, drawSize, false, ref mapRectangle);

                Texture2D mapTexture = ResInterfaceTexture.getTexture(8);

                drawTex(mapTexture, ResInterfaceTexture.mapIconRectangle[gameMapIndex], mapRectangle, textColor, spriteBatch);
            }

            if (gameNameString != null)
            {
                drawPosition = new Vector2(textPosX, textPosY);
                drawSize = new Vector2(textWidth, textHeight);
                this.drawString(gameNameString, textColor, spriteBatch, drawPosition, drawSize);
            }

            if (additionalInfoString != null)
            {
                drawPosition = new Vector2(textPosX, textPosY2);
                drawSize = new Vector2(textWidth, textHeight);
                this.drawString(additionalInfoString, textColor, spriteBatch, drawPosition, drawSize);
            }
        }
    }

    /// <summary>
    /// When forConfig is true, the entry is selectable whatever the game type.
    /// </summary>
    public class MenuEntryMultiplayerRegion : MenuEntryBase
    {
        bool forConfig;

        private struct CountryInfo {
            public string name;
            public int id;
            public CountryInfo(string countryName, int countryId)
            {
                name = countryName;
                id = countryId;
            }
            public CountryInfo(string countryName)
            {
                name = countryName;
                id = 0;
            }
        }

        /// <summary>
        /// TConfiguration.multiplayerFilterRegion indexes this array, and index 0 reads "not
        /// specified". leftPressed and rightPressed keep the value within 0..6.
        /// </summary>
        private string[] regionString = {   "not specified",
                                            "Africa",
                                            "Asia",
                                            "Australia",
                                            "Europe",
                                            "North America",
                                            "South America"
                                        };
        private string limitToRegionString = "Region: ";


        public MenuEntryMultiplayerRegion(float x, float y, float w, float h, Menu menu, bool forConfig) : base(x, y, w, h, true, true, true, menu)
        {
            this.forConfig = forConfig;
            this.helpString = "When hosting a multiplayer game the region specified under options is reported to other gamers.\r\nWhen searching for games, specifing a region can be used to limit the search results to hosts reporting said region.";
        }

        public override void update(int ms)
        {
            selectable = TConfiguration.gameType == GameApp.type_mp_create || TConfiguration.gameType == GameApp.type_mp_connect;
            if (forConfig == true)
                selectable = true;
            base.update(ms);
        }

        /// <summary>
        /// Stops at 0 instead of wrapping around.
        /// </summary>
        public override void leftPressed()
        {
            TConfiguration.multiplayerFilterRegion--;
            if (TConfiguration.multiplayerFilterRegion < 0)
                TConfiguration.multiplayerFilterRegion = 0;
        }

        /// <summary>
        /// Stops at the last index, 6, instead of wrapping around.
        /// </summary>
        public override void rightPressed()
        {
            TConfiguration.multiplayerFilterRegion++;
            if (TConfiguration.multiplayerFilterRegion >= regionString.Length)
                TConfiguration.multiplayerFilterRegion = regionString.Length - 1;
        }

        public override void drawText(float opacity, SpriteBatch spriteBatch)
        {
            Color textColor = getSelectSwitchColor(opacity);
            string region = limitToRegionString + regionString[TConfiguration.multiplayerFilterRegion];
            this.drawString(region, textColor, spriteBatch);
        }

        /// <summary>
        /// Applies the same selectability rule as update when the menu is activated, so the entry
        /// is already correct before its first update.
        /// </summary>
        public override void menuActivated()
        {
            selectable = TConfiguration.gameType == GameApp.type_mp_create || TConfiguration.gameType == GameApp.type_mp_connect;

            if (forConfig == true)
                selectable = true;

            base.menuActivated();
        }
    }
}
