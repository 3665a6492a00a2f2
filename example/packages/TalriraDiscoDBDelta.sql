--DBVersion=4.0.0
--<REP FROM="DISCOVERYDB">
USE [DISCOVERYDB]
--</REP>
GO
CREATE TABLE discoveryRanges(dr_name nvarchar(100), dr_range nvarchar(100))
GO
