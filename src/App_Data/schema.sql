-- The database AMS, its user, and the plainest tables, views, functions and procedures that the SQL
-- in src/ names. Loading it again keeps what is there.
CREATE DATABASE IF NOT EXISTS AMS CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'amsuser'@'localhost' IDENTIFIED BY '';
CREATE USER IF NOT EXISTS 'amsuser'@'127.0.0.1' IDENTIFIED BY '';
GRANT ALL PRIVILEGES ON AMS.* TO 'amsuser'@'localhost';
GRANT ALL PRIVILEGES ON AMS.* TO 'amsuser'@'127.0.0.1';
FLUSH PRIVILEGES;
USE AMS;

-- Logon and access count (HandlerTables.SqlTexts)
CREATE TABLE IF NOT EXISTS mssuser (
    mssId INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
    mssUser VARCHAR(50) NOT NULL,
    mssPasswd VARCHAR(100) NOT NULL DEFAULT '',
    mssActive CHAR(1) NOT NULL DEFAULT 'Y',
    iReturn INT NOT NULL DEFAULT 0,
    sReturn VARCHAR(100) NOT NULL DEFAULT '',
    UNIQUE KEY (mssUser)
);
CREATE TABLE IF NOT EXISTS webpath (
    wpId INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
    wApName VARCHAR(20) NOT NULL DEFAULT 'AM',
    wpCat VARCHAR(30) NOT NULL DEFAULT '',
    wpName VARCHAR(100) NOT NULL DEFAULT '',
    wpCode VARCHAR(30) NOT NULL DEFAULT '',
    wpUnit VARCHAR(30) NOT NULL DEFAULT '',
    wpUnitImg VARCHAR(200) NOT NULL DEFAULT '',
    wpUnitThumbImg VARCHAR(200) NOT NULL DEFAULT '',
    wpImgId INT UNSIGNED NOT NULL DEFAULT 0,
    imgPath VARCHAR(200) NOT NULL DEFAULT '',
    isDataProvider CHAR(1) NOT NULL DEFAULT 'N',
    active CHAR(1) NOT NULL DEFAULT 'Y',
    accessCount INT UNSIGNED NOT NULL DEFAULT 0
);
INSERT INTO webpath (wApName, wpCat, wpName)
    SELECT 'AM', 'Application', 'AM' FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM webpath WHERE wApName = 'AM');

-- Counters of XSqlController's xcommand (<table>_lock)
CREATE TABLE IF NOT EXISTS tbstaff_lock (
    cnt INT NOT NULL,
    prslen INT NOT NULL,
    keyid INT NOT NULL
);

-- The SignalR hub (WebAmsServerHub)
CREATE TABLE IF NOT EXISTS tbstaff (
    Id INT UNSIGNED NOT NULL PRIMARY KEY,
    Code VARCHAR(30) NOT NULL DEFAULT '',
    Name VARCHAR(100) NOT NULL DEFAULT '',
    FingerAdmin TINYINT UNSIGNED NOT NULL DEFAULT 0,
    Photo LONGBLOB NULL,
    RandNo SMALLINT UNSIGNED NOT NULL DEFAULT 0,
    Locked TINYINT UNSIGNED NOT NULL DEFAULT 0,
    KEY (Code)
);
CREATE TABLE IF NOT EXISTS tbattlog (
    Id INT UNSIGNED NOT NULL,
    TimeHappen INT NOT NULL,
    Direction TINYINT UNSIGNED NOT NULL,
    KEY (Id, TimeHappen)
);
CREATE TABLE IF NOT EXISTS tbcard (
    Id INT UNSIGNED NOT NULL,
    Card BIGINT UNSIGNED NOT NULL,
    PRIMARY KEY (Id, Card),
    KEY (Card)
);
CREATE TABLE IF NOT EXISTS tbfingertemplates (
    Id INT UNSIGNED NOT NULL,
    Sub INT UNSIGNED NOT NULL,
    Template BLOB NOT NULL,
    PRIMARY KEY (Id, Sub)
);
CREATE TABLE IF NOT EXISTS tbsetting (
    Notice TEXT NOT NULL
);
INSERT INTO tbsetting (Notice) SELECT '' FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM tbsetting);
-- The numbers that WebAmsServerHub.Command hands out (IncGetNo): per Id, who took which number.
CREATE TABLE IF NOT EXISTS tbnextno (
    Id INT NOT NULL,
    User INT NOT NULL,
    NextNo INT NOT NULL,
    PRIMARY KEY (Id, User, NextNo)
);
DROP FUNCTION IF EXISTS complete_trim;
DROP FUNCTION IF EXISTS BLOB_length;
DELIMITER //
-- The text without leading or trailing spaces, tabs, line breaks and NUL characters.
CREATE FUNCTION complete_trim(s TEXT) RETURNS TEXT DETERMINISTIC
BEGIN
    RETURN REGEXP_REPLACE(s, '^[ \\t\\r\\n\\0]+|[ \\t\\r\\n\\0]+$', '');
