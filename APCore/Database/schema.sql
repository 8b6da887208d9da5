-- Tables and columns the program's SQL reads and writes, in their plainest form. The starter
-- database data.piapd and the settings database are made from this file; the audit database
-- from audit.sql. Types are those the readers read: INT (GetInt), REAL (GetFloat),
-- DATETIME (GetDateTime), BIT (bool), NVARCHAR (GetString), BLOB (byte[]). An ID column is the
-- row's identity, read back with SELECT @@IDENTITY.

CREATE TABLE Info (Name NVARCHAR(50), Value NVARCHAR(255));
INSERT INTO Info (Name, Value) VALUES ('ID', lower(hex(randomblob(16))));
INSERT INTO Info (Name, Value) VALUES ('AudioStorage', 'SharedFolder');

-- Instruments and how to reach them (Serial/Type for downloaded meters, the rest for networked ones).
CREATE TABLE Instrument (ID INTEGER PRIMARY KEY AUTOINCREMENT, Serial NVARCHAR(50), Type NVARCHAR(50),
    IDChar NVARCHAR(10), Name NVARCHAR(100), Latitude DECIMAL, Longitude DECIMAL, Extra NVARCHAR(255), [Group] NVARCHAR(100));
CREATE TABLE IConnection (ID INTEGER PRIMARY KEY AUTOINCREMENT, Type NVARCHAR(50), COMPort NVARCHAR(20), BaudRate INT,
    Parity NVARCHAR(20), DataBits INT, StopBits NVARCHAR(20), Handshake NVARCHAR(20), TelephoneNumber NVARCHAR(50),
    IPAddress NVARCHAR(50), MACAddress NVARCHAR(50), PortNumber INT, DeviceName NVARCHAR(100), Instrument INT,
    AutoReconnect BIT, IdleDisconnect INT);

-- Measurements; Instrument holds the serial number, or the Instrument ID where a driver stores that.
CREATE TABLE Measurement (ID INTEGER PRIMARY KEY AUTOINCREMENT, Name NVARCHAR(100), Type NVARCHAR(50),
    StartTime DATETIME, EndTime DATETIME, RecalDue DATETIME, Instrument NVARCHAR(50), Instrument2 NVARCHAR(50),
    Class NVARCHAR(50), Notes NVARCHAR(4000), Person INT, Place INT, Project INT, LastFactoryCal DATETIME,
    CalibrationBefore INT, CalibrationAfter INT, Picture BLOB, Preview BLOB, VoiceTag BLOB, Favourite BIT DEFAULT 0,
    Deleted BIT DEFAULT 0, LastUsed DATETIME, ParameterData NVARCHAR(4000), Latitude REAL, Longitude REAL,
    Defender NVARCHAR(255), SequenceNum INT);
CREATE TABLE MeasurementValue (ID INTEGER PRIMARY KEY AUTOINCREMENT, Name NVARCHAR(255), Value NVARCHAR(4000),
    Units NVARCHAR(50), ParameterData NVARCHAR(4000), Measurement INT);
CREATE INDEX MeasurementValueMeasurement ON MeasurementValue (Measurement);
CREATE TABLE MeasurementIndex (Instrument INT, Type NVARCHAR(50), IdxDay DATETIME);

CREATE TABLE Calibration (ID INTEGER PRIMARY KEY AUTOINCREMENT, [Time] DATETIME, RecalDue DATETIME,
    Instrument NVARCHAR(50), Notes NVARCHAR(4000), Place INT, LastFactoryCal DATETIME, ParameterData NVARCHAR(4000));
CREATE TABLE CalibrationValue (ID INTEGER PRIMARY KEY AUTOINCREMENT, Name NVARCHAR(255), Value NVARCHAR(4000),
    Units NVARCHAR(50), ParameterData NVARCHAR(4000), Measurement INT);

-- Time histories: Data holds the encoded samples, StorageRate the milliseconds between them.
CREATE TABLE TimeHistory (ID INTEGER PRIMARY KEY AUTOINCREMENT, Instrument NVARCHAR(50), Measurement INT,
    StartTime DATETIME, EndTime DATETIME, Data BLOB, Name NVARCHAR(50), Units NVARCHAR(50), StorageRate REAL,
    ParameterData NVARCHAR(4000));
CREATE INDEX TimeHistoryTime ON TimeHistory (StartTime);
CREATE TABLE TimeHistorySegment (ID INTEGER PRIMARY KEY AUTOINCREMENT, Name NVARCHAR(50), Units NVARCHAR(50),
    ParameterData NVARCHAR(4000), Data BLOB, Event INT);
CREATE TABLE TimeHistoryMarker (ID INTEGER PRIMARY KEY AUTOINCREMENT, Instrument NVARCHAR(50), Measurement INT,
    StartTime DATETIME, EndTime DATETIME, Type NVARCHAR(100), Label NVARCHAR(255), Name NVARCHAR(255), ParameterData NVARCHAR(4000));
