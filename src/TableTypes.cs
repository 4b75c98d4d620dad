// Small types of the TableController files: the progress of PUTPROGRESS, the answers' JSON options, the log's act
// types, and the namespaces that they import and take nothing from.
using Jil;
using TWebApi;

namespace AmsServer
{
    /// <summary>The progress of a query by its id, read back by TWebUtil.DownloadProgress (DonwloadMonitor).</summary>
    public static class AmsServerPage
    {
        public static void SetProgress(ulong id, uint index, uint maxIndex) =>
            TWebUtil.Progress[id.ToString()] = new TWebUtil.ProgressRec { Index = (int)index, MaxIndex = (int)maxIndex };

        public static void SetProgress(ulong id, uint index) => TWebUtil.Progress[id.ToString()].Index = (int)index;

        /// <summary>The query is done: its progress goes.</summary>
        public static void SetProgress(ulong id) => TWebUtil.Progress.TryRemove(id.ToString(), out _);
    }

    public static class Op
    {
        public static readonly Options SerializationOptions = Options.Default;
    }

    /// <summary>The act types that the operations log (oplog.ActType) keeps.</summary>
    public enum ActFormType : byte
    {
        Insert = 1,
        Update = 2,
    }
}

namespace AmsServer.Libs { }
namespace PrivaVan.AmsServer.Libs { }