END//
-- The length in bytes, 0 for NULL.
CREATE FUNCTION BLOB_length(b LONGBLOB) RETURNS INT UNSIGNED DETERMINISTIC
BEGIN
    RETURN IFNULL(LENGTH(b), 0);
END//
DELIMITER ;

-- TableController.Requests.cs and TableController.SearchAndRecord.cs
-- The operations log that TWebUtil.UploadOplog/Log/LogErrUpdate/GetParentLogInfo and TConnection.Log/WriteLogin keep
CREATE TABLE IF NOT EXISTS oplog (
    Id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
    UserId VARCHAR(20) NOT NULL DEFAULT '',
    UserType TINYINT UNSIGNED NOT NULL DEFAULT 0,
    ActForm VARCHAR(50) NOT NULL DEFAULT '',
    ActType TINYINT UNSIGNED NOT NULL DEFAULT 0,
    Info TEXT,
    Result TEXT,
    LogTime DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

-- TableController.FieldsAndTranNumbers.cs and TableController.PutQueries.cs
-- The last transaction number per type and station (ApplyTranNoAsync)
CREATE TABLE IF NOT EXISTS TranIdMan (
    TranType SMALLINT NOT NULL,
    StationId INT UNSIGNED NOT NULL DEFAULT 0,
    TranNo INT UNSIGNED NOT NULL DEFAULT 0,
    User VARCHAR(50) NOT NULL DEFAULT '',
    PRIMARY KEY (TranType, StationId)
);

-- TableController.IdsAndUpload.cs, TableController.FilesMarksAndSignatories.cs and TableController.SignatoriesAndCode.cs
-- The signatories of a user's form (SaveSignatories7/GetSignatories7), and the lines that GetSignatories8 prints
CREATE TABLE IF NOT EXISTS signatories (
    UserId INT UNSIGNED NOT NULL,
    UserType TINYINT UNSIGNED NOT NULL,
    ActForm TINYINT UNSIGNED NOT NULL,
    No TINYINT UNSIGNED NOT NULL,
    Name1 VARCHAR(100) NOT NULL DEFAULT '',
    Name2 VARCHAR(100) NOT NULL DEFAULT '',
    Position VARCHAR(100) NOT NULL DEFAULT '',
    ReviewOrAudit INT NOT NULL DEFAULT 0,
    PRIMARY KEY (UserId, UserType, ActForm, No)
);
CREATE OR REPLACE VIEW no_name_position_view AS
    SELECT No, TRIM(CONCAT(Name1, ' ', Name2)) AS Name, Position,
        IF(ReviewOrAudit = 0, 'Reviewed by', 'Audited by') AS Heading,
        CAST(GREATEST(CHAR_LENGTH(TRIM(CONCAT(Name1, ' ', Name2))), CHAR_LENGTH(Position)) AS UNSIGNED) AS Width,
        UserId AS user_id, UserType AS user_type, ActForm AS act_form
    FROM signatories ORDER BY No;
DROP PROCEDURE IF EXISTS Sp_Business_SignatoryDel;
DROP PROCEDURE IF EXISTS Sp_Business_SignatoryUpd;
DELIMITER //
CREATE PROCEDURE Sp_Business_SignatoryDel(IN pUserId INT UNSIGNED, IN pUserType TINYINT UNSIGNED, IN pActForm TINYINT UNSIGNED)
BEGIN
    DELETE FROM signatories WHERE UserId = pUserId AND UserType = pUserType AND ActForm = pActForm;
END //
CREATE PROCEDURE Sp_Business_SignatoryUpd(IN pUserId INT UNSIGNED, IN pUserType TINYINT UNSIGNED, IN pActForm TINYINT UNSIGNED,
    IN pNo TINYINT UNSIGNED, IN pName1 VARCHAR(100), IN pName2 VARCHAR(100), IN pPosition VARCHAR(100), IN pReviewOrAudit INT)
BEGIN
    REPLACE INTO signatories (UserId, UserType, ActForm, No, Name1, Name2, Position, ReviewOrAudit)
        VALUES (pUserId, pUserType, pActForm, pNo, pName1, pName2, pPosition, pReviewOrAudit);
END //
DELIMITER ;

-- The routes of TableController.cs
-- Settings by section and name (TAppRegistry; the name '' is a section's default value).
CREATE TABLE IF NOT EXISTS appregistry (
    section VARCHAR(50) NOT NULL,
    name VARCHAR(50) NOT NULL,
    value TEXT,
    PRIMARY KEY (section, name)
);
-- Logins and log-outs (company), TableReference "log".
CREATE TABLE IF NOT EXISTS tbl_log (
    id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
    wn VARCHAR(50),
    wsdate INT,
    wstime VARCHAR(12),
    wsqlfile VARCHAR(100),
    wremarks TEXT,
    wcompany VARCHAR(50),
    wproduct VARCHAR(50)
);
-- Transaction numbers (newtranno, tranexist): the row with date 0 holds the counters.
CREATE TABLE IF NOT EXISTS params (
    id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
    date INT NOT NULL DEFAULT 0,
    wncanceled TINYINT NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS dbref (
    wn VARCHAR(50),
    updatelog TEXT,
    updatelog2 TEXT,
    updatetime VARCHAR(12),
    updatedate INT
);
CREATE TABLE IF NOT EXISTS sys_params (
    id INT NOT NULL PRIMARY KEY,
    mn_admin BIGINT
);
-- TableReference "subac" and "signatories"; a, b, c are the checker, approver and preparer.
CREATE TABLE IF NOT EXISTS tbl_subac (
    id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
    wn BIGINT,
    signdate INT
);
CREATE TABLE IF NOT EXISTS tbl_signatories (
    signid INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
    wn INT,
    signtyp VARCHAR(30),
    wname VARCHAR(100),
    signdoc VARCHAR(100),
    signrole VARCHAR(50),
    signdate INT,
    a INT NOT NULL DEFAULT 0,
    b INT NOT NULL DEFAULT 0,
    c INT NOT NULL DEFAULT 0
);
-- Entry codes (newcode): ids 0 to 8 per code, kept as text (a found code's id becomes "[branch]branch").
CREATE TABLE IF NOT EXISTS is_code (
    id VARCHAR(30) NOT NULL DEFAULT '0',
    wcode VARCHAR(30),
    wdesc VARCHAR(100),
    pp0 VARCHAR(20),
    pp2 DATE,
    pp3 VARCHAR(100),
    pp4 INT NOT NULL DEFAULT 0,
    tranlink INT NOT NULL DEFAULT 0
);
-- The progress of uploads (uploadfile), by table and user id.
CREATE TABLE IF NOT EXISTS upload_progress (
    tablename VARCHAR(64) NOT NULL,
    userid VARCHAR(20) NOT NULL,
    progress TEXT,
    PRIMARY KEY (tablename, userid)
);
