/*
 * Contracts between callers and the version-control side: an IAssetManager connects, hands out
 * IAsset objects for a local or depot path and lists pending changelists by number. Each IAsset
 * carries its paths, revision and changelist and offers the file operations, while an IChangeList
 * names the files open in it and can take new adds.
 */
using System.Collections.Generic;
using Solvitra.AssetManager.Infrastructure.Data;

namespace Solvitra.AssetManager.Interfaces
{
    public interface IAsset
    {
        string Action { get; set; }
        IAssetManager AssetManager { get; }
        IChangeList ChangeList { get; set; }
        string DepotPath { get; set; }
        int Revision { get; set; }
        string LocalPath { get; set; }
        FileStatus FileStatus { get; }
        IList<RevisionInfo> GetHistory(int maxHistoryLength = 100, int latestChangelist = 0, int oldestRevision = 0, int newestRevision = int.MaxValue);
        RevisionInfo GetRevisionInfo(int revision = 0);
        bool Checkout(bool lockAsset);
        bool GetLatest(bool force);
        bool GetPrevious(bool force);
        bool IsReadonly();
        bool Lock();
        bool MarkForAdd();
        bool MarkForAdd(string type);
        bool MarkForDelete();
        bool Move(IChangeList newChangeList);
        bool Move(uint newChangeListNumber);
        bool MoveAsset(string newFilePath);
        bool Revert(bool removeFromChangeList = true);
        bool SetReadonly(bool flag);
    }

    public interface IAssetManager
    {
        /// <summary>
        /// Keyed by changelist number; P4AssetManager queries the server anew on each read.
        /// </summary>
        IDictionary<uint, IChangeList> ChangeLists { get; }
        void Connect();
        IAsset GetAsset(string path);
    }

    public interface IChangeList
    {
        uint Number { get; }
        IList<string> AssetLocalPaths { get; }
        IList<string> AssetDepotPaths { get; }
        void MarkAssetForAdd(string localPath, string type);
    }
}
