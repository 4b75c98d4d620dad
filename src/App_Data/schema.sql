-- The database AMS, its user, and the plainest tables, views, functions and procedures that the SQL
-- in src/ names. Loading it again keeps what is there.
CREATE DATABASE IF NOT EXISTS AMS CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'amsuser'@'localhost' IDENTIFIED BY '';
CREATE USER IF NOT EXISTS 'amsuser'@'127.0.0.1' IDENTIFIED BY '';
GRANT ALL PRIVILEGES ON AMS.* TO 'amsuser'@'localhost';
GRANT ALL PRIVILEGES ON AMS.* TO 'amsuser'@'127.0.0.1';
FLUSH PRIVILEGES;
USE AMS;

-- Logon and access count (A.EJ.ad)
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

-- issue 4: the routes of TableController.cs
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
