-- Sample tenants (multi-tenant mode). Loaded by scripts/db.sh after central_schema.sql.
-- contoso.onmicrosoft.com: active; fabrikam.onmicrosoft.com: active; tailspin.onmicrosoft.com is
-- disabled and so not listed by the web app. Each tenant's domains and configuration are in Redis
-- (DOMAINS-<tenant>, JSONCACHE-<tenant>), on the deployment's RedisConnection.

INSERT INTO signaturecustomers (customerid, domain, CustomerName, clienttype, customerStatus, MonitorType, DomainType, DomainUser, DomainKey, DirectoryCache, DropDisabledUsers) VALUES
 (1, 'contoso.onmicrosoft.com', 'Contoso', 'M', 'Active', '2', '2', '', '', NULL, 0),
 (2, 'fabrikam.onmicrosoft.com', 'Fabrikam', 'M', 'Active', '2', '2', '', '', 'N', 0),
 (3, 'tailspin.onmicrosoft.com', 'Tailspin', 'M', 'DISABLED', '2', '2', '', '', NULL, 0);

INSERT INTO SMTPDeployment (SMTPDeploymentID, DeploymentDescription, RedisConnection, ProcessConnectionString) VALUES
 (1, 'Local', '127.0.0.1:6379,abortConnect=false', NULL);

INSERT INTO CustomerDeployment (TenantID, SMTPDeploymentID) VALUES
 ('contoso.onmicrosoft.com', 1),
 ('fabrikam.onmicrosoft.com', 1),
 ('tailspin.onmicrosoft.com', 1);

INSERT INTO CacheDeployment (CacheDeploymentID, CacheDescription, DNSName) VALUES (1, 'Local', 'localhost');
INSERT INTO CacheDeploymentSMTP (SMTPDeploymentID, CacheDeploymentID) VALUES (1, 1);

INSERT INTO LocalSignatureAppKeys (TenantID, AppKey) VALUES
 ('contoso.onmicrosoft.com', 'contoso-sample-app-key'),
 ('fabrikam.onmicrosoft.com', 'fabrikam-sample-app-key');
