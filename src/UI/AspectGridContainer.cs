/*
 * Arranges the visible Control children in a row-major grid of equal cells that keep an aspect
 * ratio, and sets its own minimum size so its parent gives it room for them. Each property setter
 * stores its value and queues a sort. On the sort notification, SortChildren takes the cell size
 * from the side the scale mode fixes, fits each child into its cell, and writes the length the
 * other side needs into RectMinSize.
 */
using System;
using System.Collections.Generic;
using ColorMatch.Util;
using Godot;

namespace ColorMatch.UI
{
    /// <summary>
    /// A grid of a fixed number of columns whose cells keep an aspect ratio (width / height): with
    /// WidthSetsHeight the container's width is shared among the columns and the rows take the height
    /// they need; with HeightSetsWidth the container's height is shared among the rows and the columns
    /// take the width they need.
    /// </summary>
    public class AspectGridContainer : Container
    {
        private int columns = 1;
        private int hSeparation;
        private int vSeparation;
        private AspectScaleMode scaleMode = AspectScaleMode.WidthSetsHeight;
        private float aspectRatio = 1f;

        public int Columns
        {
            // Like every setter here, this queues a sort, so the new value takes effect at the
            // next sort notification.
            get => columns;
            set
            {
                columns = value;
                QueueSort();
            }
        }

        public int HSeparation
        {
            get => hSeparation;
            set
            {
                hSeparation = value;
                QueueSort();
            }
        }

        public int VSeparation
        {
            get => vSeparation;
            set
            {
                vSeparation = value;
                QueueSort();
            }
        }

        public AspectScaleMode ScaleMode
        {
            get => scaleMode;
            set
            {
                scaleMode = value;
                QueueSort();
            }
        }

        public float AspectRatio
        {
            get => aspectRatio;
            set
            {
                aspectRatio = value;
                QueueSort();
            }
        }

        public override void _Notification(int what)
        {
            if (what == NotificationSortChildren)
            {
                SortChildren();
            }
        }

        private void SortChildren()
        {
            var children = new List<Control>();
            foreach (var child in GetChildren())
            {
                if (child is Control control && control.Visible)
                {
                    children.Add(control);
                }
            }

            // Rows round up: 7 children in 3 columns take 3 rows, and the last row holds one
            // child.
            var rows = (children.Count + columns - 1) / columns;
            var usedColumns = Math.Min(children.Count, columns);

            Vector2 cellSize;
            if (scaleMode == AspectScaleMode.WidthSetsHeight)
            {
                // The width is shared among all columns, even when fewer children fill them. For
                // example, width 320, 3 columns and separation 10 give (320 - 20) / 3 = 100 per
                // cell, and aspect 2 then gives height 50.
                var cellWidth = (RectSize.x - (columns - 1) * hSeparation) / columns;
                cellSize = new Vector2(cellWidth, cellWidth / aspectRatio);
            }
            else
            {
                // With no children there are no rows, so the cell size is 0 instead of a division
                // by zero.
                var cellHeight = rows > 0 ? (RectSize.y - (rows - 1) * vSeparation) / rows : 0;
                cellSize = new Vector2(cellHeight * aspectRatio, cellHeight);
            }

            for (var i = 0; i < children.Count; i++)
            {
                // Child i goes to column i % columns and row i / columns; each step is one cell
                // plus its separation.
                var position = new Vector2((i % columns) * (cellSize.x + hSeparation), (i / columns) * (cellSize.y + vSeparation));
                FitChildInRect(children[i], new Rect2(position, cellSize));
            }

            // Take the room the cells need along the side they set
            if (scaleMode == AspectScaleMode.WidthSetsHeight)
            {
                // For example, 2 rows of height 50 with separation 10 need 110; the minimum width
                // is left as it is.
                var height = rows > 0 ? rows * cellSize.y + (rows - 1) * vSeparation : 0;
                if (RectMinSize.y != height)
                {
                    RectMinSize = new Vector2(RectMinSize.x, height);
                }
            }
            else
            {
                // This uses usedColumns, not columns, so a single short row asks only for the
                // width of the cells it has.
                var width = usedColumns > 0 ? usedColumns * cellSize.x + (usedColumns - 1) * hSeparation : 0;
                if (RectMinSize.x != width)
                {
                    RectMinSize = new Vector2(width, RectMinSize.y);
                }
            }
        }
    }
}
