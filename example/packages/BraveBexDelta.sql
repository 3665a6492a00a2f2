--DBVersion=4.0.0
USE [TalriraDBCWW]
GO
CREATE TABLE siteSettings(ss_id nvarchar(50), ss_value nvarchar(100), ss_companyID int)
CREATE TABLE groupFilterExpressionsTemplate(gft_name nvarchar(50), gft_template nvarchar(200))
INSERT INTO groupFilterExpressionsTemplate VALUES ('model', 'p_model = ''{0}''')
CREATE TABLE groupFilterValues(gfv_name nvarchar(50), gfv_value nvarchar(100))
INSERT INTO groupFilterValues VALUES ('model', 'Phaser 6180')
CREATE TABLE groupFilterExpressions(gfe_name nvarchar(50), gfe_value nvarchar(100), gfe_expression nvarchar(300))
GO
