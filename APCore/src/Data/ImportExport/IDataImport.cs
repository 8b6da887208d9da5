using System.Collections;

namespace LanleLia.Data.ImportExport
{
    /// <summary>
    /// A file format that can be read into the database. SetupImport takes the values named by
    /// ImportProperties ("FileName", "Database", ...); DoImport then runs in the background and
    /// reports through Progress and Status until it calls back.
    /// </summary>
    public interface IDataImport
    {
        string Name { get; }
        string FileExtension { get; }
        string[] ImportProperties { get; }
        int Progress { get; }
        string Status { get; }
        void SetupImport(IDictionary properties);
        void DoImport(ImportExportCallback callback);
    }
}
