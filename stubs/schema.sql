-- Schema of the stand-in database (SQLite) served by stubs/tds_server.py: only the tables and
-- columns the project's queries read. Code columns are COLLATE NOCASE like SQL Server's default
-- collation. Sconto/Provvigione/ScontoRiga/... hold formula or discount text such as '10+5'
-- (TEXT affinity, so '10' stays text). DATETIME columns hold text 'YYYY-MM-DDTHH:MM:SS.fff'.

-- Customers and their groups/classes
CREATE TABLE CF (
    Cd_CF        TEXT COLLATE NOCASE PRIMARY KEY,
    Sconto       TEXT,
    Provvigione  TEXT,
    Cd_CFGruppo1 TEXT COLLATE NOCASE,
    Cd_CFGruppo2 TEXT COLLATE NOCASE,
    Cd_CFGruppo3 TEXT COLLATE NOCASE,
    Cd_CFClasse1 TEXT COLLATE NOCASE,
    Cd_CFClasse2 TEXT COLLATE NOCASE,
    Cd_CFClasse3 TEXT COLLATE NOCASE,
    Cd_LS_1      TEXT COLLATE NOCASE,
    Cd_LS_2      TEXT COLLATE NOCASE
);
CREATE TABLE CFGruppo1 (Cd_CFGruppo1 TEXT COLLATE NOCASE, Sconto TEXT, Provvigione TEXT,
    PRIMARY KEY (Cd_CFGruppo1));
CREATE TABLE CFGruppo2 (Cd_CFGruppo1 TEXT COLLATE NOCASE, Cd_CFGruppo2 TEXT COLLATE NOCASE,
    Sconto TEXT, Provvigione TEXT, PRIMARY KEY (Cd_CFGruppo1, Cd_CFGruppo2));
CREATE TABLE CFGruppo3 (Cd_CFGruppo1 TEXT COLLATE NOCASE, Cd_CFGruppo2 TEXT COLLATE NOCASE,
    Cd_CFGruppo3 TEXT COLLATE NOCASE, Sconto TEXT, Provvigione TEXT,
    PRIMARY KEY (Cd_CFGruppo1, Cd_CFGruppo2, Cd_CFGruppo3));
CREATE TABLE CFClasse1 (Cd_CFClasse1 TEXT COLLATE NOCASE, Sconto TEXT, Provvigione TEXT,
    PRIMARY KEY (Cd_CFClasse1));
CREATE TABLE CFClasse2 (Cd_CFClasse1 TEXT COLLATE NOCASE, Cd_CFClasse2 TEXT COLLATE NOCASE,
    Sconto TEXT, Provvigione TEXT, PRIMARY KEY (Cd_CFClasse1, Cd_CFClasse2));
CREATE TABLE CFClasse3 (Cd_CFClasse1 TEXT COLLATE NOCASE, Cd_CFClasse2 TEXT COLLATE NOCASE,
    Cd_CFClasse3 TEXT COLLATE NOCASE, Sconto TEXT, Provvigione TEXT,
    PRIMARY KEY (Cd_CFClasse1, Cd_CFClasse2, Cd_CFClasse3));

-- Items and their groups/classes
CREATE TABLE AR (
    Cd_AR        TEXT COLLATE NOCASE PRIMARY KEY,
    Sconto       TEXT,
    Provvigione  TEXT,
    Cd_ARGruppo1 TEXT COLLATE NOCASE,
    Cd_ARGruppo2 TEXT COLLATE NOCASE,
    Cd_ARGruppo3 TEXT COLLATE NOCASE,
    Cd_ARClasse1 TEXT COLLATE NOCASE,
    Cd_ARClasse2 TEXT COLLATE NOCASE,
    Cd_ARClasse3 TEXT COLLATE NOCASE
);
CREATE TABLE ARGruppo1 (Cd_ARGruppo1 TEXT COLLATE NOCASE, Sconto TEXT, Provvigione TEXT,
    PRIMARY KEY (Cd_ARGruppo1));
CREATE TABLE ARGruppo2 (Cd_ARGruppo1 TEXT COLLATE NOCASE, Cd_ARGruppo2 TEXT COLLATE NOCASE,
    Sconto TEXT, Provvigione TEXT, PRIMARY KEY (Cd_ARGruppo1, Cd_ARGruppo2));
CREATE TABLE ARGruppo3 (Cd_ARGruppo1 TEXT COLLATE NOCASE, Cd_ARGruppo2 TEXT COLLATE NOCASE,
    Cd_ARGruppo3 TEXT COLLATE NOCASE, Sconto TEXT, Provvigione TEXT,
    PRIMARY KEY (Cd_ARGruppo1, Cd_ARGruppo2, Cd_ARGruppo3));
CREATE TABLE ARClasse1 (Cd_ARClasse1 TEXT COLLATE NOCASE, Sconto TEXT, Provvigione TEXT,
    PRIMARY KEY (Cd_ARClasse1));
CREATE TABLE ARClasse2 (Cd_ARClasse1 TEXT COLLATE NOCASE, Cd_ARClasse2 TEXT COLLATE NOCASE,
    Sconto TEXT, Provvigione TEXT, PRIMARY KEY (Cd_ARClasse1, Cd_ARClasse2));
