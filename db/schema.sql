-- recapweb database: every table and column the code's SQL names.
-- Load with: mysql < db/schema.sql (can be loaded again: nothing is dropped or duplicated).

CREATE DATABASE IF NOT EXISTS recap CHARACTER SET utf8mb4;
USE recap;

CREATE TABLE IF NOT EXISTS customer (
  customerId BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  account VARCHAR(255) NOT NULL,
  password VARCHAR(255) NULL,
  name VARCHAR(255) NULL,
  lastName VARCHAR(255) NULL,
  roleId INT NOT NULL DEFAULT 5,
  description TEXT NULL,
  status INT NOT NULL DEFAULT 0,
  registrationId VARCHAR(255) NULL,
  dateDeleted DATE NULL,
  failedLoginTime DATETIME NULL,
  failedLoginCount INT NOT NULL DEFAULT 0,
  lastLogin DATETIME NULL,
  imageProfilo VARCHAR(255) NULL,
  firstaccess INT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS customermailaddress (
  mailId BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  customerId BIGINT NOT NULL,
  mailAddress VARCHAR(255) NOT NULL
);

CREATE TABLE IF NOT EXISTS customerdata (
  addressId BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  customerId BIGINT NOT NULL,
  streetAddress VARCHAR(255) NULL,
  city VARCHAR(255) NULL,
  province VARCHAR(255) NULL,
  zipCode VARCHAR(32) NULL,
  country VARCHAR(255) NULL
);

CREATE TABLE IF NOT EXISTS customerphonetable (
  phoneId BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  customerId BIGINT NOT NULL,
  phoneType CHAR(1) NULL,
  phoneNumber VARCHAR(64) NULL
);

CREATE TABLE IF NOT EXISTS customerdevice (
  customerId BIGINT NOT NULL,
  tokenDevice VARCHAR(512) NULL,
  deviceId VARCHAR(255) NOT NULL DEFAULT '',
  deviceName VARCHAR(255) NOT NULL DEFAULT '',
  deviceType VARCHAR(255) NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS customersubscriptions (
  customerId BIGINT NOT NULL,
  followedCustomerId BIGINT NOT NULL,
  PRIMARY KEY (customerId, followedCustomerId)
);

CREATE TABLE IF NOT EXISTS sportcategories (
  categoryId BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  categoryDescription VARCHAR(255) NULL
);

CREATE TABLE IF NOT EXISTS customercategory (
  customerId BIGINT NOT NULL,
  categoryId BIGINT NOT NULL
);

CREATE TABLE IF NOT EXISTS customerlikes (
  customerId BIGINT NOT NULL,
  clipId BIGINT NOT NULL,
  PRIMARY KEY (customerId, clipId)
);

CREATE TABLE IF NOT EXISTS customer_preferiti (
  customerId BIGINT NOT NULL,
  clipId BIGINT NOT NULL,
  PRIMARY KEY (customerId, clipId)
);

CREATE TABLE IF NOT EXISTS recaps (
  recapId BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  customerId BIGINT NOT NULL,
  recapType INT NOT NULL DEFAULT 0,
  recapTitle VARCHAR(1024) NULL,
  recapDescription TEXT NULL,
  recapCover VARCHAR(255) NULL,
  categoryId BIGINT NOT NULL DEFAULT 0,
  ranking DOUBLE NOT NULL DEFAULT 0,
  status INT NOT NULL DEFAULT 0,
  dateCreation DATETIME NULL,
  liveStartDate DATETIME NULL,
  liveEndDate DATETIME NULL,
  clipCount INT NOT NULL DEFAULT 0,
  isAddClipOnTop TINYINT(1) NULL,
  isSortByMostRecent TINYINT(1) NULL,
  isChangeble TINYINT(1) NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS recapsubscriptions (
  customerId BIGINT NOT NULL,
  recapId BIGINT NOT NULL,
  PRIMARY KEY (customerId, recapId)
);

CREATE TABLE IF NOT EXISTS clips (
  clipId BIGINT NOT NULL AUTO_INCREMENT,
  recapId BIGINT NOT NULL,
  customerId BIGINT NOT NULL,
  clipIdOwner BIGINT NULL,
  IdClipOriginal BIGINT NULL,
  clipCategory BIGINT NOT NULL DEFAULT 0,
  clipType INT NOT NULL DEFAULT 0,
  uploadTime DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  creationTime DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  clipReferrer BIGINT NOT NULL DEFAULT 0,
  status INT NOT NULL DEFAULT 0,
  clipTitle VARCHAR(1024) NULL,
  clipDescription TEXT NULL,
  clipFile VARCHAR(255) NULL,
  clipPreviewImg VARCHAR(255) NULL,
  team1 VARCHAR(255) NULL,
  team2 VARCHAR(255) NULL,
  logoTeam1 VARCHAR(255) NULL,
  logoTeam2 VARCHAR(255) NULL,
  logoEvent VARCHAR(255) NULL,
  eventName VARCHAR(255) NULL,
  score VARCHAR(255) NULL,
  minutesOfTheMatch VARCHAR(255) NULL,
  duration DOUBLE NULL,
  resolution DOUBLE NULL,
  frameRate DOUBLE NULL,
  bitRate DOUBLE NULL,
  device VARCHAR(255) NULL,
  geoLocation VARCHAR(255) NULL,
  isRecapMain TINYINT(1) NOT NULL DEFAULT 0,
  zorder INT NOT NULL DEFAULT 0,
  countOnRecaps INT NOT NULL DEFAULT 0,
  clipTeam VARCHAR(1024) NULL,
  clipTag VARCHAR(1024) NULL,
  PRIMARY KEY (clipId, recapId)
);

CREATE TABLE IF NOT EXISTS recapclips (
  recapId BIGINT NOT NULL,
  clipsId BIGINT NOT NULL,
  zorder INT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS clipstatistics (
  clipId BIGINT NOT NULL PRIMARY KEY,
  clipLike INT NOT NULL DEFAULT 0,
  clipClone INT NOT NULL DEFAULT 0,
  clipShow INT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS clipsbanner (
  clipId BIGINT NOT NULL PRIMARY KEY,
  uri VARCHAR(1024) NOT NULL DEFAULT '',
  filepath VARCHAR(255) NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS clipsqueue (
  requestid CHAR(32) NOT NULL,
  clipid BIGINT NOT NULL
);

-- hashtagName must stay the second column: HashtagEngine reads `ha.*` by ordinal 1.
CREATE TABLE IF NOT EXISTS hashtag (
  hashtagId BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  hashtagName VARCHAR(255) NULL
);

CREATE TABLE IF NOT EXISTS hashtagcorrelation (
  itemId BIGINT NOT NULL,
  hashtagId BIGINT NOT NULL,
  itemType INT NOT NULL
);

CREATE TABLE IF NOT EXISTS recaphashtags (
  recapId BIGINT NOT NULL,
  hashtagId BIGINT NOT NULL
);

CREATE TABLE IF NOT EXISTS customerhashtag (
  customerId BIGINT NOT NULL,
  hashtagId BIGINT NOT NULL,
  PRIMARY KEY (customerId, hashtagId)
);

CREATE TABLE IF NOT EXISTS hashtagsubscriptions (
  customerId BIGINT NOT NULL,
  hashtagId BIGINT NOT NULL
);

CREATE TABLE IF NOT EXISTS hashtagfollower (
  customerId BIGINT NOT NULL,
  hashtagId BIGINT NOT NULL
);

CREATE TABLE IF NOT EXISTS collections (
  collectionId BIGINT NOT NULL PRIMARY KEY,
  collectionTitle VARCHAR(1024) NOT NULL,
  collectionCover VARCHAR(255) NOT NULL DEFAULT '',
  collectionCustomerId BIGINT NOT NULL,
  collectionDate DATETIME NOT NULL,
  collectionZorder INT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS collectionsrecaps (
  collectionId BIGINT NOT NULL,
  recapId BIGINT NOT NULL,
  PRIMARY KEY (collectionId, recapId)
);

-- 1 = clips, 2 = collections (Interfaces/SequenceId.cs)
CREATE TABLE IF NOT EXISTS sequences (
  sequenceId INT NOT NULL PRIMARY KEY,
  sequenceValue BIGINT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS roles (
  roleId INT NOT NULL PRIMARY KEY,
  roleDescription VARCHAR(64) NULL
);

-- Rows the code relies on: the sequences, the roles (Interfaces/CustomerRoleId.cs), sport category 1
-- (every new customer gets it) and customer 266 (every new customer follows it).
INSERT IGNORE INTO sequences (sequenceId, sequenceValue) VALUES (1, 0), (2, 0);
INSERT IGNORE INTO roles (roleId, roleDescription) VALUES
  (5, 'Base'), (6, 'Certificate'), (7, 'Official'), (8, 'Admin'), (9, 'InfluencerVisitatore');
INSERT IGNORE INTO sportcategories (categoryId, categoryDescription) VALUES (1, 'Sport');
INSERT IGNORE INTO customer (customerId, account, name, lastName, roleId, description, status, registrationId)
  VALUES (266, 'recap', 'Recap', '', 7, '', 1, '');
