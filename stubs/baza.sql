-- Stand-in for the host accounting program's SQL Server database, which isn't part of this program:
-- run it in an empty database to create every table and column that the SQL in src/ reads or
-- writes, with the types its reads expect, and no rows. AiKontoMapiranje is left out: the program
-- creates it on first use.

CREATE TABLE Komitenti (
    TIP         NVARCHAR(5)    NOT NULL,
    SIFRA       INT            NOT NULL,
    NAZ1        NVARCHAR(100)  NULL,   -- naziv
    NAZ2        NVARCHAR(100)  NULL,   -- djelatnost
    NAZ3        NVARCHAR(50)   NULL,   -- PDV broj
    NAZ4        NVARCHAR(100)  NULL,   -- adresa
    POSTA       NVARCHAR(100)  NULL,
    NAZ5        NVARCHAR(100)  NULL,   -- telefoni
    NAZ6        NVARCHAR(50)   NULL,   -- žiro račun
    NAZ7        NVARCHAR(50)   NULL,   -- žiro račun
    konto       NVARCHAR(20)   NULL,
    SIFOPST     INT            NULL,
    PDVBROJ     NVARCHAR(50)   NULL,   -- JIB
    PROTUKONTO  NVARCHAR(20)   NULL,
    PDV         INT            NULL,
    SYNC        INT            NULL
);

CREATE TABLE komitentivozila (
    TIPKOM     NVARCHAR(5)   NOT NULL,
    SIFKOM     INT           NOT NULL,
    SIFRA      INT           NOT NULL,
    TIP        NVARCHAR(5)   NULL,
    REGOZNAKA  NVARCHAR(20)  NULL,
    SYNC       INT           NULL
);

CREATE TABLE Asortimani (
    SIFASORT  INT            NOT NULL,
    NAZIV     NVARCHAR(100)  NULL,
    MINMARZ   DECIMAL(9, 2)  NULL,
    MaxMARZ   DECIMAL(9, 2)  NULL
);

CREATE TABLE Tarife (
    SIFTAR  INT            NOT NULL,
    TAR     NVARCHAR(10)   NULL,
    OPIS    NVARCHAR(100)  NULL,
    PPP     DECIMAL(9, 2)  NULL
);

CREATE TABLE Robe (
    SIFROB      INT             NOT NULL,
    BARKOD      NVARCHAR(50)    NULL,
    NAZIV       NVARCHAR(50)    NULL,
    ASORTIMAN   INT             NULL,
    NC          DECIMAL(18, 4)  NULL,
    JMJ         NVARCHAR(10)    NULL,
    MINKOL      DECIMAL(18, 3)  NULL,
    NOVSIF      INT             NULL,
    PAK         DECIMAL(18, 3)  NULL,
    PROIZVOD    INT             NULL,
    TARID       INT             NULL,
    ZAVTR       INT             NULL,
    TIPTROSKA   INT             NULL,
    TROSAKID    INT             NULL,
    ZAUSTAVI    INT             NULL,
    TIPPROIZV   NVARCHAR(1)     NULL,
    SIFPROIZV   INT             NULL,
    FIXNAESENC  INT             NULL,
    SYNC        INT             NULL
);

CREATE TABLE RobaKolicina (
    TIPOBJ  NVARCHAR(5)     NOT NULL,
    SIFOBJ  INT             NOT NULL,
    SIFROB  INT             NOT NULL,
    CIJENA  DECIMAL(18, 4)  NULL
);

CREATE TABLE RobaDokument (
    TIPOBJ     NVARCHAR(5)     NOT NULL,
    SIFOBJ     INT             NOT NULL,
    TIPDOK     INT             NOT NULL,
    BRDOK      INT             NOT NULL,
    DATUM      DATETIME        NULL,
    TIPKOM     NVARCHAR(5)     NULL,
    KOMITID    INT             NULL,
    VOZILOID   INT             NULL,
    BRFAK      NVARCHAR(50)    NULL,
    FAKDAT     DATETIME        NULL,
    DOPDAT     DATETIME        NULL,
    BROJNIV    INT             NULL,
    KNJIZENO   INT             NULL,
    OPIS       NVARCHAR(100)   NULL,
    PLACENO    DECIMAL(18, 2)  NULL,
    ROKPL      INT             NULL,
    NAPOMENA   NVARCHAR(200)   NULL,
    PDV        INT             NULL,
    FISKRACUN  INT             NULL,
    SIFRABAT   INT             NULL,
    LASTEDIT   INT             NULL,
    SYNC       INT             NULL
);

