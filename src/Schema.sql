-- The product-information database: the tables and columns the importer reads or writes.
-- The items of a base feature have its id as BaseFeatureId. DataType and Choice hold names of Renraro.Model enums.
CREATE TABLE Feature (
    Id INTEGER PRIMARY KEY,
    Name TEXT NOT NULL UNIQUE COLLATE NOCASE,
    DataType TEXT NOT NULL,
    MultiValue INTEGER NOT NULL DEFAULT 0,
    Localized INTEGER NOT NULL DEFAULT 0,
    AllowHierarchy INTEGER NOT NULL DEFAULT 0,
    AllowTriState INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE ConfigChoice (
    BaseFeatureId INTEGER NOT NULL,
    FeatureId INTEGER NOT NULL,
    Choice TEXT NOT NULL
);

CREATE TABLE SupplierPortal (
    SupplierIdentifierFeatureId INTEGER
);

CREATE TABLE ExposedBaseFeature (
    Id INTEGER PRIMARY KEY,
    BaseFeatureId INTEGER NOT NULL,
    KeyFeatureId INTEGER,
    CategoryFeatureId INTEGER,
    AutoAcceptItems INTEGER NOT NULL DEFAULT 0,
    AutoAcceptValues INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE Company (
    Name TEXT NOT NULL
);

CREATE TABLE Organization (
    Id INTEGER PRIMARY KEY,
    Name TEXT NOT NULL,
    Abbreviation TEXT NOT NULL,
    SupplierIdentifierItemId INTEGER
);

CREATE TABLE OrganizationExposure (
    OrganizationId INTEGER NOT NULL,
    ExposedBaseFeatureId INTEGER NOT NULL,
    SupplierOptions INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE OrganizationCategory (
    OrganizationId INTEGER NOT NULL,
    ExposedBaseFeatureId INTEGER NOT NULL,
    CategoryId INTEGER NOT NULL
);

CREATE TABLE OrganizationLanguage (
    OrganizationId INTEGER NOT NULL,
    Language TEXT NOT NULL
);

-- A user without organization is a user of the system owner.
CREATE TABLE PimsUser (
    Id INTEGER PRIMARY KEY,
    OrganizationId INTEGER
);

CREATE TABLE UserLanguage (
    UserId INTEGER NOT NULL,
    Language TEXT NOT NULL
);

-- A supplier item has a SupplierId (its organization) and may link to a standard item, which has none.
CREATE TABLE Item (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    BaseFeatureId INTEGER NOT NULL,
    ParentId INTEGER,
    SupplierId INTEGER,
    LinkItemId INTEGER,
    Created TEXT,
    Status INTEGER NOT NULL DEFAULT 0,
    Brand INTEGER NOT NULL DEFAULT 0,
    SortOrder INTEGER NOT NULL DEFAULT 0,
    CreatedBy INTEGER,
    ModifiedBy INTEGER
);

-- A row per value single; Language is NULL for base values and features that are not localized.
CREATE TABLE ItemValue (
    ItemId INTEGER NOT NULL,
    FeatureId INTEGER NOT NULL,
    Language TEXT,
    Position INTEGER NOT NULL,
    Text TEXT,
    ItemRef INTEGER,
    BinaryId TEXT,
    FileName TEXT,
    Status INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX ItemValueByItem ON ItemValue (ItemId, FeatureId);
CREATE INDEX ItemValueByText ON ItemValue (FeatureId, Text);

CREATE TABLE Binaries (
    Id TEXT NOT NULL,
    Variant INTEGER NOT NULL,
    Content BLOB NOT NULL,
    PRIMARY KEY (Id, Variant)
);
