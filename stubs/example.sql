-- Example data for the stand-ins: a conf row for servertype 38 (9+9 in boolvar, 7+7+6 in
-- boolvar1) at the gateway stand-in on 127.0.0.1:8080, user demo, password demo-pass; and sms rows,
-- row 2 with a 10-character mobile (never sent) and row 4 sent already.
-- smspass is encrypted after the key statements that the program itself runs.
OPEN MASTER KEY DECRYPTION BY PASSWORD='MASTER_KEY_PASSWORD_PLACEHOLDER'
GO
IF NOT EXISTS(SELECT * FROM sys.certificates WHERE name='jalvalio1')CREATE CERTIFICATE jalvalio1 WITH SUBJECT = 'Northwind apps'
GO
IF NOT EXISTS(SELECT * FROM sys.symmetric_keys WHERE name='jalvalio1_key')CREATE SYMMETRIC KEY jalvalio1_key WITH ALGORITHM=AES_256 ENCRYPTION BY CERTIFICATE jalvalio1
GO
OPEN SYMMETRIC KEY jalvalio1_key DECRYPTION BY CERTIFICATE jalvalio1
GO
INSERT INTO conf (gfontname, smsdomain, smsuser, boolvar, boolvar1, smsurl, smspass)
VALUES (N'Tahoma', N'30004505', N'demo', N'00000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000009000000000000000000000000000000000009', N'000000000000007000000000700000000000000000000000000000000000000000000000000000000006', N'127.0.0.1:8080', EncryptByKey(Key_GUID('jalvalio1_key'), N'demo-pass'));
INSERT INTO sms (sqlind, sh, mobile, tarikh2, tarikh3, peygiri) VALUES
(1, N'سلام، نوبت شما فردا ساعت ۱۰ است', N'09120000001', N'1405/09/20', N'', NULL),
(2, N'یادآوری پرداخت', N'0912000002', N'1405/09/20', N'', NULL),
(3, N'قرار ملاقات شما تایید شد', N'09120000003', N'1405/09/21', N'', NULL),
(4, N'پیام قبلی', N'09120000004', N'1405/09/01', N'1405/09/02', 10001);
