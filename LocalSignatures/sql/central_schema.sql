-- Central database of the web app (multi-tenant mode), in MariaDB's dialect (MariaDB stands in
-- for SQL Server). Loaded by scripts/db.sh into an empty database. Table spellings are the ones
-- the code's SQL uses (signaturecustomers in lower case).

CREATE TABLE signaturecustomers (
  customerid INT NOT NULL PRIMARY KEY,
  domain VARCHAR(255) NOT NULL UNIQUE,            -- the tenant ID
  CustomerName VARCHAR(255) NULL,
  clienttype CHAR(1) NULL,                        -- 'M' multi-tenant
  customerStatus VARCHAR(20) NOT NULL DEFAULT 'Active',  -- 'Active', 'DISABLED'
  ConnectionString TEXT NULL,                     -- the tenant's configuration database (SMTP mode)
  MonitorType CHAR(1) NULL,                       -- 1 SQL change watch, 2 none
  DomainType CHAR(1) NULL,                        -- 1 AD, 2 Graph
  DomainUser VARCHAR(255) NULL,
  DomainKey TEXT NULL,
  RelayHost VARCHAR(255) NULL,
  DirectoryCache CHAR(1) NULL,                    -- 'N' no directory cache
  DropDisabledUsers TINYINT(1) NULL
);

CREATE TABLE CustomerDeployment (
  TenantID VARCHAR(255) NOT NULL,
  SMTPDeploymentID INT NOT NULL,
  PRIMARY KEY (TenantID, SMTPDeploymentID)
);

CREATE TABLE SMTPDeployment (
  SMTPDeploymentID INT NOT NULL PRIMARY KEY,
  DeploymentDescription VARCHAR(255) NULL,
  RedisConnection VARCHAR(1024) NOT NULL,         -- StackExchange.Redis configuration string
  ProcessConnectionString TEXT NULL
);

CREATE TABLE CacheDeploymentSMTP (
  SMTPDeploymentID INT NOT NULL,
  CacheDeploymentID INT NOT NULL,
  PRIMARY KEY (SMTPDeploymentID, CacheDeploymentID)
);

CREATE TABLE CacheDeployment (
  CacheDeploymentID INT NOT NULL PRIMARY KEY,
  CacheDescription VARCHAR(255) NULL,
  DNSName VARCHAR(255) NULL
);

CREATE TABLE LocalSignatureAppKeys (
  TenantID VARCHAR(255) NOT NULL,
  AppKey VARCHAR(255) NOT NULL,
  PRIMARY KEY (TenantID, AppKey)
);

-- Preview images of the web app, keyed "<customerId>_<hash>.<ext>", data as base64 text.
CREATE TABLE LocalSignatureImages (
  ImageHash VARCHAR(128) NOT NULL PRIMARY KEY,
  ImageData LONGTEXT NOT NULL,
  Created TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP
);

DELIMITER //

-- A key is written once; a repeat keeps the first image.
CREATE PROCEDURE AddLocalSignatureImage(IN ImageHash VARCHAR(128), IN ImageData LONGTEXT)
BEGIN
  INSERT IGNORE INTO LocalSignatureImages (ImageHash, ImageData) VALUES (ImageHash, ImageData);
END //

CREATE PROCEDURE GetImageData(IN ImageHash VARCHAR(128))
BEGIN
  SELECT i.ImageData FROM LocalSignatureImages i WHERE i.ImageHash = ImageHash;
END //

-- Tenants of one SMTP deployment (SMTP agent mode).
CREATE PROCEDURE GetActiveCustomersSMTPDeployment(IN SMTPID VARCHAR(64))
BEGIN
  SELECT c.customerid AS CustomerID, c.CustomerName, c.ConnectionString, c.MonitorType, c.DomainType,
         c.domain AS Domain, c.DomainUser, c.DomainKey, c.RelayHost, c.customerStatus AS CustomerStatus,
         c.DirectoryCache, c.clienttype AS ClientType, c.DropDisabledUsers
  FROM signaturecustomers c JOIN CustomerDeployment d ON c.domain = d.TenantID
  WHERE d.SMTPDeploymentID = SMTPID
  ORDER BY c.customerid;
END //

DELIMITER ;
