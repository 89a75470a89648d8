-- The LorlaRel database, written for the MariaDB behind the SQL Server stand-in (stubs/SqlServer):
-- a PROCEDURE gives result sets, a FUNCTION gives the value that SQL.cs reads as the return value.
CREATE TABLE FolderTrees (
    FolderTreeID INT AUTO_INCREMENT PRIMARY KEY,
    FolderTreeName VARCHAR(255) NOT NULL,
    FolderTreeUrl VARCHAR(2000) NOT NULL)
GO
CREATE TABLE ActionPlans (
    ActionPlanID INT PRIMARY KEY,
    ActionPlanName VARCHAR(100) NOT NULL)
GO
INSERT INTO ActionPlans VALUES (1, 'Migrate to SharePoint'), (2, 'Archived'), (3, 'LOB application'), (4, 'Remains on Exchange')
GO
CREATE TABLE Folders (
    FolderID INT AUTO_INCREMENT PRIMARY KEY,
    FolderTreeID INT NOT NULL,
    ParentFolderID INT NULL,
    FolderName VARCHAR(255) NOT NULL,
    FolderKey VARCHAR(2000) NOT NULL,
    ItemCount INT NULL,
    OwnerName VARCHAR(255) NULL,
    OwnerEmail VARCHAR(255) NULL,
    ActionPlanID INT NOT NULL DEFAULT 1,
    Note TEXT NULL)
GO
CREATE TABLE ContentIndexes (
    ContentIndexID INT AUTO_INCREMENT PRIMARY KEY,
    FolderTreeID INT NOT NULL,
    ContentIndexName VARCHAR(255) NOT NULL)
GO
CREATE TABLE IndexedFolderData (
    FolderID INT NOT NULL,
    ContentIndexID INT NOT NULL,
    LastItemModification DATETIME NULL,
    PRIMARY KEY (FolderID, ContentIndexID))
GO
CREATE FUNCTION CreateNewFolderIndex(pPublicFolderUrl VARCHAR(2000), pIndexName VARCHAR(255)) RETURNS INT
BEGIN
    INSERT INTO FolderTrees (FolderTreeName, FolderTreeUrl) VALUES (pIndexName, pPublicFolderUrl);
    RETURN LAST_INSERT_ID();
END
GO
CREATE PROCEDURE GetFolderTrees()
    SELECT FolderTreeID, FolderTreeName, FolderTreeUrl FROM FolderTrees ORDER BY FolderTreeID
GO
CREATE FUNCTION InsertFolderToFolderIndex(pFolderIndexId INT, pFolderName VARCHAR(255), pFolderKey VARCHAR(2000),
    pItemCount INT, pParentFolderId INT) RETURNS INT
BEGIN
    INSERT INTO Folders (FolderTreeID, ParentFolderID, FolderName, FolderKey, ItemCount)
        VALUES (pFolderIndexId, pParentFolderId, pFolderName, pFolderKey, pItemCount);
    RETURN LAST_INSERT_ID();
END
GO
CREATE FUNCTION GetNumberOfPublicFolders(pFolderTreeId INT) RETURNS INT
    RETURN (SELECT COUNT(*) FROM Folders WHERE FolderTreeID = pFolderTreeId)
GO
CREATE PROCEDURE GetActionPlans()
    SELECT ActionPlanID, ActionPlanName FROM ActionPlans ORDER BY ActionPlanID
GO
CREATE FUNCTION CreateNewContentIndex(pFolderTreeId INT, pContentIndexName VARCHAR(255)) RETURNS INT
BEGIN
    INSERT INTO ContentIndexes (FolderTreeID, ContentIndexName) VALUES (pFolderTreeId, pContentIndexName);
    RETURN LAST_INSERT_ID();
END
GO
CREATE PROCEDURE GetContentStatistics(pFolderTreeId INT)
    SELECT ContentIndexID, ContentIndexName FROM ContentIndexes WHERE FolderTreeID = pFolderTreeId ORDER BY ContentIndexID
GO
CREATE PROCEDURE InsertIndexedFolderData(pFolderId INT, pContentIndexId INT, pLastItemModification DATETIME)
    INSERT INTO IndexedFolderData (FolderID, ContentIndexID, LastItemModification)
        VALUES (pFolderId, pContentIndexId, pLastItemModification)
GO
CREATE PROCEDURE GetAllFolders(pFolderTreeId INT)
    SELECT f.FolderID, f.FolderName, f.FolderKey, f.OwnerName, f.OwnerEmail, f.ActionPlanID, a.ActionPlanName, f.Note
    FROM Folders f JOIN ActionPlans a ON a.ActionPlanID = f.ActionPlanID
    WHERE f.FolderTreeID = pFolderTreeId ORDER BY f.FolderName
GO
-- A function, so that Indexed is read as a bit rather than an integer.
CREATE FUNCTION IsFolderIndexed(pFolderId INT, pContentIndexId INT) RETURNS BOOLEAN
    RETURN EXISTS (SELECT * FROM IndexedFolderData WHERE FolderID = pFolderId AND ContentIndexID = pContentIndexId)
GO
CREATE PROCEDURE GetSubfolders(pFolderId INT, pFolderTreeId INT, pContentStatId INT)
    SELECT f.FolderID, f.FolderName, f.FolderKey, IsFolderIndexed(f.FolderID, pContentStatId) AS Indexed, f.Note,
        f.ItemCount, d.LastItemModification, f.OwnerName, a.ActionPlanName, f.OwnerEmail, f.ActionPlanID
    FROM Folders f JOIN ActionPlans a ON a.ActionPlanID = f.ActionPlanID
    LEFT JOIN IndexedFolderData d ON d.FolderID = f.FolderID AND d.ContentIndexID = pContentStatId
    WHERE f.FolderTreeID = pFolderTreeId
        AND (pFolderId < 0 AND f.ParentFolderID IS NULL OR f.ParentFolderID = pFolderId)
    ORDER BY f.FolderName
GO
CREATE PROCEDURE UpdateFolder(pFolderId INT, pOwnerName VARCHAR(255), pOwnerEmail VARCHAR(255), pActionPlanId INT, pNote TEXT)
    UPDATE Folders SET OwnerName = pOwnerName, OwnerEmail = pOwnerEmail, ActionPlanID = pActionPlanId, Note = pNote
    WHERE FolderID = pFolderId