CREATE TABLE ARClasse3 (Cd_ARClasse1 TEXT COLLATE NOCASE, Cd_ARClasse2 TEXT COLLATE NOCASE,
    Cd_ARClasse3 TEXT COLLATE NOCASE, Sconto TEXT, Provvigione TEXT,
    PRIMARY KEY (Cd_ARClasse1, Cd_ARClasse2, Cd_ARClasse3));

-- Payment terms, document types, agents
CREATE TABLE PG (Cd_PG TEXT COLLATE NOCASE PRIMARY KEY, Sconto TEXT, Provvigione TEXT);
CREATE TABLE DO (
    Cd_DO                   TEXT COLLATE NOCASE PRIMARY KEY,
    Sconto                  TEXT,
    Provvigione             TEXT,
    PromozioniADataConsegna INTEGER,
    ScontoRiga              TEXT,
    ProvvigioneRiga_1       TEXT,
    ProvvigioneRiga_2       TEXT,
    ScontoCassa             TEXT
);
CREATE TABLE Agente (Cd_Agente TEXT COLLATE NOCASE PRIMARY KEY, Sconto TEXT, Provvigione TEXT);

-- Price lists: list, revision, article of a revision, quantity tier of an article
CREATE TABLE LS (Cd_LS TEXT COLLATE NOCASE PRIMARY KEY, Sconto TEXT, Provvigione TEXT);
CREATE TABLE LSRevisione (
    Id_LSRevisione    INTEGER PRIMARY KEY,
    Cd_LS             TEXT COLLATE NOCASE,
    DataPubblicazione DATETIME,
    Sconto            TEXT,
    Provvigione       TEXT
);
CREATE TABLE LSArticolo (
    Id_LSArticolo  INTEGER PRIMARY KEY,
    Id_LSRevisione INTEGER,
    Cd_AR          TEXT COLLATE NOCASE,
    Sconto         TEXT,
    Provvigione    TEXT
);
CREATE TABLE LSScaglione (
    Id_LSScaglione INTEGER PRIMARY KEY,
    Id_LSArticolo  INTEGER,
    QuantitaMinima REAL,
    Sconto         TEXT,
    Provvigione    TEXT
);

-- Jobs
CREATE TABLE DOCommessa (Cd_DOCommessa TEXT COLLATE NOCASE PRIMARY KEY, Sconto TEXT, Provvigione TEXT);
CREATE TABLE DOSottoCommessa (
    Cd_DOSottoCommessa TEXT COLLATE NOCASE PRIMARY KEY,
    Cd_DOCommessa      TEXT COLLATE NOCASE,
    Sconto             TEXT,
    Provvigione        TEXT
);

-- Promotions (valid from DaData to AData); Tipo & 1 marks the rows the queries read
CREATE TABLE LSScCFARGruppo (
    Tipo         INTEGER,
    Cd_CF        TEXT COLLATE NOCASE,
    Cd_ARGruppo1 TEXT COLLATE NOCASE,
    Cd_ARGruppo2 TEXT COLLATE NOCASE,
    Cd_ARGruppo3 TEXT COLLATE NOCASE,
    DaData       DATETIME,
    AData        DATETIME,
    Sconto       TEXT,
    Provvigione  TEXT
);
CREATE TABLE LSScAgenteARGruppo (
    Cd_Agente    TEXT COLLATE NOCASE,
    Cd_ARGruppo1 TEXT COLLATE NOCASE,
    Cd_ARGruppo2 TEXT COLLATE NOCASE,
    Cd_ARGruppo3 TEXT COLLATE NOCASE,
    DaData       DATETIME,
    AData        DATETIME,
    Sconto       TEXT,
    Provvigione  TEXT
);
CREATE TABLE LSScARCFGruppo (
    Tipo         INTEGER,
    Cd_AR        TEXT COLLATE NOCASE,
    Cd_CF        TEXT COLLATE NOCASE,
    Cd_CFGruppo1 TEXT COLLATE NOCASE,
    Cd_CFGruppo2 TEXT COLLATE NOCASE,
    Cd_CFGruppo3 TEXT COLLATE NOCASE,
    DaData       DATETIME,
    AData        DATETIME,
    Sconto       TEXT,
    Provvigione  TEXT
);
CREATE TABLE LSScCFGruppoARGruppo (
    Tipo         INTEGER,
    Cd_ARGruppo1 TEXT COLLATE NOCASE,
    Cd_ARGruppo2 TEXT COLLATE NOCASE,
    Cd_ARGruppo3 TEXT COLLATE NOCASE,
    Cd_CFGruppo1 TEXT COLLATE NOCASE,
    Cd_CFGruppo2 TEXT COLLATE NOCASE,
    Cd_CFGruppo3 TEXT COLLATE NOCASE,
    DaData       DATETIME,
    AData        DATETIME,
    Sconto       TEXT,
    Provvigione  TEXT
);

-- Settings
CREATE TABLE Preferenza (Promozioni INTEGER);
CREATE TABLE VBConfigurazione (
    TipoVal    INTEGER,
    Cd_LS      TEXT COLLATE NOCASE,
    Cd_CF      TEXT COLLATE NOCASE,
    ScontoRiga TEXT
);
CREATE TABLE VBCliente (Cd_VBCliente TEXT COLLATE NOCASE PRIMARY KEY, Cd_CF TEXT COLLATE NOCASE);
CREATE TABLE VBCausale (Cd_VBCausale TEXT COLLATE NOCASE PRIMARY KEY, ScontoRiga TEXT);
