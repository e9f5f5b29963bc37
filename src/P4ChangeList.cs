/*
 * Wraps one pending Perforce changelist for the asset layer: it gives its number and its files as
 * depot paths or, through the workspace view, as local paths, and adds files to it with the
 * manager's connected client.
 */
using System.Collections.Generic;
using System.Linq;
using Perforce.P4;
using Solvitra.AssetManager.Interfaces;

namespace Solvitra.AssetManager.P4API
{
    // A pending changelist of the workspace, with the files open in it when it was listed.
    public class P4ChangeList : IChangeList
    {
        private readonly Changelist _changelist;
        private readonly P4AssetManager _assetManager;

        internal P4ChangeList(Changelist changelist, P4AssetManager assetManager)
        {
            _changelist = changelist;
            _assetManager = assetManager;
        }

        public uint Number => (uint)_changelist.Id;

        public IList<string> AssetDepotPaths => _changelist.Files.Select(p => p.DepotPath.Path).ToList();

        /// <summary>
        /// Each local path costs one mapping query through the workspace.
        /// </summary>
        public IList<string> AssetLocalPaths => this.AssetDepotPaths.Select(p => p.ToLocalPath(_assetManager)).ToList();

        public void MarkAssetForAdd(string localPath, string type)
        {
            // -c puts the add into this changelist and -t gives the file type.
            _assetManager.Client.AddFiles(new Options { { "-c", _changelist.Id.ToString() }, { "-t", type } }, localPath.ToFileSpec());
        }
    }
}
