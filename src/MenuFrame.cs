/*
 * Holds the ordered entries of one menu page and tracks which one is selected. selectNextEntry and
 * selectPreviousEntry step around the list with wraparound, skip entries whose selectable flag is
 * false, and call deselected and selected on the old and new entry. update routes button presses
 * to the selected entry, moves the selection when the entry does not consume up or down, then
 * ticks every entry. draw and drawText pass through to all entries in list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;

// Base class for a menus frames; i.e. the pages from which you can select between something

namespace SelroBex
{
    public class MenuFrame
    {
        List<MenuEntryBase> menuEntry;
        /// <summary>
        /// Index into menuEntry, or -1 when nothing is selected.
        /// </summary>
        int selectedMenuEntry = -1;

        public MenuFrame()
        {
            menuEntry = new List<MenuEntryBase>();
        }

        public void addMenuEntry(MenuEntryBase me)
        {
            menuEntry.Add(me);
        }


        /// <summary>
        /// With no selection the search starts at offset 0, so entry 0 itself can be picked;
        /// otherwise it starts at offset 1. For example, with four entries, selection at 3 and
        /// entry 0 selectable, (3 + 1) % 4 selects 0.
        /// </summary>
        public void selectNextEntry()
        {
            int next;
            int from;

            from = selectedMenuEntry;
            if (from == -1)
            {
                from = 0;
            }
            if (selectedMenuEntry == -1)
            {
                for (next = 0; next < menuEntry.Count; next++)
                {
                    if (menuEntry[(from + next) % menuEntry.Count].selectable)
                    {
                        break;
                    }
                }                
            }
            else
            {
                for (next = 1; next < menuEntry.Count; next++)
                {
                    if (menuEntry[(from + next) % menuEntry.Count].selectable)
                    {
                        break;
                    }
                }
            }

            // When no other selectable entry exists, the selection stays. An empty list also exits
            // here: the loop never runs and next equals Count 0, so the modulo below never divides
            // by zero.
            if (next == menuEntry.Count)
            {
                return;
            }

            // The callbacks fire only when the index actually changes.
            if (selectedMenuEntry != ((from + next) % menuEntry.Count))
            {
                if (selectedMenuEntry != -1)
                {
                    menuEntry[selectedMenuEntry].deselected();
                }
                
                selectedMenuEntry = (from + next) % menuEntry.Count;

                menuEntry[selectedMenuEntry].selected();
            }
        }


        public void selectPreviousEntry()
        {
            int next;
            int from;

            from = selectedMenuEntry;
            if (from == -1)
            {
                from = 0;
            }
            if (selectedMenuEntry == -1)
            {
                for (next = 0; next < menuEntry.Count; next++)
                {
                    // Adding Count before subtracting keeps the index non-negative: from 0 with
                    // next 1 in a four-entry list gives (0 + 4 - 1) % 4 = 3.
                    if (menuEntry[(from + menuEntry.Count - next) % menuEntry.Count].selectable)
                    {
                        break;
                    }
                }
            }
            else
            {
                for (next = 1; next < menuEntry.Count; next++)
                {
                    if (menuEntry[(from + menuEntry.Count - next) % menuEntry.Count].selectable)
                    {
                        break;
                    }
                }
            }

            if (next == menuEntry.Count)
            {
                return;
            }

            if (selectedMenuEntry != ((from + menuEntry.Count - next) % menuEntry.Count))
            {
                if (selectedMenuEntry != -1)
                {
                    menuEntry[selectedMenuEntry].deselected();
                }
                
                selectedMenuEntry = ((from + menuEntry.Count - next) % menuEntry.Count);

                menuEntry[selectedMenuEntry].selected();
            }
        }

        /// <summary>
        /// Resets every entry, clears the selection, then selects the first selectable entry.
        /// </summary>
        public virtual void menuActivated()
        {
            for (int i = 0; i < menuEntry.Count; ++i)
            {
                menuEntry[i].menuActivated();
            }

            selectedMenuEntry = -1;

            selectNextEntry();
        }

        public virtual void update(int ms, MenuButtons menuButtons)
        {
            // Up and down are offered to the selected entry first; only when it returns false does
            // the frame move the selection.
            if (menuButtons.upPressed)
            {
                if (selectedMenuEntry != -1)
                {
                    if (menuEntry[selectedMenuEntry].upPressed())
                    {
                    }
                    else
                    {
                        selectPreviousEntry();
                    }
                }
                else
                {
                    selectPreviousEntry();
                }
            }

            if (menuButtons.downPressed)
            {
                if (selectedMenuEntry != -1)
                {
                    if (menuEntry[selectedMenuEntry].downPressed())
                    {
                    }
                    else
                    {
                        selectNextEntry();
                    }
                }
                else
                {
                    selectNextEntry();
                }
            }

            if (menuButtons.leftPressed)
            {
                if (selectedMenuEntry != -1)
                {
                    menuEntry[selectedMenuEntry].leftPressed();
                }
            }
            if (menuButtons.rightPressed)
            {
                if (selectedMenuEntry != -1)
                {
                    menuEntry[selectedMenuEntry].rightPressed();
                }
            }

            // If the selected entry became unselectable, for instance in the handlers above, the
            // selection moves back to the previous selectable entry.
            if (selectedMenuEntry != -1)
            {
                if (menuEntry[selectedMenuEntry].selectable == false)
                {
                    selectPreviousEntry();
                }
            }

            // Select, alt1 and alt2 go only to the selected entry and come after navigation, so
            // they act on the entry selected in this same update.
            if (selectedMenuEntry != -1)
            {
                if (menuButtons.selectPressed)
                {
                    menuEntry[selectedMenuEntry].selectPressed();
                }
            }

            if (selectedMenuEntry != -1)
            {
                if (menuButtons.alt1Pressed)
                {
                    menuEntry[selectedMenuEntry].alt1Pressed();
                }
            }
            if (selectedMenuEntry != -1)
            {
                if (menuButtons.alt2Pressed)
                {
                    menuEntry[selectedMenuEntry].alt2Pressed();
                }
            }

            // Every entry is ticked, including unselected ones, so their selection state keeps
            // advancing after deselection.
            for (int i = 0; i < menuEntry.Count; ++i)
            {
                menuEntry[i].update(ms);
            }
        }

        /// <summary>
        /// Draws backgrounds only; text goes through drawText, so a caller can draw all backgrounds
        /// before any text.
        /// </summary>
        public void draw(float opacity, SpriteBatch spriteBatch)
        {
            for (int i = 0; i < menuEntry.Count; ++i)
            {
                menuEntry[i].draw(opacity, spriteBatch);
            }
        }


        public void drawText(float opacity, SpriteBatch spriteBatch)
        {
            for (int i = 0; i < menuEntry.Count; ++i)
            {
                menuEntry[i].drawText(opacity, spriteBatch);
            }
        }
    }
}
