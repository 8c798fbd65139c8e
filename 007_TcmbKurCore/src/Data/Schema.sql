-- TcmbKur uygulama tabloları. Her başlangıçta çalışır; her tablo yalnız yoksa oluşturulur.

IF OBJECT_ID(N'dbo.TCMBKUR_Config', N'U') IS NULL
CREATE TABLE dbo.TCMBKUR_Config (
    [Key]          NVARCHAR(200) NOT NULL PRIMARY KEY,
    Value          NVARCHAR(MAX) NULL,
    ProtectedValue NVARCHAR(MAX) NULL,
    UpdatedUtc     DATETIME2     NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

IF OBJECT_ID(N'dbo.TCMBKUR_AppUser', N'U') IS NULL
CREATE TABLE dbo.TCMBKUR_AppUser (
    Id                 UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    Username           NVARCHAR(100)    NOT NULL UNIQUE,
    PasswordHash       NVARCHAR(400)    NOT NULL,
    Role               NVARCHAR(20)     NOT NULL,
    IsActive           BIT              NOT NULL,
    MustChangePassword BIT              NOT NULL,
    FailedLoginCount   INT              NOT NULL DEFAULT 0,
    LockedUntilUtc     DATETIME2        NULL,
    LastLoginUtc       DATETIME2        NULL,
    CreatedUtc         DATETIME2        NOT NULL
);
GO

IF OBJECT_ID(N'dbo.TCMBKUR_AppLog', N'U') IS NULL
CREATE TABLE dbo.TCMBKUR_AppLog (
    Id           BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TimestampUtc DATETIME2     NOT NULL,
    Level        NVARCHAR(20)  NOT NULL,
    Message      NVARCHAR(MAX) NULL,
    Exception    NVARCHAR(MAX) NULL
);
GO

-- Kur çalışmaları (İşlem Kayıtları)
IF OBJECT_ID(N'dbo.TCMBKUR_KurCalisma', N'U') IS NULL
CREATE TABLE dbo.TCMBKUR_KurCalisma (
    Id                UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    BaslangicUtc      DATETIME2        NOT NULL,
    BitisUtc          DATETIME2        NULL,
    Tetik             NVARCHAR(20)     NOT NULL,
    Kullanici         NVARCHAR(200)    NULL,
    DurumAyrinti      NVARCHAR(30)     NOT NULL,
    HedefTarih        DATE             NOT NULL,
    BultenTarihi      DATE             NULL,
    BultenNo          NVARCHAR(50)     NULL,
    KaynakUrl         NVARCHAR(500)    NULL,
    KurSayisi         INT              NOT NULL DEFAULT 0,
    FirmaSayisi       INT              NOT NULL DEFAULT 0,
    Eklenen           INT              NOT NULL DEFAULT 0,
    Guncellenen       INT              NOT NULL DEFAULT 0,
    Atlanan           INT              NOT NULL DEFAULT 0,
    Tamamlanan        INT              NOT NULL DEFAULT 0,
    MailDurumu        NVARCHAR(20)     NOT NULL,
    MailHata          NVARCHAR(MAX)    NULL,
    GeriAlindi        BIT              NOT NULL DEFAULT 0,
    GeriAlindiUtc     DATETIME2        NULL,
    GeriAlanKullanici NVARCHAR(200)    NULL,
    GeriAlmaNotu      NVARCHAR(MAX)    NULL,
    Hata              NVARCHAR(MAX)    NULL,
    Uyarilar          NVARCHAR(MAX)    NULL
);
GO

-- İndirilen bültenler (ham XML ile)
IF OBJECT_ID(N'dbo.TCMBKUR_KurBulten', N'U') IS NULL
CREATE TABLE dbo.TCMBKUR_KurBulten (
    BultenTarihi DATE          NOT NULL PRIMARY KEY,
    BultenNo     NVARCHAR(50)  NOT NULL,
    Url          NVARCHAR(500) NULL,
    RawXml       NVARCHAR(MAX) NULL,
    KayitUtc     DATETIME2     NOT NULL
);
GO

-- Bültenlerin kur satırları
IF OBJECT_ID(N'dbo.TCMBKUR_KurSatir', N'U') IS NULL
CREATE TABLE dbo.TCMBKUR_KurSatir (
    BultenTarihi DATE          NOT NULL,
    Kod          NVARCHAR(10)  NOT NULL,
    Ad           NVARCHAR(200) NOT NULL,
    AdEn         NVARCHAR(200) NOT NULL,
    Birim        INT           NOT NULL,
    DovizAlis    DECIMAL(19,6) NOT NULL,
    DovizSatis   DECIMAL(19,6) NOT NULL,
    EfektifAlis  DECIMAL(19,6) NOT NULL,
    EfektifSatis DECIMAL(19,6) NOT NULL,
    CaprazUsd    DECIMAL(19,6) NOT NULL,
    PRIMARY KEY (BultenTarihi, Kod)
);
GO

-- Logo'ya yapılan yazımlar ve önceki değerler (geri alma için)
IF OBJECT_ID(N'dbo.TCMBKUR_LogoYazim', N'U') IS NULL
CREATE TABLE dbo.TCMBKUR_LogoYazim (
    Id                BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CalismaId         UNIQUEIDENTIFIER NOT NULL,
    KayitUtc          DATETIME2        NOT NULL,
    FirmNr            INT              NOT NULL,
    Tablo             NVARCHAR(128)    NOT NULL,
    Islem             NVARCHAR(10)     NOT NULL,
    LogoRef           INT              NOT NULL,
    DateInt           INT              NOT NULL,
    CrType            INT              NOT NULL,
    Kod               NVARCHAR(10)     NOT NULL,
    Rates1            FLOAT            NOT NULL,
    Rates2            FLOAT            NOT NULL,
    Rates3            FLOAT            NOT NULL,
    Rates4            FLOAT            NOT NULL,
    OncekiRates1      FLOAT            NULL,
    OncekiRates2      FLOAT            NULL,
    OncekiRates3      FLOAT            NULL,
    OncekiRates4      FLOAT            NULL,
    OncekiEdate       DATETIME2        NULL,
    OncekiApprove     SMALLINT         NULL,
    OncekiApproveDate INT              NULL
);
GO

-- Gönderilen e-postalar
IF OBJECT_ID(N'dbo.TCMBKUR_MailDefteri', N'U') IS NULL
CREATE TABLE dbo.TCMBKUR_MailDefteri (
    Id        BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CalismaId UNIQUEIDENTIFIER NULL,
    ZamanUtc  DATETIME2        NOT NULL,
    Alicilar  NVARCHAR(MAX)    NOT NULL,
    Konu      NVARCHAR(500)    NOT NULL,
    Durum     NVARCHAR(20)     NOT NULL,
    Hata      NVARCHAR(MAX)    NULL
);
GO

-- Günlük Logo kur kontrolleri
IF OBJECT_ID(N'dbo.TCMBKUR_KurKontrol', N'U') IS NULL
CREATE TABLE dbo.TCMBKUR_KurKontrol (
    Id           BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    BaslangicUtc DATETIME2     NOT NULL,
    HedefTarih   DATE          NOT NULL,
    Durum        NVARCHAR(20)  NOT NULL,
    EksikSayisi  INT           NOT NULL,
    MailDurumu   NVARCHAR(20)  NOT NULL,
    Hata         NVARCHAR(MAX) NULL,
    Ozet         NVARCHAR(MAX) NULL
);
GO
