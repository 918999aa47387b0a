CREATE TABLE Codes (
    Id int NOT NULL PRIMARY KEY,
    Name nvarchar(100) NOT NULL
)
GO

CREATE TABLE Customers (
    Id int NOT NULL PRIMARY KEY,
    Name nvarchar(200) NOT NULL,
    Notes nvarchar(max) NULL,
    CodeId int NULL,
    DateImported datetime NULL,
    DateExported datetime NULL
)
GO

CREATE PROCEDURE Customers_Save
    @Id int,
    @Name nvarchar(200),
    @Notes nvarchar(max) = NULL,
    @CodeId int = NULL,
    @DateImported datetime,
    @NewItemID int OUTPUT
AS
BEGIN
    INSERT INTO Customers (Id, Name, Notes, CodeId, DateImported)
    VALUES (@Id, @Name, @Notes, @CodeId, @DateImported)
    SET @NewItemID = @Id
END
GO

CREATE PROCEDURE Customers_LoadById
    @Id int
AS
    SELECT Id, Name, Notes, CodeId, DateImported, DateExported FROM Customers WHERE Id = @Id
GO

CREATE PROCEDURE Customers_GetList
AS
    SELECT c.Id, c.Name, c.Notes, c.CodeId AS Code, k.Name AS CodeName, c.DateImported, c.DateExported
    FROM Customers c LEFT JOIN Codes k ON k.Id = c.CodeId
GO

CREATE PROCEDURE Customers_UpdateExportDate
    @CustomerId int,
    @DateExported datetime
AS
    UPDATE Customers SET DateExported = @DateExported WHERE Id = @CustomerId
GO
