CREATE TABLE `ExRegLocator` (`Property` TEXT PRIMARY KEY, `Root` INTEGER, `Key` TEXT, `Name` TEXT, `Type` INTEGER);
INSERT INTO `ExRegLocator` VALUES ('DATA_DIR', 1, 'Software\Brarovo\Sample', 'Dir', 0);
INSERT INTO `ExRegLocator` VALUES ('COUNT', 1, 'Software\Brarovo\Sample', 'Count', 2);
INSERT INTO `ExRegLocator` VALUES ('SERVERS', 1, 'Software\Brarovo\Sample', 'Servers', 2);
INSERT INTO `ExRegLocator` VALUES ('MISSING', 1, 'Software\Brarovo\Sample', 'NoSuchValue', 2);
