-- Schema of the template database SnapshotStore.sdf: a SQLite file that the SQL Server Compact
-- stand-in (stubs/SqlServerCe) opens. Built with: sqlite3 SnapshotStore.sdf < SnapshotStore.sql
-- Sizes follow the insert parameters of the ORMappers and the queries of SqlCeDataLayer.cs. FLOAT
-- (not REAL) makes the stand-in read a double; BIT reads as bool, INT as int, DATETIME as DateTime.

CREATE TABLE Servers (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    ServerType NVARCHAR(10),
    State NVARCHAR(15),
    FetchTime DATETIME,
    Timeout INT,
    Message NVARCHAR(300),
    Host NVARCHAR(100),
    HostPort INT,
    Address NVARCHAR(100),
    AddressBackup NVARCHAR(100),
    Name NVARCHAR(100),
    Version NVARCHAR(10),
    PVersion NVARCHAR(10),
    ProductVersion NVARCHAR(10),
    MacAddress NVARCHAR(20),
    Company NVARCHAR(100),
    CompanyURL NVARCHAR(100),
    SupportEmail NVARCHAR(40),
    SupportPhone NVARCHAR(20),
    ConsoleID NVARCHAR(15),
    Buzzer BIT,
    TemperatureUnit NVARCHAR(100),
    PreviousServerId INT,
    NextServerId INT
);
CREATE INDEX IX_Servers_Address_HostPort_FetchTime ON Servers (Address, HostPort, FetchTime);
CREATE INDEX IX_Servers_FetchTime ON Servers (FetchTime);

CREATE TABLE Devices (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    ParentServerID INT,
    DeviceId NVARCHAR(100),
    Name NVARCHAR(100),
    Type NVARCHAR(100),
    Available BIT,
    [Index] INT
);
CREATE INDEX IX_Devices_ParentServerID ON Devices (ParentServerID);

CREATE TABLE Sensors (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    ParentDeviceID INT,
    [Index] INT,
    Name NVARCHAR(100),
    Value FLOAT,
    NiceName NVARCHAR(100),
    Min FLOAT,
    Max FLOAT,
    Type INT
);
CREATE INDEX IX_Sensors_ParentDeviceID ON Sensors (ParentDeviceID);

CREATE TABLE Alarms (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    ParentSensorID INT,
    AlarmNumber INT,
    LimitType NVARCHAR(10),
    [Limit] FLOAT,
    State NVARCHAR(10),
    NotificationType NCHAR(20),
    DeviceID NVARCHAR(100),
    SensorField NVARCHAR(100)
);
CREATE INDEX IX_Alarms_ParentSensorID ON Alarms (ParentSensorID);

CREATE TABLE Cameras (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    ParentServerID INT,
    ImageURI NVARCHAR(1024),
    Model NVARCHAR(100),
    RecordId INT
);
CREATE INDEX IX_Cameras_ParentServerID ON Cameras (ParentServerID);

CREATE TABLE Events (
    Timestamp DATETIME,
    MessageCategory NVARCHAR(100),
    MessageType NVARCHAR(100),
    Message NVARCHAR(4000)
);
CREATE INDEX IX_Events_Timestamp ON Events (Timestamp);

CREATE TABLE SystemInfo (
    DBVersion INT
);
INSERT INTO SystemInfo (DBVersion) VALUES (2);

-- Deleting a snapshot (DELETE FROM Servers) takes its devices, sensors, alarms and cameras along.
CREATE TRIGGER Servers_DeleteChildren AFTER DELETE ON Servers BEGIN
    DELETE FROM Devices WHERE ParentServerID = OLD.ID;
    DELETE FROM Cameras WHERE ParentServerID = OLD.ID;
END;
CREATE TRIGGER Devices_DeleteChildren AFTER DELETE ON Devices BEGIN
    DELETE FROM Sensors WHERE ParentDeviceID = OLD.ID;
END;
CREATE TRIGGER Sensors_DeleteChildren AFTER DELETE ON Sensors BEGIN
    DELETE FROM Alarms WHERE ParentSensorID = OLD.ID;
END;
