CREATE TABLE `Directory` (`Directory` TEXT PRIMARY KEY, `Directory_Parent` TEXT, `DefaultDir` TEXT);
CREATE TABLE `SmartMoveFiles` (`Component` TEXT, `SourceDirProperty` TEXT, `FileName` TEXT, `Exclude` TEXT, `DestDirProperty` TEXT, `InstallMode` INTEGER, `Condition` TEXT);
CREATE TABLE `MoveFile` (`FileKey` TEXT PRIMARY KEY, `Component_` TEXT, `SourceName` TEXT, `DestName` TEXT, `SourceFolder` TEXT, `DestFolder` TEXT, `Options` INTEGER);
INSERT INTO `Directory` VALUES ('INSTALLDIR', NULL, 'Brarovo');
INSERT INTO `SmartMoveFiles` VALUES ('MainComponent', 'OLDDATA', '*.xml', '*.bak.xml', 'INSTALLDIR/data', 1, 'NOT REMOVE');
INSERT INTO `SmartMoveFiles` VALUES ('MainComponent', 'OLDDATA', '*.txt', '', 'NEWDATA', 0, 'KEEP_TEXT = "1"');
