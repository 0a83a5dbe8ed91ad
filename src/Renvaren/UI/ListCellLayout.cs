/*
 * Maps list-cell frames drawn for a design size onto an actual size, then removes the overlaps
 * that resizing creates. Callers register each cell with AddCell and then call Layout. Layout maps
 * every design frame through its anchor flags and trims horizontally stretching cells that overlap
 * non-stretching ones. It then works through vertical groups of overlapping stretching cells,
 * building an overlap graph, extracting left-to-right chains and spacing each chain so the design
 * gaps return, with already settled cells acting as fixed walls. Per-cell state, the current
 * layout frame and a Resolved flag, lives on private Cell objects that are reused across Layout
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvaren.UI
{
    /// <summary>
    /// Keeps cells in two lists by anchor: cells anchored both left and right stretch with the
    /// width, and all others only move or stay put.
    /// </summary>
    public class ListCellLayout
    {
        /// <summary>
        /// Size the design frames are measured in; LayoutCell subtracts design right and bottom
        /// edges from these to get the margins it preserves.
        /// </summary>
        private double _designWidth;
        private double _designHeight;
        /// <summary>
        /// Cells lacking the Left or Right anchor or both; after LayoutCell their layout frames are
        /// never changed, so they act as obstacles.
        /// </summary>
        private readonly List<Cell> _fixedCells;
        /// <summary>
        /// Cells anchored both Left and Right; these are the only cells adjusted for overlaps.
        /// </summary>
        private readonly List<Cell> _flexibleCells;

        public ListCellLayout (double designWidth, double designHeight)
        {
            _designWidth = designWidth;
            _designHeight = designHeight;
            _fixedCells = new List<Cell>();
            _flexibleCells = new List<Cell>();
        }

        /// <summary>
        /// The frame is stored in design coordinates. The cell object becomes a key of the
        /// dictionary Layout returns, so adding the same object twice makes Layout throw when
        /// Dictionary.Add meets the duplicate.
        /// </summary>
        public void AddCell (object cell, double x, double y, double width, double height, ListCellAnchor anchor)
        {
            Cell c = new Cell(cell, new Rect(x, y, width, height), anchor);
            if (c.IsFlexible)
                _flexibleCells.Add(c);
            else
                _fixedCells.Add(c);
        }

        /// <summary>
        /// Returns a new dictionary from each registered object to its frame at the given size. It
        /// runs three passes: anchor mapping, trimming stretching cells against fixed ones, and
        /// ResolveConflicts. The Cell objects are updated too, and every call starts again from the
        /// design frames.
        /// </summary>
        public Dictionary<object, Rect> Layout (double width, double height)
        {
            Dictionary<object, Rect> layoutFrames = new Dictionary<object, Rect>();
            _fixedCells.ForEach(c =>
            {
                var rect = LayoutCell(c.Anchor, c.DesignFrame, width, height);
                layoutFrames.Add(c.BaseCell, rect);
                c.LayoutFrame = rect;
            });

            _flexibleCells.ForEach(c =>
            {
                var rect = LayoutCell(c.Anchor, c.DesignFrame, width, height);
                layoutFrames.Add(c.BaseCell, rect);
                c.LayoutFrame = rect;
                // Cleared on every run so a previous size's results do not make FixCells or
                // FixSegment treat a cell as already settled.
                c.Resolved = false;
            });

            // Example with design width 100: a stretching cell spans 0..60 and a left-anchored
            // fixed cell spans 70..90 on the same row. At width 200 the stretching cell becomes
            // 0..160 and overlaps. FixCells swaps the pair so the stretching cell is on the left
            // and cuts it back to 0..60, restoring the gap of 10. Several overlapping fixed cells
            // trim the same frame one after another.
            for (int i = 0; i < _flexibleCells.Count; i++)
            {
                var cell = _flexibleCells[i];
                for (int j = 0; j < _fixedCells.Count; j++)
                {
                    var fixedCell = _fixedCells[j];
                    // Strict test: cells that only touch at an edge are left alone.
                    if (cell.LayoutFrame.IntersectsWith(fixedCell.LayoutFrame))
                    {
                        Rect leftRect = fixedCell.LayoutFrame;
                        Rect rightRect = cell.LayoutFrame;
                        // Only the stretching cell's frame is written back; with one side not
                        // flexible, FixCells edits only the flexible side's frame.
                        FixCells(fixedCell, ref leftRect, cell, ref rightRect);
                        cell.LayoutFrame = rightRect;
                        layoutFrames[cell.BaseCell] = rightRect;
                    }
                }
            }

            ResolveConflicts(_flexibleCells, layoutFrames);
            return layoutFrames;
        }

        /// <summary>
        /// Sorts the list it receives, which is the shared _flexibleCells, by layout Top in place,
        /// because GetVerticalGroups depends on that order. With fewer than two cells nothing can
        /// overlap.
        /// </summary>
        private void ResolveConflicts(List<Cell> cells, Dictionary<object, Rect> frames)
        {
            if (cells.Count < 2)
                return;

            cells.Sort((a, b) => Math.Sign(a.LayoutFrame.Y - b.LayoutFrame.Y));
            var verticalGroups = GetVerticalGroups(cells);

            foreach (var group in verticalGroups)
                ResolveGroupConflicts(group, frames);
        }

        /// <summary>
        /// A cell starts a new group only when its Top lies below the lowest Bottom seen so far, so
        /// cells whose vertical ranges chain together stay together. A Top equal to that Bottom
        /// stays in the group. Example: ranges 0..20, 10..30, 25..40 and 50..60 give one group of
        /// three, and the lone last cell is dropped.
        /// </summary>
        private List<List<Cell>> GetVerticalGroups(List<Cell> cells)
        {
            List<List<Cell>> verticalGroups = new List<List<Cell>>();
            // Needs a non-empty list; ResolveConflicts ensures at least two cells.
            List<Cell> group = new List<Cell>() { cells[0] };
            var maxBottom = cells[0].LayoutFrame.Bottom;
            for (int i = 1; i < cells.Count; i++)
            {
                var cell = cells[i];
                if (cell.LayoutFrame.Top > maxBottom)
                {
                    if (group.Count > 1)
                        verticalGroups.Add(group);

                    group = new List<Cell>();
                }
                group.Add(cell);
                double b = cell.LayoutFrame.Bottom;
                if (b > maxBottom)
                    maxBottom = b;
            }
            if (group.Count > 1)
                verticalGroups.Add(group);

            return verticalGroups;
        }

        /// <summary>
        /// Chains are settled longest first, with ties broken by widest layout span first. Settled
        /// cells are marked Resolved, so a later chain sharing them treats them as walls in
        /// FixSegment, and a chain whose cells are all resolved is skipped.
        /// </summary>
        private void ResolveGroupConflicts(List<Cell> cells, Dictionary<object, Rect> frames)
        {
            if (cells.Count < 2)
                return;

            var graph = GenerateGraph(cells);
            var paths = GetPaths(cells, graph);
            paths.Sort((a, b) => b.Cells.Count == a.Cells.Count ? Math.Sign(b.Width - a.Width) : b.Cells.Count - a.Cells.Count);

            foreach (var pathCells in paths)
            {
                var path = pathCells.Cells;
                if (path.Count <= 1)
                    continue;

                if (path.All(c => c.Resolved))
                    continue;

                // FixSegment changes only the Cell objects; the loop below copies results into
                // frames.
                FixSegment(path);
                foreach (var cell in path)
                {
                    var frame = cell.LayoutFrame;
                    frames[cell.BaseCell] = frame;
                    cell.Resolved = true;
                    // Contained nodes have a design range inside this cell's and are pulled back
                    // inside its new frame, keeping their design insets. Example: parent design
                    // 0..100, child design 10..60, parent now 20..100. The left inset of 10 sets
                    // the child's minimum X to 30, and the width limit is 80 - 10 - 40 = 30.
                    var childNodes = graph[cell].Node.Contained;
                    if (childNodes == null)
                        continue;

                    var myFrame = cell.DesignFrame;
                    foreach (var node in childNodes)
                    {
                        var childFrame = node.Cell.LayoutFrame;
                        var childDesigFrame = node.Cell.DesignFrame;
                        double leftPadding = childDesigFrame.Left - myFrame.Left;
                        double leftBounds = frame.Left + leftPadding;
                        if (childFrame.Left < leftBounds)
                            childFrame.X = leftBounds;

                        double rightPadding = myFrame.Right - childDesigFrame.Right;
                        double availableHorizontalSpace = frame.Width - leftPadding - rightPadding;
                        if (childFrame.Width > availableHorizontalSpace)
                            childFrame.Width = availableHorizontalSpace;

                        // Rect is a struct, so the edited copy must be assigned back to both the
                        // property and the dictionary.
                        node.Cell.LayoutFrame = childFrame;
                        frames[node.Cell.BaseCell] = childFrame;
                    }
                }
            }
        }

        /// <summary>
        /// Returns every chain of two or more cells joined by Right links. Each path's Left is its
        /// first cell's layout left and its Right is its last cell's layout right. A cell with no
        /// Right neighbours forms a path on its own. Any other cell is prefixed to every cached
        /// path of each Right neighbour. Single-cell paths are cached for extension but not
        /// returned.
        /// </summary>
        private List<CellsPath> GetPaths(List<Cell> cells, Dictionary<Cell, CellEntry> graph)
        {
            List<CellsPath> allPaths = new List<CellsPath>();
            Dictionary<Cell, List<CellsPath>> cachedPaths = new Dictionary<Cell, List<CellsPath>>();
            // Sorts by descending design X, then descending design Right. A Right neighbour has a
            // design Left not below the cell's and a larger Right, so it comes first and its
            // cached paths exist when looked up.
            cells.Sort((a, b) =>
            {
                int comp = Math.Sign(
                    b.DesignFrame.X - a.DesignFrame.X);
                if (comp == 0)
                    comp = Math.Sign(b.DesignFrame.Right - a.DesignFrame.Right);

                return comp;
            });
            foreach (var cell in cells)
            {
                CellEntry entry;
                // Cells that overlap nothing in the group have no graph entry.
                if (!graph.TryGetValue(cell, out entry))
                    continue;

                CellNode node = entry.Node;
                List<CellsPath> paths = new List<CellsPath>();
                List<CellNode> childNodes = node.Right;
                if (childNodes == null)
                {
                    CellsPath path = new CellsPath();
                    path.Left = cell.LayoutFrame.Left;
                    path.Right = cell.LayoutFrame.Right;
                    path.Cells.Add(cell);
                    paths.Add(path);
                }
                else
                {
                    foreach (var childNode in childNodes)
                    {
                        var otherPaths = cachedPaths[childNode.Cell];
                        foreach (var otherPath in otherPaths)
                        {
                            CellsPath path = new CellsPath();
                            path.Left = cell.LayoutFrame.Left;
                            path.Right = otherPath.Right;
                            path.Cells.Add(cell);
                            path.Cells.AddRange(otherPath.Cells);
                            paths.Add(path);
                        }
                    }
                }
                cachedPaths.Add(cell, paths);
                allPaths.AddRange(paths.Where(p => p.Cells.Count > 1));
            }
            return allPaths;
        }

        /// <summary>
        /// Every entry gets a node, and each neighbour's node is filed into Contained, Left or
        /// Right by CellNode.Add relative to the entry's design frame. Overlap lists are symmetric,
        /// so every pair is seen from both sides.
        /// </summary>
        private Dictionary<Cell, CellEntry> GenerateGraph(List<Cell> cells)
        {
            var intersections = GetIntersections(cells);
            foreach (var entryKeyValue in intersections)
            {
                var entry = entryKeyValue.Value;
                var node = entry.Node;
                if (node == null)
                {
                    node = new CellNode(entryKeyValue.Key);
                    entry.Node = node;
                }
                foreach (var cell in entry.Cells)
                {
                    // Every listed neighbour has an entry, since GetIntersections creates one for
                    // both cells of each overlapping pair.
                    var localEntry = intersections[cell];
                    var localNode = localEntry.Node;
                    if (localNode == null)
                    {
                        localNode = new CellNode(cell);
                        localEntry.Node = localNode;
                    }
                    node.Add(localNode);
                }
            }
            return intersections;
        }

        /// <summary>
        /// Compares each pair once by layout frame and records the overlap in both cells' lists. A
        /// list is complete after its own cell's iteration, because later iterations only append to
        /// cells further on. The sort there therefore leaves every list ordered by design X, which
        /// ReduceIntersections depends on. Cells without overlaps get no entry.
        /// </summary>
        private Dictionary<Cell, CellEntry> GetIntersections(List<Cell> cells)
        {
            var intersections = new Dictionary<Cell, CellEntry>();
            for (int i = 0; i < cells.Count; i++)
            {
                var cell = cells[i];
                CellEntry localEntry = null;
                // An earlier cell may already have created this entry when it found the overlap;
                // reusing it keeps that link.
                if (!intersections.TryGetValue(cell, out localEntry))
                    localEntry = new CellEntry(new List<Cell>());

                var localList = localEntry.Cells;
                for (int j = i + 1; j < cells.Count; j++)
                {
                    var otherCell = cells[j];
                    if (!cell.LayoutFrame.IntersectsWith(otherCell.LayoutFrame))
                        continue;

                    localList.Add(otherCell);
                    CellEntry otherEntry = null;
                    if (!intersections.TryGetValue(otherCell, out otherEntry))
                    {
                        otherEntry = new CellEntry(new List<Cell>());
                        intersections.Add(otherCell, otherEntry);
                    }
                    otherEntry.Cells.Add(cell);
                }
                if (localList.Count > 0)
                {
                    localList.Sort((a, b) => Math.Sign(a.DesignFrame.X - b.DesignFrame.X));
                    if (!intersections.ContainsKey(cell))
                        intersections.Add(cell, localEntry);
                }
            }
            ReduceIntersections(intersections);
            return intersections;
        }

        /// <summary>
        /// Drops a key's link to a neighbour when another neighbour on the same side lies between
        /// them in design X, is not within the relevant horizontal range and overlaps that
        /// neighbour in layout. Chains built later then step through the intermediate cell.
        /// Neighbours are visited from highest design X down.
        /// </summary>
        private void ReduceIntersections(Dictionary<Cell, CellEntry> intersections)
        {
            foreach (var kv in intersections)
            {
                var value = kv.Value;
                List<Cell> cells = value.Cells;
                var count = cells.Count;
                // A single neighbour cannot be bypassed.
                if (count <= 1)
                    continue;

                var key = kv.Key;
                // Walking backwards means Remove only shifts elements already visited.
                for (int i = count - 1; i >= 0; i--)
                {
                    var cell = cells[i];
                    if (cell.DesignFrame.X < key.DesignFrame.X)
                    {
                        for (int j = i + 1; j < cells.Count; j++)
                        {
                            var otherCell = cells[j];
                            if (otherCell.DesignFrame.X < key.DesignFrame.X)
                            {
                                var cellFrame = cell.DesignFrame;
                                var otherCellFrame = otherCell.DesignFrame;
                                if (!cellFrame.HorizontallyContains(otherCellFrame))
                                {
                                    if (cell.LayoutFrame.IntersectsWith(otherCell.LayoutFrame))
                                    {
                                        cells.Remove(cell);
                                        // Unlinks both sides so GenerateGraph sees symmetric
                                        // lists; only list contents change, not the dictionary
                                        // being enumerated.
                                        intersections[cell].Cells.Remove(key);
                                        break;
                                    }
                                }
                            }

                            // Lists are sorted by design X, so once a neighbour lies right of the
                            // key, none after it can be on the left.
                            if (otherCell.DesignFrame.X > key.DesignFrame.X)
                                break;
                        }
                    }
                    else
                    {
                        var keyFrame = key.DesignFrame;
                        for (int j = i - 1; j >= 0; j--)
                        {
                            var otherCell = cells[j];
                            var otherCellFrame = otherCell.DesignFrame;
                            if (keyFrame.X < otherCellFrame.X
                                && !keyFrame.HorizontallyContains(otherCellFrame)
                                && cell.LayoutFrame.IntersectsWith(otherCell.LayoutFrame))
                            {
                                cells.Remove(cell);
                                intersections[cell].Cells.Remove(key);
                                break;
                            }

                            // Mirror of the left-side scan, walking down toward the key.
                            if (keyFrame.X > otherCellFrame.X)
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Edges anchored Left or not at all keep their design position. Right alone keeps the
        /// design right margin and width, while Left with Right keeps both margins and stretches.
        /// Example with design width 100, cell X 10 and width 60 (right margin 30) at width 150:
        /// Left|Right gives width 150 - 40 = 110, and Right alone gives X 150 - 90 = 60. Top and
        /// Bottom work the same way against the design height.
        /// </summary>
        private Rect LayoutCell(ListCellAnchor anchor, Rect cellDesignFrame, double width, double height)
        {
            Rect cellFrame = cellDesignFrame;
            if ((anchor & ListCellAnchor.Right) == ListCellAnchor.Right)
            {
                if ((anchor & ListCellAnchor.Left) == ListCellAnchor.Left)
                {
                    double paddingRight = _designWidth - cellFrame.Right;
                    cellFrame.Width = width - (cellFrame.X + paddingRight);
                }
                else
                {
                    double paddingRight = _designWidth - cellFrame.Right;
                    cellFrame.X = width - (cellFrame.Width + paddingRight);
                }
            }

            if ((anchor & ListCellAnchor.Bottom) == ListCellAnchor.Bottom)
            {
                if ((anchor & ListCellAnchor.Top) == ListCellAnchor.Top)
                {
                    double paddingBottom = _designHeight - cellFrame.Bottom;
                    cellFrame.Height = height - (cellFrame.Y + paddingBottom);
                }
                else
                {
                    double paddingBottom = _designHeight - cellFrame.Bottom;
                    cellFrame.Y = height - (cellFrame.Height + paddingBottom);
                }
            }
            return cellFrame;
        }

        /// <summary>
        /// Restores the design gap between two overlapping cells by editing the frames passed by
        /// reference; the Cell objects are not written here. When the cells arrive in right-to-left
        /// design order, it calls itself with the cells and refs swapped so edits land on the
        /// matching frames. Which frame moves depends on which cells are flexible and not yet
        /// Resolved.
        /// </summary>
        private void FixCells(Cell left, ref Rect leftFrame, Cell right, ref Rect rightFrame)
        {
            var leftDesignFrame = left.DesignFrame;
            var rightDesignFrame = right.DesignFrame;
            if (leftDesignFrame.Left > rightDesignFrame.Left)
            {
                FixCells(right, ref rightFrame, left, ref leftFrame);
                return;
            }
            // Design gap between the pair; negative when the design frames overlap.
            double minSpacing = rightDesignFrame.Left - leftDesignFrame.Right;
            if (left.IsFlexible && !left.Resolved
                && right.IsFlexible && !right.Resolved)
            {
                // Both inner edges move by (overlap + gap) / 2. Example: left 0..120, right
                // 80..200 and gap 10 give overlap 40 and split 25, leaving 0..95 and 105..200.
                double totalWidth = leftFrame.Right - rightFrame.Left;
                double availableSpace = totalWidth - minSpacing;
                double split = minSpacing + availableSpace / 2;
                leftFrame.Width -= split;
                rightFrame.X += split;
                rightFrame.Width -= split;
            }
            else if (!left.IsFlexible || left.Resolved)
            {
                // Keeps the right edge and starts the cell a gap after the left cell. Width is set
                // before X because Right reads the old X.
                rightFrame.Width = rightFrame.Right - leftFrame.Right - minSpacing;
                rightFrame.X = leftFrame.Right + minSpacing;
            }
            else if (!right.IsFlexible || right.Resolved)
            {
                // Pulls the left cell's right edge back to a gap before the right cell; its X
                // stays.
                leftFrame.Width = rightFrame.Left - minSpacing - leftFrame.Left;
            }
        }

        /// <summary>
        /// Two cells are handled as one pair. Longer chains are ordered by design Left and split at
        /// Resolved cells. An unresolved cell right after a resolved one is pushed past it, and the
        /// last unresolved cell before a resolved one is cut short of it. Each run of unresolved
        /// cells, including a trailing run, is then spread by the list overload of ResolveCells.
        /// </summary>
        private void FixSegment(List<Cell> segment)
        {
            if (segment.Count == 2)
            {
                ResolveCells(segment[0], segment[1]);
                return;
            }

            segment.Sort((a, b) => Math.Sign(a.DesignFrame.Left - b.DesignFrame.Left));

            var s = new List<Cell>();
            Cell prevCell = null;
            foreach (var cell in segment)
            {
                if (cell.Resolved)
                {
                    if (s.Count > 0)
                    {
                        ResolveCells(s.Last(), cell);
                        ResolveCells(s);
                    }
                    s.Clear();
                }
                else
                {
                    if (prevCell != null && prevCell.Resolved)
                        ResolveCells(prevCell, cell);

                    s.Add(cell);
                }
                prevCell = cell;
            }

            if (s.Count > 0)
                ResolveCells(s);
        }

        /// <summary>
        /// Works on copies of both frames and stores both back, since Rect is a value type.
        /// </summary>
        private void ResolveCells(Cell leftCell, Cell rightCell)
        {
            var leftFrame = leftCell.LayoutFrame;
            var rightFrame = rightCell.LayoutFrame;
            FixCells(leftCell, ref leftFrame, rightCell, ref rightFrame);
            leftCell.LayoutFrame = leftFrame;
            rightCell.LayoutFrame = rightFrame;
        }

        /// <summary>
        /// Gives each unresolved cell its design width plus an equal share of the spare width,
        /// keeping design gaps, starting at the first cell's layout left. Runs arrive in design
        /// Left order, which the gap step relies on. Example: design 0..40 and 50..100 over layout
        /// 0..160 leaves a spare 60, 30 each, giving 0..70 and 80..160. A one-cell run is left as
        /// is.
        /// </summary>
        private void ResolveCells(List<Cell> segment)
        {
            int count = segment.Count;
            double totalWidth = segment.Max(c => c.DesignFrame.Right) - segment.Min(c => c.DesignFrame.Left);
            double availableWidth = segment[count - 1].LayoutFrame.Right - segment[0].LayoutFrame.Left;
            if (count > 1)
            {
                double space = (availableWidth - totalWidth) / count;
                double x = segment[0].LayoutFrame.Left;
                for (int i = 0; i < count; i++)
                {
                    var cell = segment[i];
                    if (cell.Resolved)
                        continue;

                    Rect designFrame = cell.DesignFrame;
                    Rect layoutFrame = cell.LayoutFrame;
                    layoutFrame.X = x;
                    layoutFrame.Width = designFrame.Width + space;
                    cell.LayoutFrame = layoutFrame;

                    if (i < count - 1)
                        x += layoutFrame.Width + segment[i + 1].DesignFrame.Left - designFrame.Right;
                }
            }
        }

        /// <summary>
        /// Mutable value type whose Right and Bottom are derived from position and size.
        /// </summary>
        public struct Rect : IEquatable<Rect>
        {
            private double _x;
            private double _y;
            private double _width;
            private double _height;

            public Rect (double x, double y, double w, double h)
            {
                _x = x;
                _y = y;
                _width = w;
                _height = h;
            }

            public double X
            {
                get { return _x; }
                set { _x = value; }
            }
            public double Y
            {
                get { return _y; }
                set { _y = value; }
            }
            public double Width
            {
                get { return _width; }
                set { _width = value; }
            }
            public double Height
            {
                get { return _height; }
                set { _height = value; }
            }

            public double Left
            {
                get { return _x; }
            }
            public double Top
            {
                get { return _y; }
            }
            public double Right
            {
                get { return _x + _width; }
            }

            public double Bottom
            {
                get { return _y + _height; }
            }

            public static Rect Empty
            {
                get { return new Rect(); }
            }

            /// <summary>
            /// True only for the all-zero rect that Empty and the default constructor produce; a
            /// zero-size rect elsewhere is not empty.
            /// </summary>
            public bool IsEmpty
            {
                get { return _x == 0 && _y == 0 && _width == 0 && _height == 0; }
            }

            /// <summary>
            /// Strict comparisons, so ranges such as 0..10 and 10..20 do not intersect.
            /// </summary>
            public bool IntersectsWith (Rect rect)
            {
                return (
                    rect.X < this.Right) &&
                    (rect.Right > _x) &&
                    (rect.Y < this.Bottom) &&
                    (rect.Bottom > _y);
            }

            /// <summary>
            /// Inclusive at both ends and ignores Y; equal ranges contain each other.
            /// </summary>
            public bool HorizontallyContains (Rect rect)
            {
                return (
                    rect.Left >= this.Left) &&
                    (rect.Right <= this.Right);
            }

            /// <summary>
            /// Doubled braces print literally, giving {x, y}, {w, h}.
            /// </summary>
            public override string ToString ()
            {
                return string.Format("{{{0}, {1}}}, {{{2}, {3}}}", _x, _y, _width, _height);
            }

            public override bool Equals (object obj)
            {
                if (obj is Rect)
                    return Equals((Rect)obj);
                else
                    return false;
            }

            public bool Equals (Rect other)
            {
                return this == other;
            }

            /// <summary>
            /// Exact double comparison of all four fields.
            /// </summary>
            public static bool operator == (Rect left, Rect right)
            {
                return left.X == right.X && left.Y == right.Y && left.Width == right.Width && left.Height == right.Height;
            }

            public static bool operator != (Rect left, Rect right)
            {
                return !(left == right);
            }

            /// <summary>
            /// Converts each field through uint and rotates Y, Width and Height by different
            /// amounts before the XOR; it reads the same fields as ==, so equal rects hash alike.
            /// </summary>
            override public int GetHashCode ()
            {
                return (int)(uint)X ^ ((int)(uint)Y << 13 | (int)((uint)Y >> 19))
                                    ^ ((int)(uint)Width << 26 | (int)((uint)Width >> 6))
                                    ^ ((int)(uint)Height << 7 | (int)((uint)Height >> 25));
            }
        }

        /// <summary>
        /// Per-cell state kept across Layout calls. Equals is not overridden, so graph and cache
        /// dictionaries key cells by reference.
        /// </summary>
        private class Cell
        {
            public Cell (object cell, Rect designFrame, ListCellAnchor anchor)
            {
                BaseCell = cell;
                DesignFrame = designFrame;
                Anchor = anchor;
            }

            public object BaseCell { get; private set; }

            public Rect DesignFrame { get; private set; }

            public Rect LayoutFrame { get; set; }

            public ListCellAnchor Anchor { get; private set; }

            /// <summary>
            /// Anchored to both sides, so its width follows the layout width.
            /// </summary>
            public bool IsFlexible
            {
                get
                {
                    return ((Anchor & (ListCellAnchor.Left | ListCellAnchor.Right))
                        == (ListCellAnchor.Left | ListCellAnchor.Right));
                }
            }

            public bool Resolved { get; set; }

            public override string ToString ()
            {
                return string.Format("{{{0}}} {{{1}}} {{{2}}}", DesignFrame, LayoutFrame, Anchor);
            }
        }

        /// <summary>
        /// Graph node whose three neighbour lists stay null until first used, which is why callers
        /// check for null.
        /// </summary>
        private class CellNode
        {
            Cell _cell;

            public List<CellNode> Left { get; private set; }

            public List<CellNode> Right { get; private set; }

            public List<CellNode> Contained { get; private set; }
            public Cell Cell { get { return _cell; } }

            public CellNode (Cell cell)
            {
                _cell = cell;
            }

            public override string ToString ()
            {
                if (_cell == null)
                    return base.ToString();

                return string.Format("{0}", _cell);
            }

            /// <summary>
            /// Compares design frames: a neighbour inside this cell's horizontal range is
            /// Contained, and one starting further left is Left. Any other neighbour starts at or
            /// after this Left and ends beyond this Right, and is Right.
            /// </summary>
            public void Add (CellNode cellNode)
            {
                var cellArea = _cell.DesignFrame;
                var c = cellNode.Cell;

                var frame = c.DesignFrame;
                if (cellArea.Left <= frame.Left && frame.Right <= cellArea.Right)
                {
                    if (Contained == null)
                        Contained = new List<CellNode>();
                    Contained.Add(cellNode);
                }
                else if (frame.Left < cellArea.Left)
                {
                    if (Left == null)
                        Left = new List<CellNode>();
                    Left.Add(cellNode);
                }
                else
                {
                    if (Right == null)
                        Right = new List<CellNode>();
                    Right.Add(cellNode);
                }
            }
        }

        /// <summary>
        /// Overlap list for one cell plus the graph node GenerateGraph attaches.
        /// </summary>
        private class CellEntry
        {
            public CellNode Node;
            public List<Cell> Cells;

            public CellEntry (List<Cell> cells)
            {
                Cells = cells;
            }
        }

        /// <summary>
        /// Chain of cells linked left to right; its Width breaks ties when ResolveGroupConflicts
        /// orders paths.
        /// </summary>
        private class CellsPath
        {
            public double Left;
            public double Right;

            public double Width => Right - Left;

            public List<Cell> Cells { get; private set; }

            public CellsPath ()
            {
                Cells = new List<Cell>();
            }
        }
    }
}
