/*
 * Shows one group of device items as a top-down, non-wrapping flow panel. The panel holds an
 * optional tiled divider strip, a bold header label, then the items. AddItem and RemoveItem change
 * Controls under a lock, then let HandleEmptyGroupMessage add or drop a gray placeholder label
 * when the group has no items. Each child added or removed makes the group recompute its own
 * height from the lowest child, and resizing the group stretches every child to the group width
 * minus its margins. Mouse presses on the group, or on children that are not items, clear the
 * selection in the owning list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Valdano.Controls;
using Valdano.Utility.Log;
using Valdano.Utility.ResourceManagement;

namespace Valdano.WusbLite
{
    public class DeviceListViewGroup : FlowLayoutPanel
    {
        /// <summary>
        /// The placeholder is shown only while this is true and the message text is non-empty.
        /// </summary>
        private bool _requiresEmptyGroupMessage;
        private string _emptyGroupMessage;
        private bool _usingDivider;
        /// <summary>
        /// Written only by CalculateRequiredGroupHeight: the lowest child's bottom plus its bottom
        /// margin, or 25 when the group has no children.
        /// </summary>
        private int _heightRequired;
        /// <summary>
        /// Null whenever no placeholder is shown; HandleEmptyGroupMessage creates it, and it
        /// disposes and nulls it again.
        /// </summary>
        private CustomLabel _emptyGroupLabel;
        /// <summary>
        /// Taken by every method here that iterates or changes Controls, so enumerations in this
        /// class don't overlap changes made in this class.
        /// </summary>
        private object _ctrlListLock = new object();

        /// <summary>
        /// Used only to clear the list's selection on mouse down; it is nulled on dispose.
        /// </summary>
        private DeviceListView _parent;
        private CustomLabel _headerLabel;

        public DeviceListViewGroup(DeviceListView parent, object tag, string headerText, bool requiresDivider)
        {
            _parent = parent;

            // Optimize this for buffered drawing
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            // The panel itself can't take focus, and the TabStop setting below also keeps it out
            // of tab order.
            SetStyle(ControlStyles.Selectable, false);

            FlowDirection = FlowDirection.TopDown;
            AutoScroll = false;
            this.WrapContents = false;
            AutoSize = false;
            Padding = new System.Windows.Forms.Padding(0, 0, 0, 0);
            TabStop = false;

            _usingDivider = requiresDivider;

            _headerLabel = new CustomLabel();
            _headerLabel.Text = headerText;
            _headerLabel.ForeColor = Color.Black;
            _headerLabel.BackColor = Color.Transparent;
            _headerLabel.Font = new Font(QuavilorConstants.CommonFontName, 9.0F, FontStyle.Bold, GraphicsUnit.Point);
            _headerLabel.Padding = new System.Windows.Forms.Padding(0, 0, 0, 0);
            _headerLabel.Margin = new System.Windows.Forms.Padding(27 - QuavilorConstants.BorderPadding.Left, 0, 0, 0);
            // Width here is the panel's width at construction; CalculateWidthForChildControls
            // resets it to Width minus its margins once the header is added and on every later
            // resize.
            _headerLabel.Size = new Size(Width - _headerLabel.Margin.Left, 18);

            // The divider is added before the header, so the top-down flow places it above the
            // header; HandleEmptyGroupMessage counts it as one of the controls an empty group
            // holds.
            if (requiresDivider)
            {
                DeviceListViewGroupDivider groupDivider = new DeviceListViewGroupDivider();
                // Group width minus the 12-pixel left and right margins set below, the same value
                // CalculateWidthForChildControls later assigns.
                groupDivider.Size = new Size(Width - 24, 5);
                groupDivider.BackColor = Color.Transparent;
                groupDivider.Padding = new Padding(0, 0, 0, 0);
                groupDivider.Margin = new Padding(12, 9, 12, 9);
                Controls.Add(groupDivider);
            }

            // Adding the header fires OnControlAdded, which sets the first height and widths.
            Controls.Add(_headerLabel);
        }

        public int HeightRequired
        {
            get { return _heightRequired; }
        }

        /// <summary>
        /// Setting this or EmptyGroupMessage re-evaluates the placeholder at once, so it can appear
        /// or vanish without adding or removing an item.
        /// </summary>
        public bool RequiresEmptyGroupMessage
        {
            get { return _requiresEmptyGroupMessage; }
            set
            {
                _requiresEmptyGroupMessage = value;
                HandleEmptyGroupMessage();
            }
        }

        public string EmptyGroupMessage
        {
            get { return _emptyGroupMessage; }
            set
            {
                _emptyGroupMessage = value;
                HandleEmptyGroupMessage();
            }
        }

        /// <summary>
        /// Builds a new list on each call, keeping only DeviceListViewItem children in display
        /// order; the header, divider and placeholder are excluded, and changing the returned list
        /// doesn't change the group.
        /// </summary>
        public List<DeviceListViewItem> Items
        {
            get
            {
                List<DeviceListViewItem> collection = new List<DeviceListViewItem>();

                lock (_ctrlListLock)
                {
                    foreach (Control thisControl in Controls)
                    {
                        if (thisControl is DeviceListViewItem)
                        {
                            collection.Add(thisControl as DeviceListViewItem);
                        }
                    }
                }

                return collection;
            }
        }

        /// <summary>
        /// Does nothing to Controls if the item isn't in this group. The placeholder check still
        /// runs, so removing the last item brings the message back. Exceptions are logged and
        /// swallowed.
        /// </summary>
        public void RemoveItem(DeviceListViewItem item, bool switchingGroups)
        {
            try
            {
                lock (_ctrlListLock)
                {
                    if (this.Controls.Contains(item))
                    {
                        this.Controls.Remove(item);
                    }
                }

                HandleEmptyGroupMessage();
            }
            catch (Exception ex)
            {
                Valdano.Utility.Log.Logging.Add(ex);
            }
        }

        /// <summary>
        /// A duplicate add is ignored. The follow-up check removes the placeholder: with a divider,
        /// the empty count is 3 (divider, header, placeholder), and adding an item makes 4, which
        /// is above 2 + 1.
        /// </summary>
        public void AddItem(DeviceListViewItem item)
        {
            try
            {
                lock (_ctrlListLock)
                {
                    if (!Controls.Contains(item))
                    {
                        Controls.Add(item);
                    }
                }

                HandleEmptyGroupMessage();
            }
            catch (Exception ex)
            {
                Valdano.Utility.Log.Logging.Add(ex);
            }
        }

        /// <summary>
        /// Sorts a copy of the items with the given comparer and rebuilds the child order only when
        /// the result differs from the current order, so an unchanged sort causes no layout work.
        /// </summary>
        public void SortItems(DeviceListViewItemSorter sorter)
        {
            ArrayList sortedList = new ArrayList();
            ArrayList existingList;
            DeviceListViewItem focusedItem = null;

            try
            {
                // Create an ArrayList from our current items
                sortedList = new ArrayList(Items);

                // Create an ArrayList clone from our current items
                existingList = new ArrayList(sortedList);

                // Sort by the desired behavior
                sortedList.Sort(sorter);

                // However, if our lists are identical, don't bother re-drawing everything
                if (!DeviceListView.AreListsEqual(sortedList, existingList))
                {
                    try
                    {
                        // Suspend our layout
                        SuspendLayout();

                        // Only items are removed and re-added, so the divider and header stay at
                        // the front. Each removal and add still fires the height recomputation,
                        // but layout stays suspended until the finally block.
                        // HandleEmptyGroupMessage isn't called, so no placeholder appears while
                        // the group is briefly empty.
                        lock (_ctrlListLock)
                        {
                            // Remove existing order
                            foreach (DeviceListViewItem item in existingList)
                            {
                                if (focusedItem == null && item.Focused)
                                {
                                    // Flag this item until we redraw. Next
                                    // redraw pass will focus on this item.
                                    // We do it this way because as soon as
                                    // we remove the control from this list,
                                    // it instantly loses focus.
                                    focusedItem = item;
                                }

                                // Remove the item
                                Controls.Remove(item);
                            }

                            // Apply sort order
                            foreach (DeviceListViewItem item in sortedList)
                            {
                                // Controls.Add appends at the end, so adding in sorted order makes
                                // the flow order match the sort.
                                Controls.Add(item);
                            }

                            if (focusedItem != null)
                            {
                                // Only the first focused item found is restored, after it is back
                                // in Controls.
                                focusedItem.Focus();
                            }
                        }
                    }
                    finally
                    {
                        // Resume layout if we suspended it
                        ResumeLayout();
                    }
                }
            }
            catch (Exception ex)
            {
                Valdano.Utility.Log.Logging.Add(ex);
            }
        }

        /// <summary>
        /// Counts the controls an empty group holds: 1 for the header, plus 1 with a divider. The
        /// label is added only when the count equals that minimum exactly, meaning no items and no
        /// placeholder yet. It is removed when the message is no longer required, or when anything
        /// beyond header, divider and placeholder is present.
        /// </summary>
        private void HandleEmptyGroupMessage()
        {
            int minumumControlsWhenEmpty = 0;

            try
            {
                // Make room for the group header
                minumumControlsWhenEmpty++;

                if (_usingDivider)
                {
                    // Make room for the group divider
                    minumumControlsWhenEmpty++;
                }

                lock (_ctrlListLock)
                {
                    if (_requiresEmptyGroupMessage &&
                        !string.IsNullOrEmpty(_emptyGroupMessage) &&
                        Controls.Count == minumumControlsWhenEmpty)
                    {
                        _emptyGroupLabel = new CustomLabel();
                        _emptyGroupLabel.Text = _emptyGroupMessage;
                        _emptyGroupLabel.Width = Width - 35;
                        _emptyGroupLabel.Margin = new Padding(35, 10, 0, 0);
                        _emptyGroupLabel.Font = new Font(QuavilorConstants.CommonFontName, 10.0F, FontStyle.Bold, GraphicsUnit.Point);
                        _emptyGroupLabel.ForeColor = Color.Gray;

                        int numberOfLines = 0;
                        SizeF size;

                        // Measures the message as a single unwrapped line in the label's font, to
                        // size the label before it is added.
                        using (Graphics g = CreateGraphics())
                        {
                            size = g.MeasureString(_emptyGroupMessage, _emptyGroupLabel.Font);
                        }

                        // Integer division of the unwrapped text width by the group width. For
                        // example, 450 px of text in a 200 px group gives 2, so the height below
                        // is 3 line heights; text narrower than the group gets one line.
                        numberOfLines = (int)(size.Width / Width);

                        _emptyGroupLabel.Height = (int)((numberOfLines + 1) * size.Height);
                        Controls.Add(_emptyGroupLabel);
                    }

                    // Runs after the add branch, so a label just created stays, because the count
                    // is then minimum + 1. The label is disposed and nulled so the next empty
                    // state builds a fresh one.
                    if (_emptyGroupLabel != null && (!_requiresEmptyGroupMessage || Controls.Count > minumumControlsWhenEmpty + 1))
                    {
                        if (Controls.Contains(_emptyGroupLabel))
                        {
                            Controls.Remove(_emptyGroupLabel);
                        }

                        _emptyGroupLabel.Dispose();
                        _emptyGroupLabel = null;
                    }
                }
            }
            catch (Exception ex)
            {
                Valdano.Utility.Log.Logging.Add(ex);
            }
        }

        /// <summary>
        /// Recalculates the real estate needed for the group, including
        /// capturing the lowest point needed to display a device, and then
        /// reserving space for divider margins.
        /// </summary>
        private void CalculateRequiredGroupHeight()
        {
            // With no children the fallback height of 25 is kept.
            int currentHeight = 25;
            Control lastControl = null;
            int currentBottom = -1;

            try
            {
                lock (_ctrlListLock)
                {
                    // Picks the child with the largest bottom edge; on ties the first one wins.
                    // For example, a header ending at 18 and an item ending at 78 with a bottom
                    // margin of 3 give a height of 81.
                    foreach (Control groupControl in Controls)
                    {
                        if (groupControl.Bounds.Bottom > currentBottom)
                        {
                            lastControl = groupControl;
                            currentBottom = groupControl.Bounds.Bottom;
                        }
                    }
                }

                if (lastControl != null)
                {
                    currentHeight = lastControl.Bounds.Bottom + lastControl.Margin.Bottom;
                }

                _heightRequired = currentHeight;
                // AutoSize is off, so this assignment is what sizes the group to its content.
                Height = currentHeight;
            }
            catch (Exception ex)
            {
                Valdano.Utility.Log.Logging.Add(ex);
            }
        }

        /// <summary>
        /// Resizes the child control of the group to the width of the group,
        /// factoring in any margin requirements.
        /// </summary>
        private void CalculateWidthForChildControls()
        {
            try
            {
                int cachedWidth = this.Width;

                lock (_ctrlListLock)
                {
                    foreach (Control groupControl in Controls)
                    {
                        // Every child, including header, divider and placeholder, spans the group
                        // minus its own horizontal margins; for example, a 300 px group gives the
                        // divider 300 - (12 + 12) = 276.
                        groupControl.Width = cachedWidth - (groupControl.Margin.Left + groupControl.Margin.Right);
                    }
                }
            }
            catch (Exception ex)
            {
                Valdano.Utility.Log.Logging.Add(ex);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Clearing first detaches the children, so base.Dispose, which disposes child
                // controls, doesn't dispose the items; the header and placeholder are disposed
                // explicitly below.
                this.Controls.Clear();

                _emptyGroupMessage = null;
                _parent = null;

                if (_emptyGroupLabel != null)
                {
                    _emptyGroupLabel.Dispose();
                }
                _emptyGroupLabel = null;

                if (_headerLabel != null)
                {
                    _headerLabel.Dispose();
                }
                _headerLabel = null;
            }

            base.Dispose(disposing);
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            try
            {
                // Reacts only to a bounds change of the group itself, and re-stretches the
                // children before the base class flows them.
                if (levent.AffectedControl == this && levent.AffectedProperty == "Bounds")
                {
                    CalculateWidthForChildControls();
                }
            }
            catch (Exception ex)
            {
                Valdano.Utility.Log.Logging.Add(ex);
            }

            base.OnLayout(levent);
        }

        protected override void OnControlAdded(ControlEventArgs e)
        {
            try
            {
                // Every child gets this handler, including the header, divider and placeholder, so
                // presses on them clear the selection; Control_MouseDown skips items.
                e.Control.MouseDown += new MouseEventHandler(Control_MouseDown);
                CalculateRequiredGroupHeight();
                CalculateWidthForChildControls();
            }
            catch (Exception ex)
            {
                Valdano.Utility.Log.Logging.Add(ex);
            }

            base.OnControlAdded(e);
        }

        protected override void OnControlRemoved(ControlEventArgs e)
        {
            try
            {
                // Unsubscribing with a new delegate instance works because delegates compare equal
                // by target and method.
                e.Control.MouseDown -= new MouseEventHandler(Control_MouseDown);
                // Widths aren't recomputed here, because the remaining children keep theirs.
                CalculateRequiredGroupHeight();
            }
            catch (Exception ex)
            {
                Valdano.Utility.Log.Logging.Add(ex);
            }

            base.OnControlRemoved(e);
        }

        /// <summary>
        /// A press on the panel's own empty area clears every selection in the owning list before
        /// the base handling runs.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            try
            {
                if (_parent != null)
                {
                    _parent.UnselectAllItems();
                }
            }
            catch (Exception ex)
            {
                Valdano.Utility.Log.Logging.Add(ex);
            }
            base.OnMouseDown(e);
        }

        private void Control_MouseDown(object sender, MouseEventArgs e)
        {
            try
            {
                // Presses on items are left alone here; any other child or a detached list is
                // ignored.
                if (!(sender is DeviceListViewItem) && _parent != null)
                {
                    _parent.UnselectAllItems();
                }
            }
            catch (Exception ex)
            {
                Valdano.Utility.Log.Logging.Add(ex);
            }
        }

        /// <summary>
        /// A non-focusable strip that paints the group-divider image tiled across its full width.
        /// </summary>
        public class DeviceListViewGroupDivider : Control
        {
            private ImageLease _dividerImg;
            public DeviceListViewGroupDivider()
            {
                SetStyle(ControlStyles.UserPaint, true);
                SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
                SetStyle(ControlStyles.SupportsTransparentBackColor, true);
                SetStyle(ControlStyles.Selectable, false);
                TabStop = false;

                // The image lease taken here is released in Dispose.
                _dividerImg = CompactWusbImagesHelper.GetImage(CompactWusbImages.GroupDivider);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    if (_dividerImg != null)
                    {
                        _dividerImg.Dispose();
                    }
                    _dividerImg = null;
                }

                base.Dispose(disposing);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                int w = 0;
                int max = 0;
                // Copied to a local so the null check and the loop use the same reference.
                ImageLease div = _dividerImg;

                try
                {
                    max = Width;

                    if (div != null)
                    {
                        w = div.Width;
                        // The positive-width check keeps the loop from spinning forever, since a
                        // step of i += 0 would never reach max.
                        if (w > 0)
                        {
                            // Tiles start at x = 0 and step by the image width, and the last tile
                            // can run past the right edge. For example, a 276 px strip with a 10
                            // px image draws 28 tiles, the last at x = 270.
                            for (int i = 0; i < max; i += w)
                            {
                                div.DrawImage(e.Graphics, i, 0, false);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Valdano.Utility.Log.Logging.Add(ex);
                }

                base.OnPaint(e);
            }
        }
    }
}
