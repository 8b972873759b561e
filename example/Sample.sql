-- The example's configuration: base feature Product exposed to suppliers, two organizations, two users.
INSERT INTO Feature (Id, Name, DataType, Localized, AllowHierarchy) VALUES
    (1, 'Product', 'Text', 1, 0), (2, 'SupplierId', 'Text', 0, 0), (3, 'SupplierKey', 'Text', 0, 0), (4, 'Name', 'Text', 1, 0),
    (5, 'Weight', 'Number', 0, 0), (6, 'ReleaseDate', 'Date', 0, 0), (7, 'Category', 'Item', 0, 1), (8, 'Picture', 'FileReference', 0, 0);
INSERT INTO ConfigChoice (BaseFeatureId, FeatureId, Choice) VALUES
    (1, 2, 'Exposed'), (1, 3, 'Exposed'), (1, 4, 'Exposed'), (1, 5, 'Exposed'), (1, 6, 'Exposed'), (1, 7, 'Exposed'), (1, 8, 'Exposed'),
    (1, 4, 'Mandatory');
INSERT INTO SupplierPortal (SupplierIdentifierFeatureId) VALUES (2);
INSERT INTO ExposedBaseFeature (Id, BaseFeatureId, KeyFeatureId, CategoryFeatureId, AutoAcceptItems, AutoAcceptValues) VALUES (1, 1, 3, 7, 1, 1);
INSERT INTO Company (Name) VALUES ('Renraro Demo');
-- Supplier identifier items and categories, named by their base values.
INSERT INTO Item (Id, BaseFeatureId, ParentId) VALUES (1, 2, NULL), (2, 2, NULL), (3, 7, NULL), (4, 7, 3), (5, 7, 3);
INSERT INTO ItemValue (ItemId, FeatureId, Position, Text) VALUES (1, 2, 0, 'ACME'), (2, 2, 0, 'BOLT'), (3, 7, 0, 'Tools'),
    (4, 7, 0, 'Hammers'), (5, 7, 0, 'Screws');
INSERT INTO Organization (Id, Name, Abbreviation, SupplierIdentifierItemId) VALUES (1, 'Acme Tools', 'ACME', 1), (2, 'Bolt & Co', 'BOLT', 2);
INSERT INTO OrganizationExposure (OrganizationId, ExposedBaseFeatureId, SupplierOptions) VALUES (1, 1, 1), (2, 1, 0);
INSERT INTO OrganizationCategory (OrganizationId, ExposedBaseFeatureId, CategoryId) VALUES (1, 1, 4), (1, 1, 5), (2, 1, 5);
INSERT INTO OrganizationLanguage (OrganizationId, Language) VALUES (1, 'en'), (1, 'de'), (2, 'en');
-- User 1 is the system owner's, user 2 is Acme's.
INSERT INTO PimsUser (Id, OrganizationId) VALUES (1, NULL), (2, 1);
INSERT INTO UserLanguage (UserId, Language) VALUES (1, 'en'), (1, 'de'), (2, 'en'), (2, 'de');
-- A standard item that auto-accept matches with Acme's key K-2.
INSERT INTO Item (Id, BaseFeatureId) VALUES (6, 1);
INSERT INTO ItemValue (ItemId, FeatureId, Language, Position, Text) VALUES (6, 2, NULL, 0, 'ACME'), (6, 3, NULL, 0, 'K-2'), (6, 4, 'en', 0, 'Claw hammer');
