using System;
using System.Runtime.InteropServices;

namespace AfasOnlineDatasourceDll
{
    /// <summary>
    /// These signatures must match the IAfasOnlineApiEvents methods of the same name.
    /// </summary>
    public delegate void ProgressEventHandler(int ExportIndex, int RecordCount);
    public delegate void LogEventHandler(string Log);

    [ComVisible(true)]
    [Guid("0B9BBFDD-7B17-42CC-A684-D111AED95EE8")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IAfasOnlineApi
    {
        bool Connected { get; }

        int ExportIndex { get; }

        int RecordCount { get; }

        bool ExportData(string aFileName);

        string RequestData(int aCount);

        void SetSettings(string aSettings);

        string Test();
    }

    /// <summary>
    /// Dispatch-only event interface for COM clients. Its Guid and member signatures form the
    /// contract that registered clients bind to.
    /// </summary>
    [ComVisible(true)]
    [Guid("972283FF-C4DF-4AEE-BA37-B9B196B0E77E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IAfasOnlineApiEvents
    {
        // - Support creator to catch events
        void OnProgress(int ExportIndex, int RecordCount);
        void OnLog(string Log);
    }
}
