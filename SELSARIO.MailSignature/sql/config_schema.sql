-- Configuration database of the signature engine, in MariaDB's dialect (MariaDB stands in for
-- SQL Server). Loaded by scripts/db.sh into an empty database. Column names and types are the
-- ones SignatureConfigurationCache reads: INT where the code casts (int), BIGINT for the cache ID,
-- LONGBLOB for images. Every change to a configuration table adds a row to SignatureChanges;
-- GetCurrentCacheID returns the latest, and the engine's change watch reads that table.

CREATE TABLE Signatures (
  sigID INT NOT NULL PRIMARY KEY,                 -- > 0
  SortOrder INT NOT NULL DEFAULT 0,               -- row order is priority: first match wins
  sigName VARCHAR(255) NOT NULL,
  selection CHAR(1) NOT NULL DEFAULT 'G',         -- 'R' rule, otherwise group, user or ou= DN
  selectionRule VARCHAR(255) NULL,
  selectionGroup VARCHAR(1024) NULL,
  signature LONGTEXT NULL,                        -- HTML
  plainTextSignature LONGTEXT NULL,
  image LONGBLOB NULL,                            -- BinaryFormatter byte[][]
  imgID LONGBLOB NULL,                            -- BinaryFormatter string[] (file names in <img src>)
  insertInto CHAR(1) NOT NULL DEFAULT 'A',        -- A all, N new only, R replies only
  sigPlacement CHAR(1) NOT NULL DEFAULT 'N',      -- N reply position, H header, F footer
  configurationType CHAR(1) NOT NULL DEFAULT 'M', -- M main only, B main and linked, L linked only
  ConvertPlainToHTML CHAR(1) NOT NULL DEFAULT 'N',
  ModifierName VARCHAR(255) NULL,
  HeaderCode LONGTEXT NULL
);

CREATE TABLE SubSignatures (
  SubSigID INT NOT NULL PRIMARY KEY,
  SubSignatureName VARCHAR(255) NOT NULL,
  HTMLSignature LONGTEXT NULL,
  plainTextSignature LONGTEXT NULL,
  SubSigType CHAR(1) NOT NULL DEFAULT 'A',        -- A all, I internal, E external, R rule, F formula, G in group, N not in group
  SubSigRuleSelection VARCHAR(255) NULL,
  SubSignatureFormula LONGTEXT NULL,
  selectionGroup VARCHAR(1024) NULL,
  SubSigImages LONGBLOB NULL,                     -- BinaryFormatter byte[][]
  SubSigImageIDS LONGBLOB NULL,                   -- BinaryFormatter string[]
  HeaderCode LONGTEXT NULL,
  insertInto CHAR(1) NOT NULL DEFAULT 'A',
  sigPlacement CHAR(1) NOT NULL DEFAULT 'N'
);

CREATE TABLE SubSignatureLinks (
  SigID INT NOT NULL,
  SubSigID INT NOT NULL,
  LinkOrder INT NOT NULL DEFAULT 0,
  PRIMARY KEY (SigID, SubSigID)
);

CREATE TABLE Lookups (
  LookupName VARCHAR(255) NOT NULL PRIMARY KEY,
  LookupCommand LONGTEXT NOT NULL
);

CREATE TABLE Rules (
  RuleName VARCHAR(255) NOT NULL PRIMARY KEY,     -- case-insensitive collation: case duplicates would fail the load
  RuleFormula LONGTEXT NOT NULL
);

CREATE TABLE MetaData (
  MetaDataKey CHAR(1) NOT NULL,                   -- F plain / H HTML forward-reply strings, I iPhone "on|at|wrote", O other domains
  MetaString LONGTEXT NOT NULL                    -- several values separated by CRLF
);

CREATE TABLE ImageLibrary (
  LibraryID INT NOT NULL PRIMARY KEY,
  LibraryName VARCHAR(255) NOT NULL UNIQUE
);

CREATE TABLE ImageLibraryItem (
  LibraryID INT NOT NULL,
  ImageName VARCHAR(255) NOT NULL,
  ImageData LONGBLOB NOT NULL,
  PRIMARY KEY (LibraryID, ImageName)
);

CREATE TABLE EmailModifier (
  ModifierName VARCHAR(255) NOT NULL PRIMARY KEY
);

CREATE TABLE EmailModifierItem (
  ModifierName VARCHAR(255) NOT NULL,
  OrderNumber INT NOT NULL,
  ModifierType CHAR(1) NOT NULL,                  -- B body, O the header named by OtherField
  OtherField VARCHAR(255) NULL,
  ModifierRegex LONGTEXT NOT NULL,
  ReplaceText LONGTEXT NOT NULL,
  PRIMARY KEY (ModifierName, OrderNumber)
);

