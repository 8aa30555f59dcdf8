/*
 * Tracks FilesystemNode objects by id and reports every change through the
 * FilesystemNodeManagerUpdated event. Adds, deletes and lookups hold nodesLock only around the
 * dictionary access. Events are raised after the lock is released, on the calling thread, so
 * handlers can call back into the manager.
 */
using System; 
using System.Linq;
using System.Windows;
using System.Net.NetworkInformation; 

using NLog;
using DokanNet;
using Elbenix.AirMount.Core;
using Elbenix.Kit;
using System.Collections.Generic; 

namespace Elbenix.AirMount
{
    public class FilesystemNodeManager
    {
        private Dictionary<String, FilesystemNode> nodes;
        private readonly object nodesLock = new object();

        public event EventHandler<FilesystemNodeManagerUpdatedEventArgs> FilesystemNodeManagerUpdated;


        public FilesystemNodeManager()
        {
            nodes = new Dictionary<string, FilesystemNode>();
        }


        public void AddNodeWithId(FilesystemNode node, String nodeId)
        {
            if (node == null || string.IsNullOrEmpty(nodeId))
                return;
            lock (nodesLock)
            {
                // The dictionary is keyed by the nodeId argument, while the event below reports
                // node.NodeId; the two need not be equal.
                nodes.Set(nodeId, node);
            }

            // Fire update event
            FilesystemNodeManagerUpdatedEventArgs args = new FilesystemNodeManagerUpdatedEventArgs(FilesystemNodeManagerUpdatedEventArgs.ActionType.AddAction, node.NodeId);
            this.OnFilesystemNodeManagerUpdated(args);
        }

        public void DeleteNodeWithId(String nodeId)
        {
            if (String.IsNullOrEmpty(nodeId))
                return;

            FilesystemNode deletedNode = null;
            lock (nodesLock)
            {
                if (nodes.TryGetValue(nodeId, out deletedNode))
                {nodes.Remove(nodeId);}
            }

            // Tell the world
            if (deletedNode != null)
            {
                FilesystemNodeManagerUpdatedEventArgs args = new FilesystemNodeManagerUpdatedEventArgs(FilesystemNodeManagerUpdatedEventArgs.ActionType.RemoveAction, deletedNode.NodeId);
                this.OnFilesystemNodeManagerUpdated(args);
            }

            //Also, tell that this is the last node if there is no more node at all
            bool noMoreNode = false;
            // This check runs even when nothing was removed, so deleting an unknown id on an empty
            // manager still raises RemoveAllAction. Deleting the last node raises RemoveAction,
            // then RemoveAllAction. The count is read under a second lock, so an add from another
            // thread in between suppresses the second event.
            lock (nodesLock)
            {noMoreNode = nodes.Count <= 0;}
            if (noMoreNode)
            {
                FilesystemNodeManagerUpdatedEventArgs args = new FilesystemNodeManagerUpdatedEventArgs(FilesystemNodeManagerUpdatedEventArgs.ActionType.RemoveAllAction, string.Empty);
                this.OnFilesystemNodeManagerUpdated(args);
            }
        }

        public void DeleteAllNodes()
        {
            lock (nodesLock)
            {
                // RemoveAllAction is raised even if the manager was already empty, and its NodeId
                // is the empty string.
                nodes.Clear();
            }

            // Tell the world
            FilesystemNodeManagerUpdatedEventArgs args = new FilesystemNodeManagerUpdatedEventArgs(FilesystemNodeManagerUpdatedEventArgs.ActionType.RemoveAllAction, string.Empty);
            this.OnFilesystemNodeManagerUpdated(args);
        }

        public FilesystemNode NodeWithId(String nodeId)
        {
            if (String.IsNullOrEmpty(nodeId))
                return null;
            
            FilesystemNode node = null;
            lock (nodesLock)
            {nodes.TryGetValue(nodeId, out node);}
            return node;
        }

        public List<FilesystemNode> AllNodes()
        {
            // Returns a new list, so callers can iterate it without the lock while nodes change.
            lock (nodesLock)
            {return nodes.Values.ToList();}
        }

        protected virtual void OnFilesystemNodeManagerUpdated(FilesystemNodeManagerUpdatedEventArgs e)
        {
            // The null-conditional invoke reads the delegate once, so handlers run synchronously
            // and a concurrent unsubscribe cannot null it mid-call.
            FilesystemNodeManagerUpdated?.Invoke(this, e);
        }
    }


    public class FilesystemNodeManagerUpdatedEventArgs : EventArgs
    {
        public enum ActionType { AddAction, RemoveAction, RemoveAllAction}
        public readonly ActionType Action;
        public readonly String NodeId;

        public FilesystemNodeManagerUpdatedEventArgs(ActionType action, String nodeId)
        {
            Action = action;
            NodeId = nodeId;
        }
    }

}
