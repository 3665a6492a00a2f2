--DBVersion=99.99.99
USE [TalriraDBCWW]
GO
INSERT INTO [language](l_enumName, l_text) VALUES ('SDE_TITLE', 'Devices')
INSERT INTO [language](l_enumName, l_text) VALUES ('SDE_UPGRADED', 'Upgraded')
GO
