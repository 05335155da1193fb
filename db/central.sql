-- Central database: plazas, lanes, per-lane transfer state, the blacklist, plate numbers
-- and the procedures the service calls. Tables are kept when the file is loaded again.

CREATE TABLE IF NOT EXISTS mplazas (
    PlazaID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    ServerIPAddress VARCHAR(50) NOT NULL,
    IsSource TINYINT NOT NULL DEFAULT 1,
    Active TINYINT NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS mlaneconfiguration (
    TollLaneID INT NOT NULL PRIMARY KEY,
    LaneIP VARCHAR(50) NOT NULL,
    LaneDatabaseName VARCHAR(64) NOT NULL,
    LaneTypeID INT NOT NULL DEFAULT 1
);

-- One row per lane. BlacklistUpdateTillTime is the newest blacklist SynchTime the lane holds;
-- IsInitTransfer = 0 asks for a full init load.
CREATE TABLE IF NOT EXISTS LaneFastagProcess (
    LaneID INT NOT NULL PRIMARY KEY,
    LaneTypeID INT NOT NULL DEFAULT 1,
    IsDataMove TINYINT NOT NULL DEFAULT 1,
    IsActive TINYINT NOT NULL DEFAULT 0,
    IsBlackListReq TINYINT NOT NULL DEFAULT 1,
    IsInitTransfer TINYINT NOT NULL DEFAULT 0,
    IsUpdate TINYINT NOT NULL DEFAULT 0,
    BlacklistUpdateTime DATETIME NULL,
    BlacklistUpdateTillTime DATETIME(3) NOT NULL DEFAULT '2000-01-01',
    BlacklistMergeTime DATETIME NOT NULL DEFAULT '2000-01-01'
);

-- The central blacklist: one row per tag, SynchTime is when it last changed.
CREATE TABLE IF NOT EXISTS blacklisttags (
    CardID VARCHAR(50) NOT NULL PRIMARY KEY,
    Status VARCHAR(10) NOT NULL,
    EffectiveDate DATETIME(3) NOT NULL,
    ReasonCode VARCHAR(10) NOT NULL,
    BLHID VARCHAR(20) NOT NULL DEFAULT '',
    SynchTime DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3) ON UPDATE CURRENT_TIMESTAMP(3)
);

CREATE TABLE IF NOT EXISTS fastagplatenumbers (
    TagID VARCHAR(50) NOT NULL PRIMARY KEY,
    PlateNumber VARCHAR(20) NOT NULL
);

-- The lanes the transfer passes serve.
CREATE OR REPLACE VIEW servedlanes AS
SELECT p.LaneID, c.LaneIP, c.LaneDatabaseName, p.IsInitTransfer, p.BlacklistUpdateTillTime, p.BlacklistMergeTime
FROM LaneFastagProcess p INNER JOIN mlaneconfiguration c ON p.LaneID = c.TollLaneID
WHERE p.IsDataMove = 1 AND p.IsActive = 1 AND p.IsBlackListReq = 1 AND p.LaneTypeID = 1;

DELIMITER //

-- 1: every lane of type 1. 8: lanes for the diff and the tags they lack. 9: lanes waiting
-- for an init load and the whole blacklist. 10: init load of _LaneID done. 11: _LaneID is
-- up (_IsActive = 1) or down.
CREATE OR REPLACE PROCEDURE USP_Fastag_BlacklistStatus_Get(IN OperationType INT, IN _LaneID INT, IN _IsActive INT)
BEGIN
    IF OperationType = 1 THEN
        SELECT p.LaneID, c.LaneIP, c.LaneDatabaseName, p.IsActive
        FROM LaneFastagProcess p INNER JOIN mlaneconfiguration c ON p.LaneID = c.TollLaneID
        WHERE c.LaneTypeID = 1;
    ELSEIF OperationType = 8 THEN
        SELECT LaneID, LaneIP, LaneDatabaseName, BlacklistUpdateTillTime AS LastSynchTime, BlacklistUpdateTillTime
        FROM servedlanes WHERE IsInitTransfer = 1;
        SELECT CardID, Status, EffectiveDate, ReasonCode, BLHID, SynchTime FROM blacklisttags
        WHERE SynchTime > (SELECT MIN(BlacklistUpdateTillTime) FROM servedlanes WHERE IsInitTransfer = 1);
    ELSEIF OperationType = 9 THEN
        -- The lanes' till-time is the newest SynchTime of the list handed out here; read before
        -- the tag SELECT, so a change in between is sent again by the diff rather than lost.
        UPDATE LaneFastagProcess
        SET BlacklistUpdateTillTime = IFNULL((SELECT MAX(SynchTime) FROM blacklisttags), BlacklistUpdateTillTime)
        WHERE LaneID IN (SELECT LaneID FROM servedlanes WHERE IsInitTransfer = 0);
        SELECT LaneID, LaneIP, LaneDatabaseName, BlacklistMergeTime FROM servedlanes WHERE IsInitTransfer = 0;
        SELECT CardID AS TagID, Status, EffectiveDate, ReasonCode, BLHID, SynchTime FROM blacklisttags;
    ELSEIF OperationType = 10 THEN
        UPDATE LaneFastagProcess
        SET IsInitTransfer = 1, BlacklistMergeTime = NOW()
        WHERE LaneID = _LaneID;
        SELECT 'done' AS RESULT;
    ELSEIF OperationType = 11 THEN
        UPDATE LaneFastagProcess SET IsActive = _IsActive WHERE LaneID = _LaneID;
        SELECT 'done' AS RESULT;
    END IF;
END //

CREATE OR REPLACE PROCEDURE USP_Fastag_PlateNumber_Get()
BEGIN
    SELECT LaneID, LaneIP, LaneDatabaseName FROM servedlanes;
    SELECT TagID, PlateNumber FROM fastagplatenumbers;
END //

DELIMITER ;
