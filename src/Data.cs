/*
 * Plain data for the asset layer: the states an asset's file can be in, and one entry of its
 * revision history.
 */
using System;

namespace Solvitra.AssetManager.Infrastructure.Data
{
    public enum FileStatus { NotInDepot, UpToDate, OutOfDate, CheckedOut, Locked, MarkedForAdd, MarkedForDelete }

    public class RevisionInfo
    {
        public int Revision { get; set; }
        public int ChangeList { get; set; }
        public string Action { get; set; }
        public string User { get; set; }
        public DateTime Date { get; set; }
        public string Description { get; set; }
    }
}
