--DBVersion=4.0.0
USE [TalriraDBCWW]
GO
CREATE PROCEDURE SiteSetting_Update @SiteSettingID nvarchar(50), @SiteSettingValue nvarchar(100), @CompanyID int
AS
DELETE FROM siteSettings WHERE ss_id = @SiteSettingID AND ss_companyID = @CompanyID
INSERT INTO siteSettings(ss_id, ss_value, ss_companyID) VALUES (@SiteSettingID, @SiteSettingValue, @CompanyID)
GO
CREATE PROCEDURE SiteSetting_GetValue @SiteSettingID nvarchar(50), @SiteSettingValue nvarchar(100) OUTPUT
AS
SELECT @SiteSettingValue = ss_value FROM siteSettings WHERE ss_id = @SiteSettingID AND ss_companyID = 1
GO
