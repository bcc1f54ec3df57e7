-- Sample configuration (Exchange mode): the plainest data that exercises every loader.
-- Loaded by scripts/db.sh after config_schema.sql.
-- The blobs of signature 2 and sub-signature 3 are BinaryFormatter serialisations, as the loader
-- reads them: image = byte[][] { logo.png }, imgID = string[] { "logo.png" }, where logo.png is
-- the 1x1 PNG stored in ImageLibraryItem below.

INSERT INTO Signatures (sigID, SortOrder, sigName, selection, selectionRule, selectionGroup, signature, plainTextSignature, image, imgID, insertInto, sigPlacement, configurationType, ConvertPlainToHTML, ModifierName) VALUES
 (3, 1, 'Quotes', 'R', 'SubjectHasQuote', NULL,
  '<p>(!DisplayName!)<br>Quotes desk</p>', '(!DisplayName!)\r\nQuotes desk', NULL, NULL, 'A', 'N', 'M', 'N', NULL),
 (2, 2, 'Sales', 'G', NULL, 'Sales',
  '<p>(!DisplayName!), (!Title!)<br><img src="logo.png" alt="logo"></p>', '(!DisplayName!), (!Title!)', 
  X'0001000000FFFFFFFF01000000000000000701000000010100000001000000070209020000000F02000000450000000289504E470D0A1A0A0000000D4948445200000001000000010802000000907753DE0000000C49444154789C6338C3C00000026800CD25E29C6E0000000049454E44AE4260820B',
  X'0001000000FFFFFFFF01000000000000001101000000010000000602000000086C6F676F2E706E670B',
  'A', 'N', 'B', 'N', 'TagSubject'),
 (1, 3, 'Default', 'G', NULL, 'Domain Users',
  '<p>(!DisplayName!)</p>', '(!DisplayName!)', NULL, NULL, 'A', 'N', 'B', 'Y', NULL);

INSERT INTO SubSignatures (SubSigID, SubSignatureName, HTMLSignature, plainTextSignature, SubSigType, SubSigRuleSelection, SubSignatureFormula, selectionGroup, SubSigImages, SubSigImageIDS, insertInto, sigPlacement) VALUES
 (1, 'External disclaimer', '<p>This message is confidential.</p>', 'This message is confidential.', 'E', NULL, NULL, NULL, NULL, NULL, 'A', 'F'),
 (2, 'Internal note', '<p>Internal</p>', 'Internal', 'I', NULL, NULL, NULL, NULL, NULL, 'A', 'F'),
 (3, 'Banner', '<p><img src="logo.png"></p>', '', 'A', NULL, NULL, NULL,
  X'0001000000FFFFFFFF01000000000000000701000000010100000001000000070209020000000F02000000450000000289504E470D0A1A0A0000000D4948445200000001000000010802000000907753DE0000000C49444154789C6338C3C00000026800CD25E29C6E0000000049454E44AE4260820B',
  X'0001000000FFFFFFFF01000000000000001101000000010000000602000000086C6F676F2E706E670B',
  'N', 'F'),
 (4, 'Quote footer', '<p>Quote valid 30 days</p>', 'Quote valid 30 days', 'R', 'SubjectHasQuote', NULL, NULL, NULL, NULL, 'A', 'F'),
 (5, 'Formula footer', '<p>Sent by formula</p>', 'Sent by formula', 'F', NULL, 'return true;', NULL, NULL, NULL, 'A', 'F'),
 (6, 'Sales footer', '<p>Sales team</p>', 'Sales team', 'G', NULL, NULL, 'Sales', NULL, NULL, 'A', 'F'),
 (7, 'Non-sales footer', '<p>Staff</p>', 'Staff', 'N', NULL, NULL, 'Sales', NULL, NULL, 'A', 'F');

INSERT INTO SubSignatureLinks (SigID, SubSigID, LinkOrder) VALUES
 (1, 1, 1), (1, 2, 2), (1, 7, 3), (1, 5, 4),
 (2, 3, 1), (2, 6, 2), (2, 4, 3), (2, 1, 4);

INSERT INTO Lookups (LookupName, LookupCommand) VALUES
 ('DisplayName', '(!namelookup key="(!username!)" field="displayName" !)'),
 ('Title', '(!namelookup key="(!username!)" field="title" !)');

INSERT INTO Rules (RuleName, RuleFormula) VALUES
 ('SubjectHasQuote', 'foreach (KeyValuePair<string, List<string>> h in pEmailHeaders) { if (string.Equals(h.Key, "Subject", StringComparison.OrdinalIgnoreCase)) { foreach (string v in h.Value) { if (v.IndexOf("quote", StringComparison.OrdinalIgnoreCase) >= 0) return true; } } } return false;');

INSERT INTO MetaData (MetaDataKey, MetaString) VALUES
 ('O', 'partner.example.org\r\nexample.net'),
 ('F', '-----Original Message-----'),
 ('H', '<div id="divRplyFwdMsg"');

INSERT INTO ImageLibrary (LibraryID, LibraryName) VALUES (1, 'Logos');
INSERT INTO ImageLibraryItem (LibraryID, ImageName, ImageData) VALUES
 (1, 'logo.png', X'89504E470D0A1A0A0000000D4948445200000001000000010802000000907753DE0000000C49444154789C6338C3C00000026800CD25E29C6E0000000049454E44AE426082');

INSERT INTO EmailModifier (ModifierName) VALUES ('TagSubject');
INSERT INTO EmailModifierItem (ModifierName, OrderNumber, ModifierType, OtherField, ModifierRegex, ReplaceText) VALUES
 ('TagSubject', 1, 'O', 'Subject', '^', '[Sales] '),
 ('TagSubject', 2, 'B', NULL, 'Kind regards', 'Best regards');

-- Not a licence: no key issued for this installation exists. Licences refuses it (the load stops
-- at its licence gate), as it refuses every key it cannot verify.
INSERT INTO LicenceKeys (LicenceKey) VALUES ('SAMPLE-UNISSUED-KEY-NOT-VALID');
