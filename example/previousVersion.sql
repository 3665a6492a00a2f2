CREATE DATABASE [TalriraDBCWW]
GO
CREATE DATABASE [TalriraDBDiscovery]
GO
CREATE TABLE [TalriraDBCWW].[dbo].[globalSettings](gs_name nvarchar(100), gs_value nvarchar(400), gs_type nvarchar(20), gs_restorable int)
INSERT INTO [TalriraDBCWW].[dbo].[globalSettings] VALUES ('gs_version', '3.6.0', 'String', 0)
INSERT INTO [TalriraDBCWW].[dbo].[globalSettings] VALUES ('gs_proxyServerHttp', 'proxy.example:8080', 'String', 1)
CREATE TABLE [TalriraDBCWW].[dbo].[event](e_eventName nvarchar(50), e_interval int)
INSERT INTO [TalriraDBCWW].[dbo].[event] VALUES ('PostInstall', 60)
CREATE TABLE [TalriraDBCWW].[dbo].[language](l_enumName nvarchar(100), l_text nvarchar(400))
INSERT INTO [TalriraDBCWW].[dbo].[language] VALUES ('SDE_CUSTPROP_1', 'Asset tag')
INSERT INTO [TalriraDBCWW].[dbo].[language] VALUES ('SDE_TITLE', 'Printers')
GO