CREATE TABLE RobaKarticaPredracuna (
    TIPOBJ     NVARCHAR(5)     NOT NULL,
    SIFOBJ     INT             NOT NULL,
    TIPDOK     INT             NOT NULL,
    BRDOK      INT             NOT NULL,
    RBR        INT             NOT NULL,
    SIFROB     INT             NULL,
    KOLICINA   DECIMAL(18, 3)  NULL,
    FC         DECIMAL(18, 4)  NULL,
    NC         DECIMAL(18, 4)  NULL,
    CIJENA     DECIMAL(18, 4)  NULL,
    DUZCIJENA  DECIMAL(18, 4)  NULL,
    MULT       INT             NULL,
    RABAT      DECIMAL(9, 2)   NULL
);

CREATE TABLE Konta (
    konto         NVARCHAR(20)   NOT NULL,
    NAZIV         NVARCHAR(100)  NULL,
    RACUN         NVARCHAR(50)   NULL,
    ZaKontiranje  INT            NULL
);

CREATE TABLE OpisNaloga (
    BRNAL   INT            NOT NULL,
    DATUM   DATETIME       NULL,
    OPIS    NVARCHAR(100)  NULL,
    TIPNAL  NVARCHAR(5)    NULL,
    SYNC    INT            NULL
);

CREATE TABLE GlavnaKnjiga (
    brnal         INT             NOT NULL,
    rbr           INT             NOT NULL,
    datnal        DATETIME        NULL,
    konto         NVARCHAR(20)    NULL,
    TipAnalitike  NVARCHAR(5)     NULL,
    analitika     INT             NULL,
    duguje        DECIMAL(18, 2)  NULL,
    potrazuje     DECIMAL(18, 2)  NULL,
    brojdok       NVARCHAR(20)    NULL,
    opis          NVARCHAR(40)    NULL,
    valuta        DATETIME        NULL
);

CREATE TABLE BlagajnaDokument (
    TIPBLAG   NVARCHAR(1)    NOT NULL,
    BLAGID    INT            NOT NULL,
    TIPDOK    INT            NOT NULL,
    BRDOK     INT            NOT NULL,
    TIPKOM    NVARCHAR(5)    NULL,
    KOMITID   INT            NULL,
    DATUM     DATETIME       NULL,
    OPIS      NVARCHAR(50)   NULL,
    POZIV     NVARCHAR(50)   NULL,
    DATUMPOZ  DATETIME       NULL,
    NAPOMENA  NVARCHAR(200)  NULL,
    KNJIZENO  INT            NULL,
    BRNAL     INT            NULL,
    PDV       INT            NULL,
    FISKAL    INT            NULL,
    PLACANJE  INT            NULL
);

CREATE TABLE BlagajnaKartica (
    TIPBLAG   NVARCHAR(1)     NOT NULL,
    BLAGID    INT             NOT NULL,
    TIPDOK    INT             NOT NULL,
    BRDOK     INT             NOT NULL,
    RBR       INT             NOT NULL,
    IZNOS     DECIMAL(18, 2)  NULL,
    MULT      INT             NULL,
    OPIS      NVARCHAR(50)    NULL,
    RATA      INT             NULL,
    VRRATA    INT             NULL,
    ODBIT     DECIMAL(9, 2)   NULL,
    Konto     NVARCHAR(20)    NULL,
    KontoNeo  NVARCHAR(20)    NULL,
    neop      INT             NULL,
    TIPKOM    NVARCHAR(5)     NULL,
    SIFKOM    INT             NULL
);
