using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace ClassLibraryShared
{
    /// <summary>
    /// Keeps snapshots of single electrode groups for undo and redo, with at most UNDO_CAPACITY
    /// entries in each direction. Older entries are dropped silently.
    /// </summary>
    public class UndoRedoInfo
    {
        //store up to this many states to maintain an undo/redo buffer
        public const int UNDO_CAPACITY = 10;

        LimitedStack<KeyValuePair<EphysDataArray.TrodeGroupID, EphysDataArray.TrodalGroup>> undoStack = new LimitedStack<KeyValuePair<EphysDataArray.TrodeGroupID, EphysDataArray.TrodalGroup>>(UNDO_CAPACITY);
        LimitedStack<KeyValuePair<EphysDataArray.TrodeGroupID, EphysDataArray.TrodalGroup>> redoStack = new LimitedStack<KeyValuePair<EphysDataArray.TrodeGroupID, EphysDataArray.TrodalGroup>>(UNDO_CAPACITY);

        /// <summary>
        /// Holds the snapshot most recently restored by Undo or Redo, and the group it was restored
        /// to. SaveUndo resets it because a new edit makes it stale.
        /// </summary>
        EphysDataArray.TrodalGroup cachedCurrentState = null; // Allows redo after selecting a new tetrode
        int cachedGroupIndex = -1;

        public UndoRedoInfo()
        {
        }

        public void Clear()
        {
            undoStack.Clear();
            redoStack.Clear();
            EventAggregator.SetEnableRedoMenuItem(false);
            EventAggregator.SetEnableUndoMenuItem(false);
        }

        //return true if your computer is not running out of memory
        public bool SaveUndo(EphysDataArray.TrodeGroupID group, EphysDataArray dataArray)
        {
            // The snapshot is refused unless available virtual memory exceeds the group's GetSize
            // plus a 100E6 margin.
            if (GalmevanLibrary.Tools.GetAvailableVirtualMemory() < (dataArray.TrodeArray[group.TrodalGroupIndex].GetSize() + 100E6))
            {
                return false;
            }

            var sourceTrode = dataArray.TrodeArray[group.TrodalGroupIndex];
            var newTrode = new EphysDataArray.TrodalGroup(sourceTrode);

            undoStack.Push(new KeyValuePair<EphysDataArray.TrodeGroupID, EphysDataArray.TrodalGroup>(group, newTrode));

            // A new edit branches the history, so the old redo entries no longer apply.
            redoStack.Clear();
            cachedCurrentState = null;

            EventAggregator.SetEnableUndoMenuItem(true);
            EventAggregator.SetEnableRedoMenuItem(false);

            return true;
        }

        //when this is called, one can no longer undo because the most recent state is about to get overwritten
        public void DiscardLatestUndo()
        {
            if (undoStack.IsEmpty())
            {
                EventAggregator.SetEnableUndoMenuItem(false);
                return;
            }
            // The most recent snapshot is dropped because it is about to be overwritten.
            undoStack.Pop();

            if (undoStack.IsEmpty())
            {
                EventAggregator.SetEnableUndoMenuItem(false);
            }
        }

        public bool Undo(ref EphysDataArray dataArray)
        {
            if (undoStack.IsEmpty())
            {
                MessageBox.Show("No undo information available.");
                EventAggregator.SetEnableUndoMenuItem(false);
                return false;
            }
            var item = undoStack.Pop();

            var groupId = item.Key;
            // The entry has already been popped, so an entry whose group index is past the array
            // end is lost.
            if (groupId.TrodalGroupIndex >= dataArray.TrodeArray.Length)
                return false;

            // After an Undo or Redo of this group, the restored snapshot is its current state and
            // is reused. Otherwise the live group is copied, since it may hold edits made after the
            // last snapshot.
            if (cachedCurrentState != null && cachedGroupIndex == groupId.TrodalGroupIndex)
            {
                redoStack.Push(new KeyValuePair<EphysDataArray.TrodeGroupID, EphysDataArray.TrodalGroup>(groupId, cachedCurrentState));
            }
            else
            {
                var sourceTrode = dataArray.TrodeArray[groupId.TrodalGroupIndex];
                var newTrode = new EphysDataArray.TrodalGroup(sourceTrode);
                var redoInfo = new KeyValuePair<EphysDataArray.TrodeGroupID, EphysDataArray.TrodalGroup>(groupId, newTrode);
                redoStack.Push(redoInfo);
            }

            //copy the contents of the top of the undo stack into the dataArray
            dataArray.TrodeArray[groupId.TrodalGroupIndex].CopyDataFrom(item.Value);
            dataArray.TrodeArray[groupId.TrodalGroupIndex].Reclassify(0, EventAggregator.UpdateType.None, EventAggregator.WaveformIdentificationMethod.None, null); //makes transition from unclassified state to classified state more clear

            // This is remembered so that the next Undo or Redo can push it to the opposite stack
            // without copying the live group again.
            cachedCurrentState = item.Value;
            cachedGroupIndex = groupId.TrodalGroupIndex;
            EventAggregator.OnChooseNewSelectedChannel(groupId.TrodalGroupIndex);

            EventAggregator.SetEnableUndoMenuItem(!undoStack.IsEmpty());
            EventAggregator.SetEnableRedoMenuItem(!redoStack.IsEmpty());

            return true;
        }

        public bool Redo(ref EphysDataArray dataArray)
        {
            if (redoStack.IsEmpty())
            {
                MessageBox.Show("No redo information available.");
                return false;
            }

            var item = redoStack.Pop();

            var groupId = item.Key;
            if (groupId.TrodalGroupIndex >= dataArray.TrodeArray.Length)
                return false;

            // As in Undo, the cached state is pushed only when it belongs to this group.
            if (cachedCurrentState != null && cachedGroupIndex == groupId.TrodalGroupIndex)
            {
                undoStack.Push(new KeyValuePair<EphysDataArray.TrodeGroupID, EphysDataArray.TrodalGroup>(groupId, cachedCurrentState));
            }
            else
            {
                undoStack.Push(new KeyValuePair<EphysDataArray.TrodeGroupID, EphysDataArray.TrodalGroup>(groupId, new EphysDataArray.TrodalGroup(dataArray.TrodeArray[groupId.TrodalGroupIndex])));
            }

            //copy the contents of the top of the redo stack into the dataArray
            dataArray.TrodeArray[groupId.TrodalGroupIndex].CopyDataFrom(item.Value);
            dataArray.TrodeArray[groupId.TrodalGroupIndex].Reclassify(0, EventAggregator.UpdateType.None, EventAggregator.WaveformIdentificationMethod.None, null); //makes transition from unclassified state to classified state more clear

            cachedCurrentState = item.Value;
            cachedGroupIndex = groupId.TrodalGroupIndex;
            EventAggregator.OnChooseNewSelectedChannel(groupId.TrodalGroupIndex);

            EventAggregator.SetEnableUndoMenuItem(!undoStack.IsEmpty());
            EventAggregator.SetEnableRedoMenuItem(!redoStack.IsEmpty());

            return true;
        }
    }
}
