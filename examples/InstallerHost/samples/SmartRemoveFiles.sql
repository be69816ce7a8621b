CREATE TABLE `SmartRemoveFiles` (`Component` TEXT, `DirProperty` TEXT, `FileName` TEXT, `Exclude` TEXT, `InstallMode` INTEGER);
CREATE TABLE `RemoveFile` (`FileKey` TEXT PRIMARY KEY, `Component_` TEXT, `FileName` TEXT, `DirProperty` TEXT, `InstallMode` INTEGER);
INSERT INTO `SmartRemoveFiles` VALUES ('MainComponent', 'DATADIR', '*.log;*.tmp', '*keep.log', 2);
