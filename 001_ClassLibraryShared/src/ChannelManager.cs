using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using static ClassLibraryShared.DataStructuresBase;

namespace ClassLibraryShared
{
    /// <summary>
    /// Keeps the plotted-channel list in step with the channel TreeView. Top-level node 0 holds
    /// spike channels with one child per sorted unit, node 1 holds event channels, and node 2 holds
    /// LFP channels.
    /// </summary>
    public class ChannelManager
    {
        //shared list of all possible spike channels, sorted first by probe number, and then by tetrode number
        public List<ChanInfo> PlottedChannelList; //created when the TreeView list is created.  Used to plot spikes!

        List<ChanInfo> AllSpikeChannelList; //created when the TreeView list is created.  Sorted geographically by probe and tetrode.
        List<ChanInfo> AllEventList; //created when the TreeView list is created. Sorted geographically by probe and tetrode.

        ListBox ListBoxPlottedItems; //List Box that contains the plotted spike channels.  On the DataArray form.

        TreeView treeCachedRef;

        //make sure everything here is instantiated, where relevant, so that we don't have to check for null before whenever referencinge one of them
        public ChannelManager(ListBox listChannels)
        {
            ListBoxPlottedItems = listChannels;

            AllSpikeChannelList = new List<ChanInfo>();
            AllEventList = new List<ChanInfo>();
            PlottedChannelList = new List<ChanInfo>();
            ClearAll();
        }

        public void ClearAll()
        {
            if (ListBoxPlottedItems != null) { ListBoxPlottedItems.Items.Clear(); }
            // Don't clear TrodeDescriptionTable or AllSpikeChannelList because
            // those don't get reset until the tetrode configuation file changes
        }

        public bool IsSpikeChanSelected(int chan)
        {
            // A spike channel counts as selected when any of its unit child nodes is checked. Its
            // own check box is not consulted.
            return IsNodeSelected(0, chan);
        }

        public bool IsContinuousChanSelected(int chan)
        {
            // Continuous channels are read from the third top-level node (index 2), the LFP
            // branch.
            return IsNodeSelected(2, chan);
        }

        private bool IsNodeSelected(int toplevelNode, int chan)
        {
            // treeCachedRef is only assigned in CreateListFromTreeView, so that method must run
            // before any selection query.
            if (toplevelNode >= treeCachedRef.Nodes.Count)
            {
                return false;
            }
            var nodes = treeCachedRef.Nodes[toplevelNode].Nodes;

            //search the node tree for this channel.
            foreach (TreeNode n in nodes)
            {
                // Every child of a top-level node is expected to carry a ChanInfo in Tag.
                var chanInfo = (ChanInfo)n.Tag;

                //once you find the node containing this channel
                if (chanInfo.ChannelIndex == chan)
                {
                    // Event and LFP channel nodes are checked directly. Spike channel nodes are
                    // checked only through their children.
                    if (toplevelNode > 0)
                    {
                        //then just figure out if its checked ot not
                        return n.Checked;
                    }
                    else
                    {
                        // for the first toplevelNode, it is truly selected if any of its nodes are selected.
                        foreach (TreeNode nn in n.Nodes)
                        {
                            if (nn.Checked)
                                return true;
                        }
                    }
                }
            }
            // A channel that is not in the tree reads as unselected.
            return false;
        }

        //run this after one moves riples around on the tree
        public void CreateListFromTreeView(TreeView tree,bool includeUnsorted, EphysDataArray dataArray = null)
        {
            // The tree is cached before the early returns, so selection queries still work when
            // there is no list box.
            treeCachedRef = tree;

            // The list is cleared before the null check, so with no list box the plotted list
            // always stays empty.
            PlottedChannelList.Clear();
            if (ListBoxPlottedItems == null) { return; }

            ListBoxPlottedItems.Items.Clear();
            if (tree.Nodes.Count < 1) return; //there are no spike or event channels

            //the first node should be spikes!
            TreeNode spikeNode = tree.Nodes[0];
            foreach (TreeNode n in spikeNode.Nodes)
            {
                foreach (TreeNode nn in n.Nodes)
                {
                    if (nn.Checked) 
                    {
                        var chInfo = (ChanInfo)nn.Tag;
                        // Unit 0 holds the unsorted spikes. It is plotted only when
                        // includeUnsorted is set.
                        if (chInfo.SortUnitID != 0 || includeUnsorted)
                        {
                            PlottedChannelList.Add(chInfo);
                            ListBoxPlottedItems.Items.Add("Spike: \t" + chInfo.Description);
                        }
                    }
                }
            }
            // A tree with only the spike branch stops here, and so does a tree with spikes and
            // events at the next check.
            if (tree.Nodes.Count < 2) return; //there are no additional event channelsn

            //add event channels, too
            {
                TreeNode events = tree.Nodes[1];
                foreach (TreeNode n in events.Nodes)
                {
                    if (n.Checked)
                    {
                        var chInfo = (ChanInfo)n.Tag;
                        PlottedChannelList.Add(chInfo);
                        ListBoxPlottedItems.Items.Add("Event: \t" + chInfo.Description);
                    }
                }
                if (tree.Nodes.Count < 3) return; //there are no additional lfp channelsn

                {
                    //add lfp channels, too
                    TreeNode lfpNodes = tree.Nodes[2];
                    foreach (TreeNode n in lfpNodes.Nodes)
                    {
                        var chInfo = (ChanInfo)n.Tag;
                        if (n.Checked)
                        {
                            PlottedChannelList.Add(chInfo);
                            ListBoxPlottedItems.Items.Add("LFP: \t" + chInfo.Description);
                        }

                        // The selection is written for every LFP node, checked or not, so
                        // unchecking a node also deselects its channel in dataArray.
                        if (dataArray != null)
                        {
                            if (dataArray.ContinuousChanArray[chInfo.ChannelIndex] != null)
                            {
                                dataArray.ContinuousChanArray[chInfo.ChannelIndex].Selected = n.Checked;
                            }
                        }
                    }
                }
            }
        }

        public ChanInfo GetChanInfoFromNode(TreeNode n)
        {
            // A node without a channel and an unchecked channel node both return null, so callers
            // cannot tell the two apart.
            if (n.Tag == null) {  return null; } //wasn't a node containing channels!

            if (n.Checked)
            {
                return (ChanInfo)n.Tag;
            }

            return null;
        }
    }
}
