-- The metadata tables that the query engine reads, with just the columns it reads.
CREATE TABLE ENTITIES (
    ENTITY_NUMBER INTEGER PRIMARY KEY,
    ENTITY_NAME TEXT,
    PRIMARYKEY TEXT,            -- attribute numbers of the key columns, separated by commas
    ENTITY_IDEN_ATTS INTEGER    -- attribute number of the identity column
);

CREATE TABLE ATTRIBUTES (
    ATTRIBUTE_NUMBER INTEGER PRIMARY KEY,
    ATTRIBUTE_NAME TEXT,
    ATTRIBUTE_DATATYPE TEXT,    -- S string, I integer, D decimal, T date, H date-time, Cn/En code list n, Ln lookup table n
    DEPENDSONID INTEGER
);

CREATE TABLE UNIQUEATTS (
    ID INTEGER PRIMARY KEY,     -- the attribution ID
    ENTITY_NUMBER INTEGER,
    ATTRIBUTE_NUMBER INTEGER,
    CATEGORY INTEGER,           -- index in code list 55
    UNIQUE_NAME TEXT            -- the column name
);

CREATE TABLE ITEM (
    ID INTEGER PRIMARY KEY,
    NAME TEXT,
    DESCRIPTION TEXT,
    SOURCETABLE INTEGER,        -- entity number
    DISPLAY TEXT
);

CREATE TABLE ITEMATTRIBUTIONS (
    ID INTEGER PRIMARY KEY,
    ITEMID INTEGER,
    READONLYMASK INTEGER,
    ATTRIBUTIONID INTEGER,      -- UNIQUEATTS.ID
    NAME TEXT,
    PATH TEXT,                  -- 0 on the item's own table, else relationship numbers joined by _ ("-id" a filtered relationship)
    DISPLAYNAME TEXT
);

CREATE TABLE CORRELATTS (
    CORRELATT_NUMBER INTEGER PRIMARY KEY,
    ATTRIBUTES TEXT             -- attribute numbers separated by commas, possibly with a trailing comma
);

CREATE TABLE RELATIONSHIPS (
    REL_NUMBER INTEGER PRIMARY KEY,
    REL_TYPE TEXT,
    SOURCE_ENTITY INTEGER,
    DEST_ENTITY INTEGER,
    SOURCE_CORATT INTEGER,      -- CORRELATTS.CORRELATT_NUMBER
    DEST_CORATT INTEGER
);

CREATE TABLE SOURCEDESTOBJECTRELS (
    ID INTEGER PRIMARY KEY,
    NAME TEXT,
    PARENTITEMID INTEGER,
    CHILDITEMID INTEGER,
    DISPLAYNAME TEXT,
    PATH TEXT,                  -- relationship numbers joined by _
    REL_TYPE TEXT               -- empty, or INVERT(n,...)
);

CREATE TABLE CODELISTS (
    CODELIST_NUMBER INTEGER,
    CODELIST_INDEX INTEGER,
    CODELIST_TEXT TEXT
);

CREATE TABLE LOOKUPTABLES (
    ID INTEGER PRIMARY KEY,
    ENTITY_NUMBER INTEGER,
    APPSCHEMA TEXT,
    DISPLAYUSAGE TEXT
);

CREATE TABLE FILTEREDRELATIONSHIP (
    ID INTEGER PRIMARY KEY,
    RELATIONSHIPID INTEGER,
    ITEMID INTEGER,             -- the item whose attribute is filtered
    ATTRIBUTEID INTEGER,
    ATTRIBUTEVALUE TEXT         -- a number, or a quoted SQL literal; "op;value" gives its own operator
);

CREATE TABLE TEMPLATE_QUERY_DEFINITION (
    TEMPLATE_QUERY_DEFINITION_ID INTEGER PRIMARY KEY,
    TEMPLATE_QUERY_NAME TEXT
);
