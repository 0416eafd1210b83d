-- The databases, tables and account that MiddleTier (through SI_DBQuery.DBQuery) uses.
-- telvalix serves the 004 lobby and the game server, telvalix2 the 003 lobby.
-- InsertRow fills columns by position: each table that it writes starts with RowVersion, then its ID.
CREATE DATABASE IF NOT EXISTS telvalix;
CREATE DATABASE IF NOT EXISTS telvalix2;
USE telvalix;

CREATE TABLE IF NOT EXISTS User (
	RowVersion TINYINT NOT NULL DEFAULT 1,
	UserID INT AUTO_INCREMENT PRIMARY KEY,
	User_Username VARCHAR(64) NOT NULL,
	User_Password VARCHAR(64) NOT NULL,
	User_IsActive TINYINT NOT NULL DEFAULT 0,
	User_CreationTime DATETIME NULL,
	User_LastIPAddress VARCHAR(45) NULL,
	User_LastLoginTime DATETIME NULL
);

CREATE TABLE IF NOT EXISTS Contact (
	Contact_UserID INT PRIMARY KEY,
	Contact_FirstName VARCHAR(64) NULL,
	Contact_LastName VARCHAR(64) NULL,
	Contact_Email VARCHAR(128) NULL,
	Contact_Country VARCHAR(64) NULL
);

CREATE TABLE IF NOT EXISTS GameLicense (
	GameLicense_UserID INT NOT NULL,
	GameLicense_GameTypeID INT NOT NULL,
	GameLicense_StartDate DATETIME NULL
);

CREATE TABLE IF NOT EXISTS GameType (
	GameTypeID INT AUTO_INCREMENT PRIMARY KEY,
	GameType_Name VARCHAR(64) NOT NULL,
	GameType_Version VARCHAR(64) NOT NULL
);

CREATE TABLE IF NOT EXISTS Game (
	RowVersion TINYINT NOT NULL DEFAULT 1,
	GameID INT AUTO_INCREMENT PRIMARY KEY,
	Game_Challenger_UserID INT NULL,
	Game_Challenged_UserID INT NULL,
	Game_Winner_UserID INT NULL,
	Game_GameTypeID INT NULL,
	Game_IsRated TINYINT NULL,
	Game_ChallengerIsP1 TINYINT NULL,
	Game_Status VARCHAR(16) NULL,
	Game_StartTime DATETIME NULL,
	Game_StopTime DATETIME NULL,
	Game_SetupInfo TEXT NULL,
	Game_ActionList TEXT NULL,
	Game_VictoryCondition VARCHAR(255) NULL
);

CREATE TABLE IF NOT EXISTS GameStat (
	RowVersion TINYINT NOT NULL DEFAULT 1,
	GameStatID INT AUTO_INCREMENT PRIMARY KEY,
	GameStat_UserID INT NOT NULL,
	GameStat_Type VARCHAR(32) NOT NULL,
	GameStat_Value VARCHAR(255) NULL,
	GameStat_EntryTime DATETIME(6) NULL
);

INSERT IGNORE INTO GameType VALUES (1, 'Land of Legends', '1.0');

CREATE TABLE IF NOT EXISTS telvalix2.User LIKE User;
CREATE TABLE IF NOT EXISTS telvalix2.Contact LIKE Contact;
CREATE TABLE IF NOT EXISTS telvalix2.GameLicense LIKE GameLicense;
CREATE TABLE IF NOT EXISTS telvalix2.GameType LIKE GameType;
CREATE TABLE IF NOT EXISTS telvalix2.Game LIKE Game;
CREATE TABLE IF NOT EXISTS telvalix2.GameStat LIKE GameStat;
INSERT IGNORE INTO telvalix2.GameType SELECT * FROM GameType;

CREATE USER IF NOT EXISTS 'telvalix'@'localhost' IDENTIFIED BY 'telvalix';
GRANT ALL ON telvalix.* TO 'telvalix'@'localhost';
GRANT ALL ON telvalix2.* TO 'telvalix'@'localhost';
