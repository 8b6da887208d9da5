// Stand-in for the VistaDB engine's shared types (VistaDB is not served): open modes, XML transfer
// modes and the operation callback used while packing.
namespace VistaDB
{
    public enum VistaDBDatabaseOpenMode
    {
        NonexclusiveReadWrite
    }

    /// <summary>ExportStructureAndData writes each table's definition with its rows.</summary>
    public enum VistaDBXmlWriteMode
    {
        ExportStructureAndData
    }

    /// <summary>AppendAll adds the file's rows to the tables, creating tables that are missing.</summary>
    public enum VistaDBXmlReadMode
    {
        AppendAll
    }

    public enum VistaDBOperationStatusTypes
    {
        Pack
    }

    /// <summary>Progress of a long operation on one object (a table) of the database.</summary>
    public interface IVistaDBOperationCallbackStatus
    {
        string ObjectName { get; }
        VistaDBOperationStatusTypes Operation { get; }
        int Progress { get; }
    }

    public delegate void OperationCallbackDelegate(IVistaDBOperationCallbackStatus status);
}
