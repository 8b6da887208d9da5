namespace LanleLia.Data.ImportExport
{
    /// <summary>
    /// Called once an import or export running in the background has finished.
    /// </summary>
    public delegate void ImportExportCallback();
}