-- Licence keys as issued to the customer; Licences reads them and verifies each one.
CREATE TABLE LicenceKeys (
  LicenceKey TEXT NOT NULL
);

-- One row per server (Licences: status, cache loaded, user count, licence expired).
CREATE TABLE ServerStatus (
  ServerName VARCHAR(512) NOT NULL PRIMARY KEY,
  InstanceID INT NULL,
  Status INT NULL,                                -- SERVER_STATUS: 0 up, 1 down
  CacheID BIGINT NULL,
  UserCount INT NULL,
  LicenceExpired TINYINT(1) NOT NULL DEFAULT 0,
  LastUpdate TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE SignatureChanges (
  ChangeID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  TableName VARCHAR(64) NOT NULL,
  ChangedAt TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP
);

DELIMITER //

CREATE PROCEDURE SlcSignaturesTA()
BEGIN
  SELECT sigID, sigName, selection, selectionRule, selectionGroup, signature, plainTextSignature,
         image, imgID, insertInto, sigPlacement, configurationType, ConvertPlainToHTML,
         ModifierName, HeaderCode
  FROM Signatures ORDER BY SortOrder, sigID;
END //

CREATE PROCEDURE SlcSubSignaturesTA()
BEGIN
  SELECT SubSigID, SubSignatureName, HTMLSignature, plainTextSignature, SubSigType,
         SubSigRuleSelection, SubSignatureFormula, selectionGroup, SubSigImages, SubSigImageIDS,
         HeaderCode, insertInto, sigPlacement
  FROM SubSignatures ORDER BY SubSigID;
END //

-- Must be ordered by SigID: the loader groups the links by a change of SigID.
CREATE PROCEDURE SlcSubSignatureLinksTA()
BEGIN
  SELECT SigID, SubSigID FROM SubSignatureLinks ORDER BY SigID, LinkOrder, SubSigID;
END //

CREATE PROCEDURE SlcLookupsTA()
BEGIN
  SELECT LookupName AS lookupname, LookupCommand AS lookupcommand FROM Lookups ORDER BY LookupName;
END //

CREATE PROCEDURE SlcRulesTA()
BEGIN
  SELECT RuleName, RuleFormula FROM Rules ORDER BY RuleName;
END //

CREATE PROCEDURE GetCurrentCacheID()
BEGIN
  SELECT COALESCE(MAX(ChangeID), 0) AS CacheID FROM SignatureChanges;
END //

DELIMITER ;

-- Change feed: every insert, update or delete on a configuration table adds one row.
CREATE TRIGGER Signatures_ai AFTER INSERT ON Signatures FOR EACH ROW INSERT INTO SignatureChanges (TableName) VALUES ('Signatures');
CREATE TRIGGER Signatures_au AFTER UPDATE ON Signatures FOR EACH ROW INSERT INTO SignatureChanges (TableName) VALUES ('Signatures');
CREATE TRIGGER Signatures_ad AFTER DELETE ON Signatures FOR EACH ROW INSERT INTO SignatureChanges (TableName) VALUES ('Signatures');
CREATE TRIGGER SubSignatures_ai AFTER INSERT ON SubSignatures FOR EACH ROW INSERT INTO SignatureChanges (TableName) VALUES ('SubSignatures');
CREATE TRIGGER SubSignatures_au AFTER UPDATE ON SubSignatures FOR EACH ROW INSERT INTO SignatureChanges (TableName) VALUES ('SubSignatures');
CREATE TRIGGER SubSignatures_ad AFTER DELETE ON SubSignatures FOR EACH ROW INSERT INTO SignatureChanges (TableName) VALUES ('SubSignatures');
CREATE TRIGGER SubSignatureLinks_ai AFTER INSERT ON SubSignatureLinks FOR EACH ROW INSERT INTO SignatureChanges (TableName) VALUES ('SubSignatureLinks');
CREATE TRIGGER SubSignatureLinks_au AFTER UPDATE ON SubSignatureLinks FOR EACH ROW INSERT INTO SignatureChanges (TableName) VALUES ('SubSignatureLinks');
CREATE TRIGGER SubSignatureLinks_ad AFTER DELETE ON SubSignatureLinks FOR EACH ROW INSERT INTO SignatureChanges (TableName) VALUES ('SubSignatureLinks');
CREATE TRIGGER Lookups_ai AFTER INSERT ON Lookups FOR EACH ROW INSERT INTO SignatureChanges (TableName) VALUES ('Lookups');
CREATE TRIGGER Lookups_au AFTER UPDATE ON Lookups FOR EACH ROW INSERT INTO SignatureChanges (TableName) VALUES ('Lookups');
CREATE TRIGGER Lookups_ad AFTER DELETE ON Lookups FOR EACH ROW INSERT INTO SignatureChanges (TableName) VALUES ('Lookups');
CREATE TRIGGER Rules_ai AFTER INSERT ON Rules FOR EACH ROW INSERT INTO SignatureChanges (TableName) VALUES ('Rules');
CREATE TRIGGER Rules_au AFTER UPDATE ON Rules FOR EACH ROW INSERT INTO SignatureChanges (TableName) VALUES ('Rules');
CREATE TRIGGER Rules_ad AFTER DELETE ON Rules FOR EACH ROW INSERT INTO SignatureChanges (TableName) VALUES ('Rules');
CREATE TRIGGER MetaData_ai AFTER INSERT ON MetaData FOR EACH ROW INSERT INTO SignatureChanges (TableName) VALUES ('MetaData');
CREATE TRIGGER MetaData_au AFTER UPDATE ON MetaData FOR EACH ROW INSERT INTO SignatureChanges (TableName) VALUES ('MetaData');
CREATE TRIGGER MetaData_ad AFTER DELETE ON MetaData FOR EACH ROW INSERT INTO SignatureChanges (TableName) VALUES ('MetaData');
CREATE TRIGGER ImageLibrary_ai AFTER INSERT ON ImageLibrary FOR EACH ROW INSERT INTO SignatureChanges (TableName) VALUES ('ImageLibrary');
CREATE TRIGGER ImageLibrary_au AFTER UPDATE ON ImageLibrary FOR EACH ROW INSERT INTO SignatureChanges (TableName) VALUES ('ImageLibrary');
CREATE TRIGGER ImageLibrary_ad AFTER DELETE ON ImageLibrary FOR EACH ROW INSERT INTO SignatureChanges (TableName) VALUES ('ImageLibrary');
CREATE TRIGGER ImageLibraryItem_ai AFTER INSERT ON ImageLibraryItem FOR EACH ROW INSERT INTO SignatureChanges (TableName) VALUES ('ImageLibraryItem');
CREATE TRIGGER ImageLibraryItem_au AFTER UPDATE ON ImageLibraryItem FOR EACH ROW INSERT INTO SignatureChanges (TableName) VALUES ('ImageLibraryItem');
CREATE TRIGGER ImageLibraryItem_ad AFTER DELETE ON ImageLibraryItem FOR EACH ROW INSERT INTO SignatureChanges (TableName) VALUES ('ImageLibraryItem');
CREATE TRIGGER EmailModifier_ai AFTER INSERT ON EmailModifier FOR EACH ROW INSERT INTO SignatureChanges (TableName) VALUES ('EmailModifier');
CREATE TRIGGER EmailModifier_au AFTER UPDATE ON EmailModifier FOR EACH ROW INSERT INTO SignatureChanges (TableName) VALUES ('EmailModifier');
CREATE TRIGGER EmailModifier_ad AFTER DELETE ON EmailModifier FOR EACH ROW INSERT INTO SignatureChanges (TableName) VALUES ('EmailModifier');
CREATE TRIGGER EmailModifierItem_ai AFTER INSERT ON EmailModifierItem FOR EACH ROW INSERT INTO SignatureChanges (TableName) VALUES ('EmailModifierItem');
CREATE TRIGGER EmailModifierItem_au AFTER UPDATE ON EmailModifierItem FOR EACH ROW INSERT INTO SignatureChanges (TableName) VALUES ('EmailModifierItem');
CREATE TRIGGER EmailModifierItem_ad AFTER DELETE ON EmailModifierItem FOR EACH ROW INSERT INTO SignatureChanges (TableName) VALUES ('EmailModifierItem');
CREATE TRIGGER LicenceKeys_ai AFTER INSERT ON LicenceKeys FOR EACH ROW INSERT INTO SignatureChanges (TableName) VALUES ('LicenceKeys');
CREATE TRIGGER LicenceKeys_au AFTER UPDATE ON LicenceKeys FOR EACH ROW INSERT INTO SignatureChanges (TableName) VALUES ('LicenceKeys');
CREATE TRIGGER LicenceKeys_ad AFTER DELETE ON LicenceKeys FOR EACH ROW INSERT INTO SignatureChanges (TableName) VALUES ('LicenceKeys');
