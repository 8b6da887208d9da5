-- Tables of the audit database, which keeps what instruments record about themselves (AuditStore).
-- Same types as schema.sql; its Instrument, Measurement and Calibration differ from the main
-- database's tables of those names, so it is a database of its own.

CREATE TABLE Instrument (ID INTEGER PRIMARY KEY AUTOINCREMENT, Serial NVARCHAR(16), Type NVARCHAR(16), CPU NVARCHAR(32),
    OriginalType NVARCHAR(16), OriginalSerial NVARCHAR(16), CreationDate DATETIME, BoardRevision NVARCHAR(8),
    Version NVARCHAR(20), Capabilities BLOB, Start DATETIME, [End] DATETIME);
CREATE TABLE Measurement (Instrument INT, StartTime DATETIME, Duration INT, LAeq REAL, LCPeak REAL, LAFMax REAL,
    L10 REAL, L90 REAL, Flags TINYINT);
CREATE TABLE Calibration (Instrument INT, [Time] DATETIME, Level REAL, Offset REAL, Temperature REAL);
CREATE TABLE [Shutdown] (Instrument INT, [Time] DATETIME, UpTime INT, Reason INT, MinTemp REAL, MaxTemp REAL,
    MenuUsage INT, ViewUsage INT);
CREATE TABLE CapabilitiesChange (Instrument INT, [Time] DATETIME, Serial NVARCHAR(16), Type NVARCHAR(16), Capabilities BLOB);
CREATE TABLE FirmwareUpdate (Instrument INT, [Time] DATETIME, Version NVARCHAR(20));
CREATE TABLE DebugAbnormalPacket (Instrument INT, [Time] DATETIME, [Count] INT);
CREATE TABLE Exception (Instrument INT, [Time] DATETIME, Address NVARCHAR(8), Message NVARCHAR(40));
