/*
 * Declares datasource contracts in a blocking and a Task-based form: test, preview records as
 * text, and export records into files holding RecordsPerFile records each, returning a sequence of
 * strings.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

#pragma warning disable 1591
namespace BravaLor.Datasources.Interface
{
    /// <summary>
    /// Synchonous interface for datasources.
    /// </summary>
    public interface IDatasource
    {
        void Test();
        string Preview(int Count = 100);
        IEnumerable<string> ToFiles(string Path, string Name, int RecordsPerFile);
    }

    /// <summary>
    /// Interface for datasources.
    /// </summary>
    public interface IDatasourceAsync
    {
        Task<bool> TestAsync();
        /// <summary>
        /// Unlike Preview, the async form pages with Skip as well as Take.
        /// </summary>
        Task<string> PreviewAsync(int Skip = 0, int Take = 100);
        Task<IEnumerable<string>> ToFilesAsync(string Path, string Name, int RecordsPerFile);
    }
}
