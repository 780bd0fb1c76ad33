-- The database that smssends reads and writes. The certificate jalvalio1 and the symmetric key
-- jalvalio1_key are made by the program itself on its first run.
CREATE MASTER KEY ENCRYPTION BY PASSWORD = 'MASTER_KEY_PASSWORD_PLACEHOLDER'
GO
CREATE TABLE sms (
    sqlind int PRIMARY KEY,
    sh nvarchar(1000),
    mobile nvarchar(20),
    tarikh2 nvarchar(16),
    tarikh3 nvarchar(16) NOT NULL DEFAULT '',
    peygiri bigint,
    scode nvarchar(50)
);
CREATE TABLE conf (
    gfontname nvarchar(50),
    smsdomain nvarchar(50),
    smsuser nvarchar(50),
    smspname nvarchar(50),
    smspport nvarchar(50),
    smsfrom nvarchar(50),
    smsto nvarchar(50),
    boolvar nvarchar(300),
    boolvar1 nvarchar(100),
    smsurl nvarchar(100),
    smspass varbinary(256)
);
