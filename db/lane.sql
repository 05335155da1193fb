-- One lane database. The init and temp tables have the live table's columns in the same
-- order, because the service swaps them with RENAME TABLE and bulk-copies by position.

CREATE TABLE IF NOT EXISTS ihmclblacklistfinaltagdetails (
    TagID VARCHAR(50) NOT NULL,
    Status VARCHAR(10),
    EffectiveDate DATETIME(3),
    ReasonCode VARCHAR(10),
    BLHID VARCHAR(20),
    SynchTime DATETIME(3),
    UNIQUE KEY UK_TagID (TagID)
);
CREATE TABLE IF NOT EXISTS ihmclblacklistfinaltagdetailstemp LIKE ihmclblacklistfinaltagdetails;
CREATE TABLE IF NOT EXISTS ihmclblacklistfinaltagdetailsinit LIKE ihmclblacklistfinaltagdetails;

CREATE TABLE IF NOT EXISTS fastagblacklistupdatehistory (
    ProjectID INT NOT NULL,
    PlazaID INT NOT NULL,
    LastUPdatetime DATETIME,
    BlKSyncTime DATETIME,
    NetworkStatus VARCHAR(50),
    PRIMARY KEY (ProjectID, PlazaID)
);

CREATE TABLE IF NOT EXISTS mfastagdetails (
    TagID VARCHAR(50) NOT NULL PRIMARY KEY,
    PlateNumber VARCHAR(20)
);
CREATE TABLE IF NOT EXISTS mfastagdetailstemp LIKE mfastagdetails;
