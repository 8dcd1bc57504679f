CREATE TABLE tblConfig (
	Code nvarchar(50) NOT NULL PRIMARY KEY,
	[Value] nvarchar(255) NULL
)
GO
CREATE TABLE tblMessage (
	ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	MessageFolderID int NOT NULL,
	MessageTypeID int NOT NULL,
	MessagePriorityID int NOT NULL DEFAULT 0,
	[From] nvarchar(255) NULL,
	[To] nvarchar(255) NULL,
	CC nvarchar(255) NULL,
	BCC nvarchar(255) NULL,
	Subject nvarchar(255) NULL,
	Body nvarchar(max) NULL,
	RetryCount int NULL,
	RetryDateTime datetime NULL
)
GO
CREATE TABLE tblMessageAttachment (
	ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	MessageID int NOT NULL,
	Name nvarchar(255) NOT NULL,
	Data varbinary(max) NULL
)
GO
CREATE TABLE tblPostCode (
	ID int NOT NULL PRIMARY KEY,
	PostCode nvarchar(4) NULL,
	Suburb nvarchar(50) NULL,
	StateCode nvarchar(8) NULL,
	StateName nvarchar(50) NULL,
	Category nvarchar(50) NULL,
	Deleted bit NOT NULL DEFAULT 0
)
GO
CREATE PROCEDURE spPostCodeUpdate @ID int, @PostCode nvarchar(4), @Suburb nvarchar(50), @StateCode nvarchar(8), @StateName nvarchar(50), @Category nvarchar(50), @Deleted bit
AS
IF EXISTS(SELECT * FROM tblPostCode WHERE ID = @ID)
UPDATE tblPostCode SET PostCode = @PostCode, Suburb = @Suburb, StateCode = @StateCode, StateName = @StateName, Category = @Category, Deleted = @Deleted WHERE ID = @ID
ELSE
INSERT INTO tblPostCode (ID, PostCode, Suburb, StateCode, StateName, Category, Deleted) VALUES (@ID, @PostCode, @Suburb, @StateCode, @StateName, @Category, @Deleted)
GO
CREATE PROCEDURE dbo.FileCreateDir @Path nvarchar(255)
AS
EXEC master.dbo.xp_create_subdir @Path
GO
CREATE PROCEDURE dbo.FileDelete @FileName nvarchar(255)
AS
EXEC master.dbo.xp_delete_file 0, @FileName
GO