CREATE TABLE THAudioMarker (ID INTEGER PRIMARY KEY AUTOINCREMENT, Instrument NVARCHAR(50), Measurement INT,
    StartTime DATETIME, EndTime DATETIME, Type NVARCHAR(100), Label NVARCHAR(255), Name NVARCHAR(255), Exclude BIT DEFAULT 0,
    ParameterData NVARCHAR(4000));

CREATE TABLE Audio (ID INTEGER PRIMARY KEY AUTOINCREMENT, Instrument NVARCHAR(50), Measurement INT, StartTime DATETIME,
    EndTime DATETIME, Filename NVARCHAR(255), Thumbnail BLOB, ParameterData NVARCHAR(4000));
CREATE TABLE VoiceTag (ID INTEGER PRIMARY KEY AUTOINCREMENT, Instrument NVARCHAR(50), Measurement INT, Data BLOB,
    ParameterData NVARCHAR(4000));

-- Organisation: people, places, projects (ParentProject: the enclosing project) and groups of measurements.
CREATE TABLE Person (ID INTEGER PRIMARY KEY AUTOINCREMENT, Identifier NVARCHAR(100), FirstNames NVARCHAR(100),
    LastName NVARCHAR(100), Department NVARCHAR(100), Notes NVARCHAR(4000), Picture BLOB);
CREATE TABLE Place (ID INTEGER PRIMARY KEY AUTOINCREMENT, Name NVARCHAR(100), Building NVARCHAR(100), Site NVARCHAR(100),
    Notes NVARCHAR(4000), Picture BLOB);
CREATE TABLE Project (ID INTEGER PRIMARY KEY AUTOINCREMENT, Name NVARCHAR(100), ParentProject INT, Notes NVARCHAR(4000),
    Picture BLOB);
CREATE TABLE GroupTab (ID INTEGER PRIMARY KEY AUTOINCREMENT, Name NVARCHAR(100), Notes NVARCHAR(4000));
CREATE TABLE GroupLink (GroupID INT, Measurement INT);

-- Logged events of networked instruments, exchanged through measurement transfer packages.
CREATE TABLE Alarm (ID INTEGER PRIMARY KEY AUTOINCREMENT, Instrument INT, [Time] DATETIME, ParameterData NVARCHAR(4000));
CREATE TABLE Alert (ID INTEGER PRIMARY KEY AUTOINCREMENT, Instrument INT, [Time] DATETIME, ParameterData NVARCHAR(4000));
CREATE TABLE Command (ID INTEGER PRIMARY KEY AUTOINCREMENT, Instrument INT, [Time] DATETIME, ParameterData NVARCHAR(4000));
CREATE TABLE Weather (ID INTEGER PRIMARY KEY AUTOINCREMENT, Instrument INT, StartTime DATETIME, EndTime DATETIME,
    ParameterData NVARCHAR(4000));
CREATE TABLE Flight (ID INTEGER PRIMARY KEY AUTOINCREMENT, [Time] DATETIME, ParameterData NVARCHAR(4000));
CREATE TABLE FlightValue (ID INTEGER PRIMARY KEY AUTOINCREMENT, Name NVARCHAR(255), Value NVARCHAR(4000),
    Units NVARCHAR(50), ParameterData NVARCHAR(4000), Measurement INT);
CREATE TABLE Event (ID INTEGER PRIMARY KEY AUTOINCREMENT, Instrument INT, StartTime DATETIME, EndTime DATETIME, Flight INT,
    ParameterData NVARCHAR(4000));
CREATE TABLE EventValue (ID INTEGER PRIMARY KEY AUTOINCREMENT, Name NVARCHAR(255), Value NVARCHAR(4000),
    Units NVARCHAR(50), ParameterData NVARCHAR(4000), Measurement INT);

-- Settings database: hearing protectors (APV: assumed protection value per octave band) and report templates.
CREATE TABLE Defender (Manufacturer NVARCHAR(100), Name NVARCHAR(100), Type NVARCHAR(50), Approval NVARCHAR(100),
    Notes NVARCHAR(4000), APV31 REAL, APV63 REAL, APV125 REAL, APV250 REAL, APV500 REAL, APV1000 REAL, APV2000 REAL,
    APV4000 REAL, APV8000 REAL, APV16000 REAL, Favourite BIT DEFAULT 0);
CREATE TABLE ReportCategory (ID INTEGER PRIMARY KEY AUTOINCREMENT, Name NVARCHAR(100), Description NVARCHAR(255));
CREATE TABLE Report (ID INTEGER PRIMARY KEY AUTOINCREMENT, Name NVARCHAR(100), Description NVARCHAR(255),
    Filename NVARCHAR(255), Hash NVARCHAR(64), Category INT);
CREATE TABLE AircraftType (Value NVARCHAR(100));
CREATE TABLE Operator (Value NVARCHAR(100));
