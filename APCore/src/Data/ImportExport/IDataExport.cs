using System.Collections;

namespace LanleLia.Data.ImportExport
{
    /// <summary>
    /// A file format that measurements can be written to. SetupExport takes the values named by
    /// ExportProperties; DoExport then runs in the background and reports through Progress and
    /// Status until it calls back.
    /// </summary>
    public interface IDataExport
    {
        string[] ExportProperties { get; }
        int Progress { get; }
        string Status { get; }
        void SetupExport(IDictionary properties);
        void DoExport(ImportExportCallback callback);
    }
}
