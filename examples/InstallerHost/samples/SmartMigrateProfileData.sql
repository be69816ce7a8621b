CREATE TABLE `Directory` (`Directory` TEXT PRIMARY KEY, `Directory_Parent` TEXT, `DefaultDir` TEXT);
CREATE TABLE `SmartMigrateProfileData` (`Component` TEXT, `SourceDirPattern` TEXT, `MarkerFilePattern` TEXT, `TargetSubDir` TEXT, `FileName` TEXT, `Exclude` TEXT, `Mode` INTEGER, `Condition` TEXT);
CREATE TABLE `SmartMoveFiles` (`Component` TEXT, `SourceDirProperty` TEXT, `FileName` TEXT, `Exclude` TEXT, `DestDirProperty` TEXT, `InstallMode` INTEGER, `Condition` TEXT);
CREATE TABLE `MoveFile` (`FileKey` TEXT PRIMARY KEY, `Component_` TEXT, `SourceName` TEXT, `DestName` TEXT, `SourceFolder` TEXT, `DestFolder` TEXT, `Options` INTEGER);
INSERT INTO `SmartMigrateProfileData` VALUES ('ProfileComponent', 'Roaming/Old*', 'settings.xml', 'Roaming/Brarovo', '*', '*.lock', 1, '');
