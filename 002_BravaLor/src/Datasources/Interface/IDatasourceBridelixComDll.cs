/*
 * Exposes a datasource to COM clients through two interfaces. A dual interface takes settings as
 * one string and offers test, export and request calls. A dispatch-only event interface raises
 * progress and log messages back to the client.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;



namespace BravaLor.Datasources.Interface
{
    // Published interface (public interface)
    [ComVisible(true)]
    [Guid("EB47AF43-960D-43B8-B361-EF87FE883491")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDatasourceBridelixComDll
    {
        void SetSettings(string aSettings);
        string Test();
        bool ExportData(string aFileName);
        string RequestData(int aCount);
    }

    /// <summary>
    /// IDispatch-only, so late-bound clients can sink these events by name.
    /// </summary>
    [ComVisible(true)]
    [Guid("E1336E3D-0B3C-41BC-B01F-31C2C12D2909")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IDatasourceBridelixComDllEvents
    {
        void OnProgress(int ExportIndex, int RecordCount);
        void OnLog(string Log);
    }
}
